using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Serialization;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One start of the program through Hotkeys.Main, with the stand-ins of stubs/ in this process.
/// Every start runs on one UI thread for the whole test run, since Mono sends each await
/// continuation to the first thread that made a control. Disposing ends it through the tray.
/// </summary>
sealed class Run : IDisposable
{
    public static readonly LightingService Service = new LightingService();
    public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory, SettingsFile = Path.Combine(Folder, "settings.xml");
    static readonly BlockingCollection<Action> ui = new BlockingCollection<Action>();
    static Run()
    {
        Launcher.MapUser32(Path.Combine(Folder, "libuser32.so"));
        Service.Start(typeof(Hotkeys).Assembly.Location);
        var thread = new Thread(() => { foreach (Action a in ui.GetConsumingEnumerable()) a(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA); thread.Start();
    }

    public readonly Task<int> Main; public Hotkeys Form { get; private set; }
    public Run(LightingSettings settings = null, params string[] args)
    {
        WriteSettings(settings ?? new LightingSettings { ScheduleEnabled = false });
        var main = new TaskCompletionSource<int>(); Main = main.Task;
        // Mono keeps the name of a mutex never released for the whole process, so the one Main
        // leaves owned is released on its thread once Main returns.
        ui.Add(() => { try { main.SetResult(Hotkeys.Main(args)); using (var m = Mutex.OpenExisting("Local\\MsiMysticHotkeys_Tomahawk")) m.ReleaseMutex(); } catch (Exception e) { main.TrySetException(e); } });
        // Visible is read here without Invoke: showing the window recreates its handle.
        Until(() => (Form = Main.IsCompleted ? null : Window()) != null && (args.Contains("--tray") || Form.Visible), "the program's window");
    }

    /// <summary>
    /// Mono's OpenForms lacks a form never shown, as under --tray, so its window table is read;
    /// a window enters it before its handle counts as created, and Invoke needs that handle.
    /// </summary>
    static Hotkeys Window()
    {
        var windows = (Hashtable)typeof(Form).Assembly.GetType("System.Windows.Forms.Hwnd").GetField("windows", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        lock (windows) return windows.Keys.Cast<IntPtr>().Select(Control.FromHandle).OfType<Hotkeys>().FirstOrDefault(f => !f.IsDisposed && f.IsHandleCreated);
    }

    static void WriteSettings(LightingSettings settings) { using (var s = File.Create(SettingsFile)) new XmlSerializer(typeof(LightingSettings)).Serialize(s, settings); }
    public static LightingSettings ReadSettings() { using (var s = File.OpenRead(SettingsFile)) return (LightingSettings)new XmlSerializer(typeof(LightingSettings)).Deserialize(s); }
    public static void Until(Func<bool> condition, string what, int seconds = 10)
    {
        for (var clock = Stopwatch.StartNew(); !condition(); Thread.Sleep(50)) if (clock.Elapsed.TotalSeconds > seconds) throw new TimeoutException("Waited in vain for " + what);
    }

    /// <summary>
    /// Runs body with the program's LedKey deleted, then restores the key. DeleteSubKey opens the
    /// key read-only, like the stand-in: Mono files both as one key and throws when the stand-in's
    /// closes first, so the deletion is tried again.
    /// </summary>
    public static void WithoutLedKey(Action<RegistryKey> body)
    {
        using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
        {
            Until(() => { try { root.DeleteSubKey(Service.Key); return true; } catch (IOException) { return false; } }, "the deleted key");
            try { body(root); } finally { root.CreateSubKey(Service.Key).Dispose(); }
        }
    }

    /// <summary>Waits for the status label and the stand-in's LEDs to show the lighting on or off.</summary>
    public void Lighting(bool on, string what, int seconds = 10) => Until(() => Text("lightingStatus") == (on ? "●  Подсветка включена" : "○  Подсветка выключена") && Service.Led == on, what, seconds);
    /// <summary>Runs f on the window's thread. Mono drops a call posted to a handle that is being recreated, so the wait is bounded.</summary>
    public T Ui<T>(Func<T> f) { IAsyncResult r = Form.BeginInvoke(f); if (!r.AsyncWaitHandle.WaitOne(10000)) throw new TimeoutException("The window's thread did not answer"); return (T)Form.EndInvoke(r); }
    public void Ui(Action a) => Ui(() => { a(); return true; });
    public T Field<T>(string name) => (T)typeof(Hotkeys).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
    public object Call(string method, params object[] args) => typeof(Hotkeys).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, args);
    public string Text(string field) => Ui(() => Field<Control>(field).Text);
    public void Click(string text) => Ui(() => Controls(Form).OfType<Button>().First(b => b.Text == text).PerformClick());
    public void Menu(string text) => Ui(() => Field<NotifyIcon>("tray").ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == text).PerformClick());
    static IEnumerable<Control> Controls(Control parent) => parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Controls(c)));

    public void Dispose()
    {
        // A lighting command still in flight would outlive this start and meet the next test.
        if (!Main.IsCompleted) { Until(() => Field<SemaphoreSlim>("commandLock").CurrentCount == 1, "the last command"); Menu("Завершить программу"); }
        Assert.True(Main.Wait(10000), "Main did not return");
    }
}
