/*
 * Shows the settings page as local web content inside a WebView2 control and relays between that
 * page and Program's shared objects. The page sends JSON objects tagged by "t", and OnUi applies
 * them to Cfg, Net and the overlay. The form answers with state, chat, busy, toast and linked
 * messages through Post, which sends nothing before the first navigation completes. Closing the
 * window either hides it to the tray or quits, depending on a setting.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace VCChatOverlay
{
    // 설정 창 — 화면은 WebView2로 그린 웹 페이지다.
    public class SettingsForm : Form
    {
        readonly Microsoft.Web.WebView2.WinForms.WebView2 web = new Microsoft.Web.WebView2.WinForms.WebView2 { Dock = DockStyle.Fill };
        static readonly JavaScriptSerializer Js = new JavaScriptSerializer();
        bool ready;

        public SettingsForm()
        {
            Text = Program.Name;
            Icon = new System.Drawing.Icon(typeof(Program).Assembly.GetManifestResourceStream("VCChatOverlay.app.ico"));
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            var wa = Screen.FromPoint(Cursor.Position).WorkingArea;
            // Example: at 144 DPI, Scale(1080) is 1620. On a 1600-wide work area the width is
            // therefore capped at 1560, and the height keeps a 60-pixel margin the same way.
            ClientSize = new Size(Math.Min(Scale(1080), wa.Width - 40), Math.Min(Scale(720), wa.Height - 60));
            BackColor = Color.White;     // 로딩 중에도 어둡지 않게
            Controls.Add(web);
            Init();
        }

        int Scale(int v) { using (var g = CreateGraphics()) return (int)(v * g.DpiX / 96f); }

        async void Init()
        {
            try
            {
                // Browser data lives in a per-user local folder. If the runtime is missing, the
                // user is told, and the page never loads.
                var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VCChatOverlay", "web"));
                await web.EnsureCoreWebView2Async(env);
            }
            catch { MessageBox.Show("화면을 그리는 「Microsoft Edge WebView2」가 이 컴퓨터에 없어요.\n마이크로소프트 홈페이지에서 「WebView2 런타임」을 설치한 뒤 다시 켜 주세요.", Text); return; }
            var wv = web.CoreWebView2;
            // Developer tools exist only in test mode. The status bar, default context menus and
            // zoom are switched off so the page behaves like an app window.
            wv.Settings.AreDevToolsEnabled = Settings.Test;
            wv.Settings.IsStatusBarEnabled = false;
            wv.Settings.AreDefaultContextMenusEnabled = false;
            wv.Settings.IsZoomControlEnabled = false;
            // The ui folder beside the executable is served under the virtual host app.local, and
            // the page is loaded from there.
            wv.SetVirtualHostNameToFolderMapping("app.local", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ui"), CoreWebView2HostResourceAccessKind.Allow);
            // A message that does not parse as a JSON object is ignored.
            wv.WebMessageReceived += (_, e) => { try { OnUi(Js.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson)); } catch { } };
            wv.NavigationCompleted += (_, __) => { ready = true; PushState(); PushChat(); };   // ready 전에 밀린 것은 버려진다 — 여기서 보낸다
            wv.NewWindowRequested += (_, e) => { e.Handled = true; Program.Open(e.Uri); };
            wv.Navigate("https://app.local/index.html");
        }

        void Post(object o) { if (ready && !IsDisposed) try { web.CoreWebView2.PostWebMessageAsJson(Js.Serialize(o)); } catch { } }

        public void PushState()
        {
            // Update details are sent unless none were found, or unless the user hid them today
            // and has not asked to see them again through forceUpd. lmin and lmax come from the
            // overlay's LineRange.
            var s = Program.Cfg; var upd = Program.Update; var net = Program.Net;
            var (min, max) = Program.Overlay.LineRange();
            Post(new Dictionary<string, object>
            {
                ["t"] = "state", ["s"] = s.ToUi(), ["ver"] = Program.Version,
                ["linked"] = net.Linked, ["channel"] = s.Channel, ["state"] = net.State, ["why"] = net.Why,
                ["unlocked"] = Program.Overlay.Unlocked, ["lmin"] = min, ["lmax"] = max,
                ["manual"] = Program.Manual,
                ["update"] = upd == null || s.UpdateHiddenDay == DateTime.Now.ToString("yyyy-MM-dd") && !forceUpd ? null : new Dictionary<string, object> { ["ver"] = upd.Ver, ["notes"] = upd.Notes },
            });
        }
        public void PushChat()
        {
            // Sends what Overlay.Recent(10) returns, with each message reduced to kind, nick, text
            // and amount under short keys.
            Post(new Dictionary<string, object>
            {
                ["t"] = "chat",
                ["list"] = Program.Overlay.Recent(10).Select(m => new Dictionary<string, object>
                { ["k"] = m.Kind, ["n"] = m.Nick, ["c"] = m.Text, ["a"] = m.Amount }).ToArray(),
            });
        }

        /// <summary>
        /// Set when the page asks to link, and cleared on cancel or completion. While it is set,
        /// Program's status handler calls LinkDone when Net turns live.
        /// </summary>
        public bool WaitingLink;
        public void Busy(string text) => Post(new Dictionary<string, object> { ["t"] = "busy", ["text"] = text });
        /// <summary>
        /// Turning TopMost on and then off lifts the window above others without keeping it on top.
        /// </summary>
        public void LinkDone() { WaitingLink = false; Program.OpenWin(); TopMost = true; TopMost = false; Post(new Dictionary<string, object> { ["t"] = "linked" }); }

        async void OnUi(Dictionary<string, object> m)
        {
            var s = Program.Cfg;
            switch (Convert.ToString(m["t"]))
            {
                case "set":
                    var k = Convert.ToString(m["k"]);
                    s.Set(k, m["v"]); s.Save();
                    if (k == "startWithWindows") Program.ApplyStartup();
                    if (k == "shown") { if (s.Shown) Program.Overlay.Show(); else { Program.Overlay.SetUnlocked(false); Program.Overlay.Hide(); } }
                    Program.Overlay.Relayout();
                    PushState();
                    break;
                // Linking finishes later, through LinkDone, once Net reports live.
                case "link": WaitingLink = true; await Program.Net.Link(); PushState(); break;
                case "reopen": if (Program.Net.LastLinkUrl != "") Program.Open(Program.Net.LastLinkUrl); break;
                case "cancelLink": WaitingLink = false; Program.Net.CancelLink(); PushState(); break;
                case "unlink": await Program.Net.Unlink(); PushState(); break;
                case "lock": Program.SetUnlocked(!Program.Overlay.Unlocked); break;

                case "hotkey":
                    var which = Convert.ToString(m["which"]); var combo = Convert.ToString(m["combo"]);
                    var prev = which == "toggle" ? s.KeyToggle : s.KeyLock;
                    // The new combo is tried by re-registering both keys. If either key fails, the
                    // previous combo is restored and registered again, and the page gets a toast.
                    if (which == "toggle") s.KeyToggle = combo; else s.KeyLock = combo;
                    var failed = Program.RegisterKeys();
                    if (failed != "") { if (which == "toggle") s.KeyToggle = prev; else s.KeyLock = prev; Program.RegisterKeys();
                        Post(new Dictionary<string, object> { ["t"] = "toast", ["text"] = combo + " 은(는) 다른 프로그램이 쓰고 있어요 — 다른 키로 골라 주세요" }); }
                    // Saving happens after any rollback, so a rejected combo is never stored.
                    s.Save(); Program.Overlay.Render(); PushState();
                    break;

                case "install": Program.InstallUpdate(); break;
                case "showUpdate": forceUpd = true; PushState(); break;
                // Today's date string hides the update from both the page and the tray balloon
                // until the date changes.
                case "hideUpdate": s.UpdateHiddenDay = DateTime.Now.ToString("yyyy-MM-dd"); s.Save(); forceUpd = false; PushState(); break;
                case "openUrl": Program.Open(Convert.ToString(m["url"])); break;
            }
        }
        bool forceUpd;

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The overlay is relocked on every close, including one that only hides to the tray.
            if (Program.Overlay.Unlocked) Program.SetUnlocked(false);   // 창을 닫으면 방해가 안 되도록 다시 잠근다
            // A user close with CloseToTray set only hides the form, which OpenWin later reuses.
            if (e.CloseReason == CloseReason.UserClosing && Program.Cfg.CloseToTray) { e.Cancel = true; Hide(); return; }
            base.OnFormClosing(e);
            // A user close quits the app. Other close reasons, such as Application.Exit from Quit,
            // just close the form.
            if (e.CloseReason == CloseReason.UserClosing) Program.Quit();
        }
    }
}
