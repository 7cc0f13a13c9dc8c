/*
 * Checks EnvHelper's data folders against the test root and its PATH search on Linux.
 */
using RalteRex.Common.Helpers;

namespace RalteRex.Tests.Common;

public class EnvHelperTests
{
    [Fact]
    public void Data_folders_lie_under_the_root_from_RALTEREX_ROOT()
    {
        Assert.Equal(TestRoot.Path, EnvHelper.GetRootPath());
        Assert.Equal(Path.Combine(TestRoot.Path, "config"), EnvHelper.GetConfigPath());
        Assert.True(Directory.Exists(EnvHelper.GetRecordingsPath()));
    }

    [Fact]
    public void FindOnPath_splits_PATH_the_Linux_way_and_drops_the_exe_suffix()
    {
        // Asking for sh.exe must find a plain file ending in /sh, while an unknown name gives
        // null.
        var sh = EnvHelper.FindOnPath("sh.exe");
        Assert.True(sh is not null && sh.EndsWith("/sh") && File.Exists(sh), sh);
        Assert.Null(EnvHelper.FindOnPath("no-such-program-here"));
    }
}
