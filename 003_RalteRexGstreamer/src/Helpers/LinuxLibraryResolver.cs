using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace RalteRex.Gstreamer.Helpers;

/// <summary>
/// Linux host: the [DllImport]s of this assembly, the GStreamer binding and the remote-access
/// assembly name Windows DLLs ("gstreamer-1.0-0.dll"); this maps "name-0.dll" to the system's
/// "libname.so.0". Direct3D 11 (gstd3d11) stays Windows-only.
/// </summary>
internal static class LinuxLibraryResolver
{
    private const string WindowsSuffix = "-0.dll";
    private static readonly ConcurrentDictionary<Assembly, bool> Registered = new();

    [ModuleInitializer]
    internal static void Install()
    {
        if (OperatingSystem.IsWindows())
            return;

        Register(typeof(LinuxLibraryResolver).Assembly);
        Register(typeof(Gst.Element).Assembly);
        AppDomain.CurrentDomain.AssemblyLoad += (_, e) => RegisterIfRemote(e.LoadedAssembly);
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            RegisterIfRemote(assembly);
    }

    private static void RegisterIfRemote(Assembly assembly)
    {
        if (assembly.GetName().Name == "RalteRex.Remote")
            Register(assembly);
    }

    private static void Register(Assembly assembly)
    {
        if (Registered.TryAdd(assembly, true))
            NativeLibrary.SetDllImportResolver(assembly, Resolve);
    }

    private static IntPtr Resolve(string name, Assembly assembly, DllImportSearchPath? searchPath) =>
        NativeName(name) is var nativeName && nativeName != name && NativeLibrary.TryLoad(nativeName, out var handle)
            ? handle
            : IntPtr.Zero;

    /// <summary>The file name of a library the code names by its Windows DLL name, on this host.</summary>
    internal static string NativeName(string name) =>
        !OperatingSystem.IsWindows() && name.EndsWith(WindowsSuffix, StringComparison.OrdinalIgnoreCase) &&
        !name.StartsWith("gstd3d11", StringComparison.OrdinalIgnoreCase)
            ? $"lib{name[..^WindowsSuffix.Length]}.so.0"
            : name;
}
