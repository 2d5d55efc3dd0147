// Starts the program on Linux under Mono with the two stand-ins that Windows and the vendor's
// lighting service give it there: user32's hotkey functions (libuser32.so, from user32.c) and
// the lighting service (LightingService.cs). Usage: Launcher.exe path/to/Hotkeys.exe [--tray|--self-test]
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

public static class Launcher
{
    [DllImport("__Internal")] static extern void mono_dllmap_insert(IntPtr assembly, string dll, string func, string tdll, string tfunc);

    /// <summary>Points RegisterHotKey and UnregisterHotKey of "user32.dll" at the stand-in library for the whole process.</summary>
    public static void MapUser32(string library)
    {
        foreach (string name in new[] { "RegisterHotKey", "UnregisterHotKey" }) mono_dllmap_insert(IntPtr.Zero, "user32.dll", name, library, name);
    }

    /// <summary>
    /// The program runs in a domain of its own whose base is its folder, so settings.xml and the
    /// log stay beside Hotkeys.exe, and the lighting service stand-in runs in that same domain.
    /// </summary>
    [STAThread] public static int Main(string[] args)
    {
        string program = Path.GetFullPath(args[0]);
        MapUser32(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libuser32.so"));
        AppDomain domain = AppDomain.CreateDomain("Hotkeys", null, new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(program) });
        var service = (LightingService)domain.CreateInstanceFromAndUnwrap(typeof(LightingService).Assembly.Location, typeof(LightingService).FullName);
        service.Start(program);
        return domain.ExecuteAssembly(program, args.Skip(1).ToArray());
    }
}
