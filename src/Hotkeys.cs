/*
 * Runs a single-instance tray program that turns case lighting on and off by writing a switch
 * value to a registry key and waiting for the lighting service to clear it. Buttons, the tray
 * menu, three global hotkeys, a countdown timer and a daily off/on schedule all go through
 * ApplyLighting. ApplyLighting serializes commands with a semaphore and runs the blocking registry
 * handshake on a pool thread. A 500 ms WinForms timer drives the countdown, the schedule, and
 * requests from a second launch to show the window. Settings persist as XML beside the executable,
 * and autostart is an existing Task Scheduler task that is only enabled or disabled.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Serialization;
using Microsoft.Win32;

/// <summary>
/// The form is also the hidden window that receives hotkey messages. It stays invisible until
/// Reveal sets allowShow, and a user close only hides it to the tray.
/// </summary>
internal sealed class Hotkeys : Form {
    [DllImport("user32.dll", SetLastError=true)] static extern bool RegisterHotKey(IntPtr h, int id, uint mod, uint key);
    [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr h, int id);
    /// <summary>
    /// SendLighting writes and polls the GlobalSwitch value under this path in the 32-bit view of
    /// HKLM. The key must already exist, or every command fails.
    /// </summary>
    const string LedKey = @"SOFTWARE\MSI\MSI Center\Component\Mystic Light\LED";
    /// <summary>
    /// The Enabled flag of this task in the Task Scheduler root folder stands for autostart.
    /// </summary>
    const string TaskName = "MSI Mystic Hotkeys - Tomahawk";
    /// <summary>
    /// Main sets this session-local auto-reset event when a second copy is launched, and Tick polls
    /// it to bring this window forward.
    /// </summary>
    const string ShowEventName = "Local\\MsiMysticHotkeys_Show";
    static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// SaveSettings also uses the sibling files settings.xml.new and settings.xml.bak next to this
    /// path.
    /// </summary>
    static readonly string SettingsPath = Path.Combine(Folder, "settings.xml");
    static readonly Color Bg = Color.FromArgb(16, 19, 27), Card = Color.FromArgb(25, 30, 41), Muted = Color.FromArgb(155, 167, 187), Accent = Color.FromArgb(65, 211, 190);
    /// <summary>
    /// commandLock is a one-slot semaphore, so only one lighting command runs at a time, whether it
    /// comes from a button, a hotkey, the timer or the schedule.
    /// </summary>
    readonly NotifyIcon tray; readonly ToolStripMenuItem startupMenu; readonly EventWaitHandle showEvent; readonly SemaphoreSlim commandLock = new SemaphoreSlim(1, 1);
    readonly System.Windows.Forms.Timer clock = new System.Windows.Forms.Timer();
    readonly Label lightingStatus = new Label(), message = new Label(), scheduleStatus = new Label(), countdown = new Label();
    readonly CheckBox scheduleEnabled = new CheckBox(), startupCheck = new CheckBox();
    readonly DateTimePicker offTime = new DateTimePicker(), onTime = new DateTimePicker();
    readonly NumericUpDown duration = new NumericUpDown();
    readonly Button startTimer = new Button(), cancelTimer = new Button();
    /// <summary>
    /// deadline is the UTC moment the countdown fires and is null when no countdown is armed.
    /// lastNight is the last schedule state applied, and null forces the next tick to apply one.
    /// </summary>
    LightingSettings settings; DateTimeOffset? deadline; bool? lastNight;
    /// <summary>
    /// lightingOn starts as true, so a toggle before any acknowledged command asks for off.
    /// knownLighting turns true only after an acknowledged write. refreshingStartup mutes the
    /// checkbox handler during programmatic updates.
    /// </summary>
    bool lightingOn = true, knownLighting = false, allowShow = false, exiting = false, refreshingStartup = false, scheduleBusy = false;

    /// <summary>
    /// Every failure is swallowed, so a locked or unwritable log never interrupts a command.
    /// </summary>
    public static void Log(string s){ try { File.AppendAllText(Path.Combine(Folder, "MysticHotkeys.log"), DateTime.Now.ToString("s") + " " + s + Environment.NewLine); } catch {} }
    public Hotkeys() {
        // Settings are loaded before BuildWindow because the controls take their initial values
        // from them.
        settings = LoadSettings(); showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        Text = "Mystic Light — управление подсветкой";
        Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        Font = new Font("Segoe UI", 10F); BackColor = Bg; ForeColor = Color.White; ClientSize = new Size(700, 730); MinimumSize = new Size(716, 769); MaximumSize = new Size(716, 769);
        FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
        // The window stays out of the taskbar until Reveal, so starting in the tray shows only the
        // icon.
        AutoScaleMode = AutoScaleMode.Font; ShowInTaskbar = false; BuildWindow();
        tray = new NotifyIcon { Icon = Icon, Text = "Mystic Light — подсветка и расписание", Visible = true };
        var menu = new ContextMenuStrip();
        menu.Items.Add("Открыть управление", null, (s,e)=>Reveal());
        // Action codes are 0 to toggle, 1 for on and 2 for off. Only the off command passes true
        // to cancel a running countdown.
        menu.Items.Add("Переключить — Ctrl+Alt+L", null, async (s,e)=>await ApplyLighting(0, "Клавиши / меню", false));
        menu.Items.Add("Включить — Ctrl+Alt+1", null, async (s,e)=>await ApplyLighting(1, "Вручную", false));
        menu.Items.Add("Выключить — Ctrl+Alt+2", null, async (s,e)=>await ApplyLighting(2, "Вручную", true));
        menu.Items.Add(new ToolStripSeparator());
        // A click asks for the opposite of the current check mark. RefreshStartup then sets the
        // mark from the task's real state.
        startupMenu = new ToolStripMenuItem("Автозагрузка при входе в Windows"); startupMenu.Click += (s,e)=>SetStartup(!startupMenu.Checked); menu.Items.Add(startupMenu);
        menu.Opening += (s,e)=>RefreshStartup();
        // exiting is set before Close so that OnFormClosing lets the close through instead of
        // hiding the window.
        menu.Items.Add("Завершить программу", null, (s,e)=>{ exiting = true; Close(); });
        tray.ContextMenuStrip = menu; tray.DoubleClick += (s,e)=>Reveal();
        // The tick handler is async, so a tick can start while an earlier one is still awaiting a
        // command. scheduleBusy and commandLock handle that overlap.
        clock.Interval = 500; clock.Tick += async (s,e)=>await Tick(); clock.Start(); Shown += (s,e)=>RefreshStartup();
    }
    /// <summary>
    /// A missing file yields defaults. A file that can't be read, parsed or validated yields
    /// defaults with the schedule switched off and is logged.
    /// </summary>
    static LightingSettings LoadSettings(){
        if (!File.Exists(SettingsPath)) return new LightingSettings();
        // The result of IsOff is discarded; the call only validates the minute pair. The self-test
        // expects equal off and on minutes to throw ArgumentException, which lands in the catch.
        // TimerMinutes is reset to 30 outside 1..1440 because BuildWindow assigns it to a
        // NumericUpDown with that range.
        try { LightingSettings x; using (var stream = File.OpenRead(SettingsPath)) x = (LightingSettings)new XmlSerializer(typeof(LightingSettings)).Deserialize(stream); NightSchedule.IsOff(DateTime.Now, x.OffMinute, x.OnMinute); if (x.TimerMinutes < 1 || x.TimerMinutes > 1440) x.TimerMinutes = 30; return x; }
        catch(Exception ex){ Log("Settings load failed: " + ex.Message); return new LightingSettings { ScheduleEnabled = false }; }
    }
    /// <summary>
    /// The new XML goes to a .new file first. File.Replace then swaps it in and keeps the old copy
    /// as .bak, so a failed write leaves the previous settings intact. Exceptions reach the caller.
    /// </summary>
    void SaveSettings(){ string tmp = SettingsPath + ".new"; using (var s = File.Create(tmp)) new XmlSerializer(typeof(LightingSettings)).Serialize(s, settings); if (File.Exists(SettingsPath)) File.Replace(tmp, SettingsPath, SettingsPath + ".bak"); else File.Move(tmp, SettingsPath); }
    Label TextAt(Control parent, string text, int x, int y, int width, int height, float size, Color color, bool bold = false){ var l = new Label { Text = text, Location = new Point(x, y), Size = new Size(width, height), ForeColor = color, Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular) }; parent.Controls.Add(l); return l; }
    Button MakeButton(Control parent, string text, int x, int y, int width, Color color, EventHandler action){ var b = new Button { Text = text, Location = new Point(x, y), Size = new Size(width, 40), FlatStyle = FlatStyle.Flat, BackColor = color, ForeColor = Color.White, Cursor = Cursors.Hand }; b.FlatAppearance.BorderSize = 0; b.Click += action; parent.Controls.Add(b); return b; }
    Panel MakeCard(int y, int height){ var p = new Panel { Location = new Point(24, y), Size = new Size(652, height), BackColor = Card }; Controls.Add(p); return p; }
    /// <summary>
    /// Controls sit at absolute pixel positions inside the fixed client size set in the
    /// constructor.
    /// </summary>
    void BuildWindow(){
        Controls.Add(new PictureBox { Image = Icon.ToBitmap(), SizeMode = PictureBoxSizeMode.Zoom, Location = new Point(24, 24), Size = new Size(48, 48) });
        TextAt(this, "Подсветка корпуса", 88, 20, 560, 36, 20, Color.White, true);
        TextAt(this, "MSI Mystic Light · цвет и эффект сохраняются", 90, 61, 560, 28, 10, Muted);
        lightingStatus.Location = new Point(24, 101); lightingStatus.Size = new Size(652, 30); lightingStatus.Text = "Готово к управлению"; lightingStatus.ForeColor = Accent; Controls.Add(lightingStatus);
        MakeButton(this, "Включить", 24, 137, 205, Color.FromArgb(21, 115, 107), async (_,__)=>await ApplyLighting(1, "Вручную", false));
        MakeButton(this, "Выключить", 248, 137, 205, Color.FromArgb(49, 57, 73), async (_,__)=>await ApplyLighting(2, "Вручную", true));
        MakeButton(this, "Переключить", 472, 137, 204, Color.FromArgb(91, 73, 167), async (_,__)=>await ApplyLighting(0, "Вручную", false));

        var schedule = MakeCard(197, 205);
        TextAt(schedule, "Ночное расписание", 20, 16, 380, 30, 13, Color.White, true);
        // The checkbox state reaches settings only when Save is pressed, so toggling it alone
        // changes nothing.
        scheduleEnabled.Text = "Включено"; scheduleEnabled.Checked = settings.ScheduleEnabled; scheduleEnabled.Location = new Point(486, 19); scheduleEnabled.Size = new Size(145, 28); scheduleEnabled.ForeColor = Accent; schedule.Controls.Add(scheduleEnabled);
        TextAt(schedule, "Выключать в", 20, 58, 155, 25, 10, Muted); TextAt(schedule, "Включать в", 215, 58, 155, 25, 10, Muted);
        // ConfigureTime converts the stored minute-of-day into a picker time. For example, 390
        // shows as 06:30.
        ConfigureTime(offTime, 20, 85, settings.OffMinute); ConfigureTime(onTime, 215, 85, settings.OnMinute); schedule.Controls.Add(offTime); schedule.Controls.Add(onTime);
        MakeButton(schedule, "Сохранить", 416, 81, 215, Color.FromArgb(49, 57, 73), (_,__)=>SaveSchedule());
        scheduleStatus.Location = new Point(20, 137); scheduleStatus.Size = new Size(610, 48); scheduleStatus.ForeColor = Muted; schedule.Controls.Add(scheduleStatus);

        var timer = MakeCard(418, 174);
        TextAt(timer, "Таймер отключения", 20, 15, 410, 28, 13, Color.White, true);
        // This range matches the clamp in LoadSettings, so the saved value can always be assigned.
        duration.Minimum = 1; duration.Maximum = 1440; duration.Value = settings.TimerMinutes; duration.Location = new Point(20, 57); duration.Size = new Size(100, 32); duration.Font = new Font("Segoe UI", 12F); timer.Controls.Add(duration);
        TextAt(timer, "минут", 130, 61, 70, 28, 10, Muted);
        MakeButton(timer, "15 мин", 220, 51, 90, Color.FromArgb(39, 46, 62), (_,__)=>duration.Value = 15);
        MakeButton(timer, "30 мин", 320, 51, 90, Color.FromArgb(39, 46, 62), (_,__)=>duration.Value = 30);
        MakeButton(timer, "1 час", 420, 51, 90, Color.FromArgb(39, 46, 62), (_,__)=>duration.Value = 60);
        // Pressing again while running re-arms the countdown from now with the current minutes.
        startTimer.Text = "Запустить"; startTimer.Location = new Point(20, 113); startTimer.Size = new Size(145, 40); startTimer.FlatStyle = FlatStyle.Flat; startTimer.FlatAppearance.BorderSize = 0; startTimer.BackColor = Color.FromArgb(91, 73, 167); startTimer.Click += (s,e)=>StartCountdown(TimeSpan.FromMinutes((double)duration.Value)); timer.Controls.Add(startTimer);
        cancelTimer.Text = "Отмена"; cancelTimer.Location = new Point(177, 113); cancelTimer.Size = new Size(120, 40); cancelTimer.FlatStyle = FlatStyle.Flat; cancelTimer.FlatAppearance.BorderSize = 0; cancelTimer.BackColor = Color.FromArgb(49, 57, 73); cancelTimer.Click += (s,e)=>CancelCountdown(true); cancelTimer.Enabled = false; timer.Controls.Add(cancelTimer);
        countdown.Location = new Point(316, 117); countdown.Size = new Size(315, 34); countdown.Font = new Font("Segoe UI", 13F, FontStyle.Bold); countdown.ForeColor = Accent; countdown.Text = "Таймер не запущен"; timer.Controls.Add(countdown);

        // RefreshStartup sets Checked in code. The guard keeps that change from calling SetStartup
        // again.
        startupCheck.Text = "Запускать при входе в Windows"; startupCheck.Location = new Point(24, 608); startupCheck.Size = new Size(600, 28); startupCheck.ForeColor = Muted; startupCheck.CheckedChanged += (s,e)=>{ if(!refreshingStartup)SetStartup(startupCheck.Checked); }; Controls.Add(startupCheck);
        message.Location = new Point(24, 646); message.Size = new Size(652, 35); message.ForeColor = Muted; message.Text = "Крестик скрывает окно. Расписание и таймер продолжают работать."; Controls.Add(message);
        TextAt(this, "Ctrl + Alt + L  —  переключить     ·     Ctrl + Alt + 1 / 2  —  вкл / выкл", 24, 694, 652, 28, 9F, Muted);
        UpdateScheduleText();
    }
    /// <summary>
    /// The picker value is today's midnight plus the minutes. Only its hour and minute are ever
    /// read back.
    /// </summary>
    static void ConfigureTime(DateTimePicker picker, int x, int y, int minute){ picker.Format = DateTimePickerFormat.Custom; picker.CustomFormat = "HH:mm"; picker.ShowUpDown = true; picker.Location = new Point(x, y); picker.Size = new Size(165, 32); picker.Font = new Font("Segoe UI", 12F); picker.Value = DateTime.Today.AddMinutes(minute); }
    /// <summary>
    /// Picker times become minute-of-day, so 23:00 gives 1380 and 06:30 gives 390. The pair is
    /// validated before any setting changes, so an invalid pair leaves settings untouched and shows
    /// the error. Clearing lastNight makes the next tick apply the new schedule at once.
    /// </summary>
    void SaveSchedule(){ int off = offTime.Value.Hour*60 + offTime.Value.Minute, on = onTime.Value.Hour*60 + onTime.Value.Minute; try { NightSchedule.IsOff(DateTime.Now, off, on); settings.OffMinute = off; settings.OnMinute = on; settings.ScheduleEnabled = scheduleEnabled.Checked; SaveSettings(); lastNight = null; UpdateScheduleText(); Info("Расписание сохранено. Используется время Windows.", false); Log("Schedule saved: enabled=" + settings.ScheduleEnabled + " off=" + off + " on=" + on); } catch(Exception ex){ Info(ex.Message, true); } }
    /// <summary>
    /// The status names whichever of the next on and next off comes first. With off at 1380, on at
    /// 390 and the time 12:00, the next off is today at 23:00 and the next on is tomorrow at 06:30,
    /// so it shows off today at 23:00.
    /// </summary>
    void UpdateScheduleText(){ if(!settings.ScheduleEnabled){ scheduleStatus.Text = "Ежедневное расписание выключено. Время — по часам Windows."; return; } DateTime now = DateTime.Now, nextOff = NightSchedule.Next(now, settings.OffMinute), nextOn = NightSchedule.Next(now, settings.OnMinute); bool onIsNext = nextOn < nextOff; DateTime target = onIsNext ? nextOn : nextOff; scheduleStatus.Text = "Каждый день · " + TimeSpan.FromMinutes(settings.OffMinute).ToString("hh\\:mm") + " — " + TimeSpan.FromMinutes(settings.OnMinute).ToString("hh\\:mm") + " без подсветки\nБлижайшее: " + (onIsNext ? "включение" : "выключение") + " " + ((target.Date == now.Date) ? "сегодня" : "завтра") + " в " + target.ToString("HH:mm"); }
    /// <summary>
    /// A new Task Scheduler COM connection is made on each call through late binding. Any failure,
    /// including a task that can't be found, surfaces as an exception to the caller.
    /// </summary>
    static dynamic StartupTask(){ dynamic service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service")); service.Connect(); return service.GetFolder("\\").GetTask(TaskName); }
    /// <summary>
    /// When the task can't be read, both autostart controls are disabled rather than showing a
    /// guessed state.
    /// </summary>
    void RefreshStartup(){ refreshingStartup = true; try { bool enabled = StartupTask().Enabled; startupMenu.Checked = enabled; startupCheck.Checked = enabled; startupMenu.Enabled = true; startupCheck.Enabled = true; } catch(Exception e){ startupCheck.Enabled = false; startupMenu.Enabled = false; Log("Startup read: " + e.Message); } finally { refreshingStartup = false; } }
    /// <summary>
    /// RefreshStartup runs on success and on failure, so the check marks always reflect what the
    /// task reports.
    /// </summary>
    void SetStartup(bool enabled){ try { StartupTask().Enabled = enabled; RefreshStartup(); Info(enabled ? "Автозагрузка включена." : "Автозагрузка выключена.", false); Log("Autostart=" + enabled); } catch(Exception e){ Info("Не удалось изменить автозагрузку: " + e.Message, true); RefreshStartup(); } }
    void Info(string text, bool error){ message.Text = text; message.ForeColor = error ? Color.FromArgb(255, 175, 112) : Muted; }

    /// <summary>
    /// The requested state is written as "True" or "False", then the value is polled every 50 ms,
    /// up to 100 times (about 5 s), until it reads back empty or missing. That is taken as the
    /// service's acknowledgement. Only then are lightingOn and knownLighting updated. With action 0
    /// and lightingOn true, wantOn is false.
    /// </summary>
    bool SendLighting(int action){ bool wantOn = action == 1 || (action == 0 && !lightingOn); using (RegistryKey v32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)) using (RegistryKey k = v32.OpenSubKey(LedKey, true)) { if (k == null) throw new Exception("Не найдены настройки Mystic Light."); k.SetValue("GlobalSwitch", wantOn ? "True" : "False", RegistryValueKind.String); bool changed=false; for(int i=0;i<100;i++){ Thread.Sleep(50); if(Convert.ToString(k.GetValue("GlobalSwitch", ""))=="") { changed=true; break; } } if(!changed) throw new Exception("Mystic Light не ответил. Проверьте, что его службы работают."); lightingOn = wantOn; knownLighting = true; Log("GLOBAL lighting=" + wantOn + "; acknowledged; profile preserved"); return wantOn; } }
    /// <summary>
    /// SendLighting runs on a pool thread so its sleeps don't freeze the UI. The form may close
    /// meanwhile, hence the IsDisposed checks before touching controls. On failure, the status
    /// falls back to the last acknowledged state and a tray balloon shows the error. The boolean
    /// result tells the schedule whether to retry.
    /// </summary>
    async Task<bool> ApplyLighting(int action, string source, bool cancelCountdown){ await commandLock.WaitAsync(); try { if(cancelCountdown)CancelCountdown(false); lightingStatus.Text="Применение команды…"; bool value=await Task.Run(()=>SendLighting(action)); if(IsDisposed)return false; lightingStatus.Text=value?"●  Подсветка включена":"○  Подсветка выключена"; lightingStatus.ForeColor=value?Accent:Muted; Info(source+" · цвет и эффект сохранены.", false); return true; } catch(Exception e){ Log("ERROR "+source+": "+e); if(!IsDisposed){ lightingStatus.Text = knownLighting ? (lightingOn ? "Последнее состояние: включена" : "Последнее состояние: выключена") : "Состояние не проверено"; Info(e.Message,true); tray.ShowBalloonTip(5000,"Mystic Light",e.Message,ToolTipIcon.Error);} return false; } finally { commandLock.Release(); } }
    /// <summary>
    /// The deadline is kept in UTC, so local clock shifts such as daylight saving don't move it. A
    /// failed preference save is only logged and still arms the timer.
    /// </summary>
    void StartCountdown(TimeSpan delay){ deadline = DateTimeOffset.UtcNow.Add(delay); settings.TimerMinutes = (int)duration.Value; try{SaveSettings();}catch(Exception e){Log("Timer preference save: "+e.Message);} cancelTimer.Enabled=true; startTimer.Text="Заново"; UpdateCountdown(); Info("Таймер выключит только подсветку. Окно можно закрыть.", false); Log("Timer armed for "+delay.TotalSeconds+" seconds"); }
    void CancelCountdown(bool notify){ deadline=null; cancelTimer.Enabled=false; startTimer.Text="Запустить"; countdown.Text="Таймер не запущен"; if(notify){ Info("Таймер отменён. Подсветка не изменена.", false); Log("Timer cancelled"); } }
    /// <summary>
    /// Hours use TotalHours so they don't wrap at a day: 1440 minutes shows 24:00:00. A time
    /// already past shows zeros until Tick fires.
    /// </summary>
    void UpdateCountdown(){ if(!deadline.HasValue)return; TimeSpan r=deadline.Value-DateTimeOffset.UtcNow; if(r<TimeSpan.Zero)r=TimeSpan.Zero; countdown.Text="Осталось "+((int)r.TotalHours).ToString("00")+":"+r.Minutes.ToString("00")+":"+r.Seconds.ToString("00"); }
    /// <summary>
    /// WaitOne(0) polls the show event without blocking, and the auto-reset event clears itself.
    /// The countdown is cleared before its off command is awaited, so later ticks can't fire it
    /// twice. The balloon appears only when the window is hidden.
    /// </summary>
    async Task Tick(){ if(exiting||IsDisposed)return; if(showEvent.WaitOne(0))Reveal(); UpdateScheduleText(); UpdateCountdown(); if(deadline.HasValue && DateTimeOffset.UtcNow>=deadline.Value){ CancelCountdown(false); Log("Timer expired"); if(await ApplyLighting(2, "Таймер отключения", false) && !Visible) tray.ShowBalloonTip(4000,"Mystic Light","Подсветка выключена по таймеру.",ToolTipIcon.Info); }
        // The lighting is set only when the night/day state differs from the last applied one. A
        // manual change between boundaries therefore stands until the next boundary. A null
        // lastNight, at start, after saving or after a failed command, forces one apply. scheduleBusy
        // keeps overlapping ticks from starting a second schedule command.
        if(settings.ScheduleEnabled && !scheduleBusy){ bool off=NightSchedule.IsOff(DateTime.Now, settings.OffMinute, settings.OnMinute); if(!lastNight.HasValue || lastNight.Value!=off){ lastNight=off; scheduleBusy=true; try { if(!await ApplyLighting(off?2:1, "Ежедневное расписание", false)) lastNight=null; } finally{ scheduleBusy=false; } } }
    }
    /// <summary>
    /// Forcing a normal window state restores a minimized window. Autostart state is re-read each
    /// time the window is shown.
    /// </summary>
    void Reveal(){ if(exiting)return; allowShow=true; ShowInTaskbar=true; WindowState=FormWindowState.Normal; Show(); BringToFront(); Activate(); RefreshStartup(); }
    /// <summary>
    /// Every attempt to show the window, including the one from Application.Run, is suppressed
    /// until Reveal sets allowShow.
    /// </summary>
    protected override void SetVisibleCore(bool value){ base.SetVisibleCore(value && allowShow); }
    /// <summary>
    /// The mask combines the Win32 no-repeat, Alt and Control flags, so holding a key sends one
    /// message. Registration stops at the first failure, and the exception reaches Main, which logs
    /// it and shows it.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e){ base.OnHandleCreated(e); uint mod=0x4000|0x0001|0x0002; if(!RegisterHotKey(Handle,1,mod,(uint)Keys.L)||!RegisterHotKey(Handle,2,mod,(uint)Keys.D1)||!RegisterHotKey(Handle,3,mod,(uint)Keys.D2)) throw new Exception("Сочетания Ctrl+Alt+L / 1 / 2 заняты другой программой."); Log("READY UI, timer and daily schedule"); }
    /// <summary>
    /// Hotkey id 3 maps to action 2, the only hotkey that also cancels the countdown.
    /// </summary>
    async void Hotkey(int action){ await ApplyLighting(action, "Горячие клавиши", action==2); }
    /// <summary>
    /// 0x0312 is WM_HOTKEY. Its WParam carries the id registered above, and ids 1 to 3 become
    /// actions 0 to 2.
    /// </summary>
    protected override void WndProc(ref Message m){ if(m.Msg==0x0312){ int id=m.WParam.ToInt32(); if(id>=1&&id<=3) Hotkey(id-1); } base.WndProc(ref m); }
    /// <summary>
    /// Any close not started by the user, or after Exit was chosen, proceeds and marks the program
    /// as exiting so later ticks stop.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e){ if(!exiting && e.CloseReason==CloseReason.UserClosing){ e.Cancel=true; Hide(); ShowInTaskbar=false; } else { exiting=true; base.OnFormClosing(e); } }
    /// <summary>
    /// The timer is stopped before the hotkeys and tray icon are released, so no tick runs against
    /// disposed objects.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e){ clock.Stop(); clock.Dispose(); for(int i=1;i<=3;i++)UnregisterHotKey(Handle,i); tray.Dispose(); showEvent.Dispose(); base.OnFormClosed(e); }
    /// <summary>
    /// The checks cover both boundaries of the off window, a window that wraps past midnight, Next
    /// returning the following day when asked at the exact minute, the expected exception for equal
    /// minutes, and an XML round trip of the settings. The count in a failure message is the index
    /// of the failing check.
    /// </summary>
    static void SelfTest(){ int count=0; Action<bool> ok=v=>{ if(!v)throw new Exception("Schedule test "+count+" failed"); count++; }; DateTime day=new DateTime(2026,11,4); ok(NightSchedule.IsOff(day,0,390)); ok(NightSchedule.IsOff(day.AddMinutes(389).AddSeconds(59),0,390)); ok(!NightSchedule.IsOff(day.AddMinutes(390),0,390)); ok(!NightSchedule.IsOff(day.AddHours(23),0,390)); ok(NightSchedule.IsOff(day.AddHours(23),1380,390)); ok(NightSchedule.IsOff(day.AddHours(2),1380,390)); ok(!NightSchedule.IsOff(day.AddHours(12),1380,390)); ok(NightSchedule.Next(day,0)==day.AddDays(1)); ok(NightSchedule.Next(day.AddHours(1),390)==day.AddMinutes(390)); bool threw=false; try{NightSchedule.IsOff(day,0,0);}catch(ArgumentException){ threw=true; } ok(threw); var original=new LightingSettings{ScheduleEnabled=false,OffMinute=1380,OnMinute=390,TimerMinutes=45}; var serializer=new XmlSerializer(typeof(LightingSettings)); using(var w=new StringWriter()){serializer.Serialize(w,original); using(var r=new StringReader(w.ToString())){var restored=(LightingSettings)serializer.Deserialize(r); ok(!restored.ScheduleEnabled && restored.OffMinute==1380 && restored.OnMinute==390 && restored.TimerMinutes==45);}} File.WriteAllText(Path.Combine(Folder, "self-test-result.txt"), "PASS " + count + " schedule boundary and settings persistence checks"); }
    /// <summary>
    /// The named mutex is held for the program's lifetime by the using block. A second launch only
    /// signals the show event and exits with 0. Reading Handle creates the window so the hotkeys
    /// register even when started with --tray, which skips Reveal.
    /// </summary>
    [STAThread] public static int Main(string[] args) { if(args.Contains("--self-test")){ try{SelfTest();return 0;}catch(Exception e){File.WriteAllText(Path.Combine(Folder,"self-test-result.txt"),e.ToString());return 1;} } bool first; using(Mutex m=new Mutex(true,"Local\\MsiMysticHotkeys_Tomahawk",out first)){ if(!first){ try{using(EventWaitHandle ev=EventWaitHandle.OpenExisting(ShowEventName))ev.Set();}catch{} return 0; } Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); try{ using(Hotkeys app=new Hotkeys()){IntPtr h=app.Handle; if(!args.Contains("--tray"))app.Reveal(); Application.Run(app);} return 0; }catch(Exception e){ Log("FATAL "+e); MessageBox.Show(e.Message,"Mystic Light"); return 1; } } }
}
