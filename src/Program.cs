/*
 * Entry point and shared hub of a tray application. It handles test switches, allows one running
 * copy per mode through a named mutex, then loads settings, creates the overlay, wires the network
 * client's events onto the UI thread, builds the tray menu and registers two hotkeys. After that
 * it runs a message loop that has no main form. The settings form and the hotkey window call back
 * into these statics. Toggle, lock and update actions end by refreshing the settings page and the
 * tray text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

namespace VCChatOverlay
{
    static class Program
    {
        public const string Name = "BRAVATIA 채팅 오버레이";
        public const string Manual = "https://overlay.example/manual/";
        public static readonly string Version = typeof(Program).Assembly.GetName().Version.ToString(3);
        public static Settings Cfg;
        public static Net Net;
        public static OverlayForm Overlay;
        public static SettingsForm Win;
        public static NotifyIcon Tray;
        public static Net.UpdateInfo Update;
        static HotkeyWindow keys;
        static System.Threading.Mutex One;     // 가비지 수집이 안 닿게 끝까지 붙잡는다

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern IntPtr FindWindow(string cls, string title);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr h, int cmd);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr h);

        [STAThread]
        static void Main(string[] args)
        {
            // These switches skip the mutex, tray and settings window. --selftest points Net at
            // the given server and blocks until SelfTest finishes. --snapshot draws one style to a
            // file and writes any failure to path + ".err.txt".
            if (args.Length >= 3 && args[0] == "--selftest")
            {
                Net.Base = args[1].TrimEnd('/');
                Net.SelfTest(args[2]).Wait();
                return;
            }
            if (args.Length >= 2 && args[0] == "--snapshot")
            {   // 스타일을 실제로 그려 이미지로 남긴다.
                try { Snapshot(args[1], args.Length > 2 ? args[2] : "plain", args.Length > 3 ? int.Parse(args[3]) : -1); }
                catch (Exception e) { System.IO.File.WriteAllText(args[1] + ".err.txt", e.ToString()); }
                return;
            }
            // --server replaces the base address, with any trailing slash removed. --test switches
            // Settings to its separate folder and this to a separate mutex, so a test copy can run
            // beside a normal one.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--server" && i + 1 < args.Length) Net.Base = args[++i].TrimEnd('/');
                if (args[i] == "--test") Settings.Test = true;
            }

            using (One = new System.Threading.Mutex(true, Settings.Test ? "VCChatOverlay.test" : "VCChatOverlay.one", out bool first))
            {
                // A second copy does not start. It restores and focuses the window titled Name,
                // the caption the settings form uses, and then exits.
                if (!first) { BringOther(); return; }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                Cfg = Settings.Load();
                ApplyStartup();
                Overlay = new OverlayForm(Cfg);
                // Ui forwards work only while Overlay.IsHandleCreated is true. Without this
                // handle, early chat and status events would be dropped.
                Overlay.Show();       // 핸들을 만들어 두고, 보일지는 곧 맞춘다
                if (!Cfg.Shown) Overlay.Hide();
                Net = new Net(Cfg);
                // Net raises these events off the UI thread, so each handler goes through Ui. Win
                // stays null until settings are first opened, hence the null checks.
                Net.OnMsg += m => Ui(() => { Overlay.Add(m); Win?.PushChat(); });
                Net.OnStatus += () => Ui(() =>
                {
                    Win?.PushState();
                    TrayState();
                    if (Net.State == "live" && Win != null && Win.WaitingLink) Win.LinkDone();
                });
                Net.Start();

                Tray = new NotifyIcon
                {
                    Icon = new System.Drawing.Icon(typeof(Program).Assembly.GetManifestResourceStream("VCChatOverlay.app.ico")),
                    Text = Name, Visible = true,
                };
                var menu = new ContextMenuStrip();
                miState = new ToolStripMenuItem(Name) { Enabled = false };
                miShown = new ToolStripMenuItem("채팅창 보이기", null, (_, __) => Toggle()) { ShortcutKeyDisplayString = Cfg.KeyToggle };
                miLock = new ToolStripMenuItem("창 고정 해제", null, (_, __) => SetUnlocked(!Overlay.Unlocked)) { ShortcutKeyDisplayString = Cfg.KeyLock };
                menu.Items.AddRange(new ToolStripItem[]
                {
                    miState, new ToolStripSeparator(),
                    miShown, miLock, new ToolStripSeparator(),
                    new ToolStripMenuItem("설정 열기", null, (_, __) => OpenWin()),
                    new ToolStripMenuItem("온라인 매뉴얼", null, (_, __) => Open(Manual)),
                    new ToolStripSeparator(),
                    new ToolStripMenuItem("끄기", null, (_, __) => Quit()),
                });
                // 단축키는 설정을 받을 때마다 바뀌므로 열기 직전에 다시 적는다.
                menu.Opening += (_, __) => TrayState();
                Tray.ContextMenuStrip = menu;
                Tray.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) OpenWin(); };

                // Ids 1 and 2 are the ones OnHotkey maps to Toggle and to SetUnlocked. At startup,
                // a combo that fails to register is simply left unregistered.
                keys = new HotkeyWindow();
                RegisterKeys();

                // 실행하면 바로 설정 창이 뜬다 — 숨은 화면에서 채널을 물리라니 말이 안 된다.
                // 예외는 시작(Windows 로그인)으로 켜졌고 이미 채널이 물려 있는 때.
                if (!args.Contains("--tray") || !Net.Linked) OpenWin();
                CheckUpdateLater();
                // The loop runs with no main form, so closing a window does not end the process.
                // Quit and InstallUpdate end it.
                Application.Run();
            }
        }

        static void Snapshot(string path, string style, int bg)
        {
            Settings.Test = true;
            // Example: style "box" with bg -1 takes StyleBg's 60. The style is drawn with sample
            // lines in a 384-wide, nine-line window at 0,0.
            var o = new OverlayForm(new Settings { Style = style, Bg = bg >= 0 ? bg : Settings.StyleBg(style), X = 0, Y = 0, W = 384, Lines = 9 });
            o.SnapPath = path;
            o.SetSample();
            _ = o.Handle;                    // 창을 실제로 만든다
            o.Render();
            o.Dispose();
        }

        // 네트워크 스레드 → 화면 스레드로 넘긴다. 창이 없거나 죽어 가는 중이면 버린다.
        static void Ui(Action a)
        {
            // BeginInvoke queues the action without waiting, so the network thread never blocks on
            // the UI.
            try { if (Overlay.IsHandleCreated) Overlay.BeginInvoke(a); }
            catch { }
        }

        public static void Open(string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { }
        }

        static ToolStripMenuItem miState, miShown, miLock;

        // 트레이 메뉴를 여는 때마다 바른 값을 적는다 — 이 문구들이 단축키를 겸하므로 틀리면 거짓말을 하게 된다.
        static void TrayState()
        {
            // Net's status event can fire before the tray menu exists, so this returns until the
            // items are built. State "live" shows 받는 중, "none" shows 연결 안 됨, and anything else
            // shows 붙는 중.
            if (miState == null) return;
            miState.Text = Name + " · " + (Net.State == "live" ? "받는 중" : Net.State == "none" ? "연결 안 됨" : "붙는 중");
            miShown.Checked = Cfg.Shown;
            miShown.ShortcutKeyDisplayString = Cfg.KeyToggle;
            miLock.Text = Overlay.Unlocked ? "창 고정" : "창 고정 해제";
            miLock.ShortcutKeyDisplayString = Cfg.KeyLock;
        }

        public static void OpenWin()
        {
            // A closed, disposed window is rebuilt. One hidden to the tray is reused, restored
            // from minimized and brought to the front.
            if (Win == null || Win.IsDisposed) Win = new SettingsForm();
            Win.Show();
            if (Win.WindowState == FormWindowState.Minimized) Win.WindowState = FormWindowState.Normal;
            Win.Activate();
        }

        public static void Toggle()
        {
            // The new visibility is saved at once, so it survives a restart. Hiding also relocks
            // the overlay, so it is never left movable while invisible.
            Cfg.Shown = !Cfg.Shown; Cfg.Save();
            if (Cfg.Shown) { Overlay.Show(); Overlay.Render(); }
            else { if (Overlay.Unlocked) Overlay.SetUnlocked(false); Overlay.Hide(); }
            Win?.PushState();
            TrayState();
        }

        public static void SetUnlocked(bool on)
        {
            // 숨겨 둔 채로 옮기게 하지는 않는다 — 안 보이는 창을 옮기는 셈이라 멍하니 하나도 안 변한 것처럼 보인다.
            if (on && !Overlay.Visible) { Cfg.Shown = true; Cfg.Save(); Overlay.Show(); }
            Overlay.SetUnlocked(on);
            Win?.PushState();
            TrayState();
        }

        public static void Quit()
        {
            // The tray icon is hidden before it is disposed so it leaves the notification area.
            // Environment.Exit then ends the process even if other threads are still running.
            Net.Stop();
            Tray.Visible = false;
            Tray.Dispose();
            Application.Exit();
            Environment.Exit(0);
        }

        public static void ApplyStartup()
        {
            // Test runs never touch the startup registry. The Run value quotes the executable path
            // so spaces survive, and it adds --tray. Turning the option off deletes the value
            // without error if it is absent.
            if (Settings.Test) return;
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    if (Cfg.StartWithWindows) k.SetValue("VCChatOverlay", "\"" + Application.ExecutablePath + "\" --tray");
                    else k.DeleteValue("VCChatOverlay", false);
                }
            }
            catch { }
        }

        // 다른 프로그램이 이미 쓰는 키면 깔끔히 실패한다 — 낚아채서 그 프로그램을 망가뜨리지 않는다.
        public static string RegisterKeys()
        {
            // Clearing first stops an unchanged combo from clashing with its own earlier
            // registration. The result lists the failing combos separated by a space, or "" when
            // both succeed. With the defaults, a taken lock key gives "Ctrl+Shift+M".
            keys.Clear();
            string bad = "";
            if (!keys.Add(1, Cfg.KeyToggle)) bad += Cfg.KeyToggle + " ";
            if (!keys.Add(2, Cfg.KeyLock)) bad += Cfg.KeyLock;
            return bad.Trim();
        }

        public static void OnHotkey(int id)
        {
            if (id == 1) Toggle();
            if (id == 2) SetUnlocked(!Overlay.Unlocked);
        }

        static void CheckUpdateLater()
        {
            // A Windows Forms timer ticks on the UI thread. The first check runs 10 seconds after
            // start, and then the interval becomes 6 × 3,600,000 ms, so checks repeat every six
            // hours.
            var t = new System.Windows.Forms.Timer { Interval = 10_000 };
            t.Tick += async (_, __) => { t.Interval = 6 * 3600_000; var u = await Net.CheckUpdate(); if (u != null)
            {
                // Update feeds the settings page and InstallUpdate. The balloon is also skipped
                // while the settings window is visible, because the page already shows the update.
                Update = u; Win?.PushState();
                // 오늘 안 보기로 눌렀으면 풍선도 건너뛴다 — 못 보게 해 놓고 튀어나오면 의미를 잃는다
                if (Cfg.UpdateHiddenDay != DateTime.Now.ToString("yyyy-MM-dd"))
                    if (Win == null || !Win.Visible) Tray.ShowBalloonTip(5000, Name, "새 버전 " + u.Ver + "이 나왔어요 — 아이콘을 눌러 설치해요", ToolTipIcon.Info);
            } };
            t.Start();
        }

        public static async void InstallUpdate()
        {
            if (Update == null) return;
            try
            {
                Win?.Busy("새 버전 받는 중…");
                // Whatever Download returns is launched as the installer, with silent,
                // no-message-box and no-restart switches.
                var url = await Net.Download(Update.Url);
                Tray.Visible = false;
                Net.Stop();
                // Releasing the mutex lets a newly started copy own it. A failed release is
                // ignored.
                try { One?.ReleaseMutex(); } catch { }
                // 끄지 않으면 설치 관리자가 덮어 쓰지 못한다.
                Process.Start(new ProcessStartInfo(url, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART") { UseShellExecute = true });
                Environment.Exit(0);
            }
            catch (Exception e) { Win?.Busy(""); MessageBox.Show("새 버전을 받지 못했어요 — 잠시 뒤 다시 해 주세요\n" + e.Message, Name); }
        }

        static void BringOther()
        {
            // The window is found by title alone. ShowWindow with 9 (SW_RESTORE) un-minimizes it
            // before it is brought forward.
            IntPtr h = FindWindow(null, Name);
            if (h != IntPtr.Zero) { ShowWindow(h, 9); SetForegroundWindow(h); }
        }
    }
}
