using System.Runtime.CompilerServices;

namespace RalteRex.Tests;

/// <summary>
/// Points the program's data folder (EnvHelper.GetRootPath) at one temporary folder for the whole
/// test run, before any test reads it.
/// </summary>
internal static class TestRoot
{
    public static readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"ralterex-tests-{Environment.ProcessId}");

    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(Path);
        Environment.SetEnvironmentVariable("RALTEREX_ROOT", Path);
    }
}
