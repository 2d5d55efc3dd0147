/*
 * Drives the running program end to end through a Run helper. Each test acts through tray menu
 * items, window buttons, fields and private methods invoked on the UI thread, then checks the
 * lighting, the shown texts and the saved settings. Times are minutes after midnight, from 0 to
 * 1439, so a schedule period can wrap past midnight.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class JobTests
{
    static int Now => (int)DateTime.Now.TimeOfDay.TotalMinutes;
    /// <summary>
    /// Adding 1440 before the modulo keeps negative offsets in range. At 00:30, when Now is 30,
    /// At(-60) gives (30 - 60 + 1440) % 1440 = 1410, which is 23:30.
    /// </summary>
    static int At(int minutesFromNow) => (Now + minutesFromNow + 1440) % 1440;

    [Fact]
    public void TrayMenuOpensTheWindowSwitchesTheLightingAndExits()
    {
        // The tray argument means the window must start hidden. The instance is kept outside the
        // using block so that its exit code can be read after disposal.
        var app = new Run(null, "--tray");
        using (app)
        {
            Assert.False(app.Ui(() => app.Form.Visible));
            app.Menu("Открыть управление"); Run.Until(() => app.Ui(() => app.Form.Visible), "the opened window");
            app.Menu("Включить — Ctrl+Alt+1"); app.Lighting(true, "on");
            app.Menu("Переключить — Ctrl+Alt+L"); app.Lighting(false, "toggled off");
            app.Menu("Выключить — Ctrl+Alt+2"); app.Lighting(false, "still off");
        }
        Assert.Equal(0, app.Main.Result);
    }

    [Fact]
    public void HotkeysToggleSwitchOnAndSwitchOffCancellingTheCountdown()
    {
        using (var app = new Run())
        {
            // Sends WM_HOTKEY (0x0312) straight to the form's WndProc with the hotkey id as
            // wParam, so no real key registration is involved.
            Action<int> press = id => app.Ui(() => app.Call("WndProc", Message.Create(app.Form.Handle, 0x0312, (IntPtr)id, IntPtr.Zero)));
            // The countdown is started first so the test can see that id 2 leaves it running and
            // id 3 cancels it.
            app.Click("Запустить");
            press(1); app.Lighting(false, "toggled off");
            press(2); app.Lighting(true, "on");
            Assert.StartsWith("Осталось", app.Text("countdown"));
            press(3); app.Lighting(false, "off");
            Assert.Equal("Таймер не запущен", app.Text("countdown"));
        }
    }

    [Fact]
    public void SavedScheduleIsStoredAndShownAndEqualTimesAreRefused()
    {
        using (var app = new Run())
        {
            // Off is two hours ahead and on is four hours ahead. Both are wrapped so the test also
            // holds late in the evening.
            int now = Now, off = (now + 120) % 1440, on = (now + 240) % 1440;
            app.Ui(() => { app.Field<DateTimePicker>("offTime").Value = DateTime.Today.AddMinutes(off); app.Field<DateTimePicker>("onTime").Value = DateTime.Today.AddMinutes(on); app.Field<CheckBox>("scheduleEnabled").Checked = true; });
            app.Click("Сохранить");
            var saved = Run.ReadSettings();
            Assert.True(saved.ScheduleEnabled); Assert.Equal(off, saved.OffMinute); Assert.Equal(on, saved.OnMinute);
            // Built without a modulo, so a switch-off past midnight falls on the next date and
            // selects the word for tomorrow.
            DateTime next = DateTime.Today.AddMinutes(now + 120);
            Assert.Equal("Каждый день · " + DateTime.Today.AddMinutes(off).ToString("HH:mm") + " — " + DateTime.Today.AddMinutes(on).ToString("HH:mm") + " без подсветки\nБлижайшее: выключение " + (next.Date == DateTime.Today ? "сегодня" : "завтра") + " в " + next.ToString("HH:mm"), app.Text("scheduleStatus"));

            // Read before the second save, to prove that refused equal times leave the stored file
            // untouched.
            string before = File.ReadAllText(Run.SettingsFile);
            app.Ui(() => app.Field<DateTimePicker>("onTime").Value = DateTime.Today.AddMinutes(off));
            app.Click("Сохранить");
            Assert.Equal("Начало и конец ночного периода должны отличаться.", app.Text("message"));
            Assert.Equal(before, File.ReadAllText(Run.SettingsFile));
        }
    }

    [Fact]
    public void ScheduleSwitchesOffInsideItsPeriodAndOnOutside()
    {
        // In the first case now lies inside the off period, so the lighting must be off. In the
        // second case the period starts an hour ahead, so the lighting must be on.
        foreach (var (off, on, led) in new[] { (At(-60), At(60), false), (At(60), At(120), true) })
            using (var app = new Run(new LightingSettings { OffMinute = off, OnMinute = on }))
                app.Lighting(led, "the schedule", 3);
        // A command that fails, as before the lighting service is up, is tried again. The new key
        // stays open until the answer: Mono forgets an equal open key of the program's when it closes.
        Run.WithoutLedKey(root =>
        {
            using (var app = new Run(new LightingSettings { OffMinute = At(-60), OnMinute = At(60) }))
            {
                Run.Until(() => app.Text("lightingStatus") == "Состояние не проверено", "the failed command");
                // The recreated key is disposed only after the retried command has switched the
                // lighting off.
                using (root.CreateSubKey(Run.Service.Key)) app.Lighting(false, "the schedule tried again", 3);
            }
        });
    }

    [Fact]
    public void OffTimerStartsCancelsAndSwitchesOffWhenItRunsOut()
    {
        using (var app = new Run())
        {
            // Each preset must set the duration field. The last one leaves 60, which starting the
            // timer then saves.
            foreach (var (button, minutes) in new[] { ("15 мин", 15), ("30 мин", 30), ("1 час", 60) })
            {
                app.Click(button); Assert.Equal(minutes, app.Ui(() => (int)app.Field<NumericUpDown>("duration").Value));
            }
            app.Click("Включить"); app.Lighting(true, "on");
            app.Click("Запустить");
            Assert.StartsWith("Осталось", app.Text("countdown")); Assert.True(app.Ui(() => app.Field<Button>("cancelTimer").Enabled)); Assert.Equal(60, Run.ReadSettings().TimerMinutes);
            app.Click("Отмена");
            Assert.Equal("Таймер не запущен", app.Text("countdown")); Assert.Equal("Таймер отменён. Подсветка не изменена.", app.Text("message"));
            // The pause gives a cancelled timer time to act before the test checks that the
            // lighting stayed on.
            Thread.Sleep(300); app.Lighting(true, "the LEDs as they were", 0);

            // Starts a one-second countdown directly, so the run-out path is reached within the
            // five-second wait.
            app.Ui(() => app.Call("StartCountdown", TimeSpan.FromSeconds(1)));
            app.Lighting(false, "the timer's switch-off", 5);
        }
    }

    [Fact]
    public void ClosingTheWindowOnlyHidesIt()
    {
        var app = new Run();
        using (app)
        {
            app.Ui(() => app.Form.Close());
            Thread.Sleep(300);
            Assert.False(app.Main.IsCompleted); Assert.False(app.Ui(() => app.Form.Visible));
        }
        Assert.Equal(0, app.Main.Result);
    }

    [Fact]
    public void SecondStartShowsTheRunningWindow()
    {
        using (var app = new Run())
        {
            app.Ui(() => app.Form.Hide());
            // While the first instance runs, a second start must return 0 and make the first
            // instance show its window.
            Assert.Equal(0, Hotkeys.Main(new string[0]));
            Run.Until(() => app.Form.Visible, "the revealed window", 3);
        }
    }

    [Fact]
    public void InvalidSettingsFallBackToDefaults()
    {
        // Equal off and on minutes, together with a timer length of 45, must yield an unchecked
        // schedule, 00:00, 06:30 and 30 minutes.
        using (var app = new Run(new LightingSettings { OffMinute = 100, OnMinute = 100, TimerMinutes = 45 }))
        {
            Assert.False(app.Ui(() => app.Field<CheckBox>("scheduleEnabled").Checked));
            Assert.Equal("00:00 06:30 30", app.Ui(() => app.Field<DateTimePicker>("offTime").Value.ToString("HH:mm") + " " + app.Field<DateTimePicker>("onTime").Value.ToString("HH:mm") + " " + app.Field<NumericUpDown>("duration").Value));
        }
        // The valid off minute 1380 (23:00) is kept, while a timer length of 1441 falls back to
        // 30.
        using (var app = new Run(new LightingSettings { ScheduleEnabled = false, OffMinute = 1380, TimerMinutes = 1441 }))
            Assert.Equal("23:00 30", app.Ui(() => app.Field<DateTimePicker>("offTime").Value.ToString("HH:mm") + " " + app.Field<NumericUpDown>("duration").Value));
    }

    [Fact]
    public void AutostartControlsAreDisabledWhenTheTaskCannotBeRead()
    {
        string log = Path.Combine(Run.Folder, "MysticHotkeys.log");
        // Counts the existing log lines so that only lines written by this run are searched.
        int start = File.Exists(log) ? File.ReadAllLines(log).Length : 0;
        using (var app = new Run())
        {
            Assert.False(app.Ui(() => app.Field<CheckBox>("startupCheck").Enabled || app.Field<ToolStripMenuItem>("startupMenu").Enabled));
            Assert.Contains(File.ReadAllLines(log).Skip(start), line => line.Contains("Startup read: "));
        }
    }
}
