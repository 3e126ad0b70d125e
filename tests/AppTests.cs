/*
 * End-to-end tests that start the built program through App against a local node chat server and
 * play the settings page. Each test sends JSON messages, then waits for a state message matching a
 * predicate before checking the settings file, standard error, X11 windows, the exit code or the
 * log. Waiting on a predicate rather than the next state matters because App.Wait discards every
 * message that does not match.
 */
using System.IO;
using Xunit;

namespace VCChatOverlay.Tests
{
    // 프로그램을 사용자처럼 실행하고, 설정 페이지가 보낼 메시지를 넣어 본다
    public class AppTests
    {
        [Fact]
        public void StartsAndSetIsPushedBackAndSaved()
        {
            using (var s = new Server()) using (var a = new App(s.Base))
            {
                var st = a.State();
                // The defaults are font size 3 and no chat link.
                Assert.Equal(3, App.S(st)["font"]);
                Assert.Equal("none", st["state"]);
                a.Send(new { t = "set", k = "font", v = 4 });
                Assert.Equal(4, App.S(a.State(m => (int)App.S(m)["font"] == 4))["font"]);
                a.Send(new { t = "set", k = "style", v = "box" });
                // The echo for box style must also carry bg 60.
                Assert.Equal(60, App.S(a.State(m => (string)App.S(m)["style"] == "box"))["bg"]);
                a.Send(new { t = "set", k = "startWithWindows", v = false });
                // Saved is read right after this echo, so the assertions rely on the file being
                // written by the time the state is sent.
                a.State(m => !(bool)App.S(m)["startWithWindows"]);
                Assert.Contains("\"Font\":4", a.Saved);
                Assert.Contains("\"StartWithWindows\":false", a.Saved);
                Assert.DoesNotContain("Exception", a.Errors);
            }
        }

        [Fact]
        public void TakenHotkeyIsRefusedWithToastAndOldKeyKept()
        {
            using (var s = new Server()) using (var a = new App(s.Base))
            {
                a.State();
                a.Send(new { t = "hotkey", which = "toggle", combo = "Ctrl+Shift+M" });     // 창 고정 키가 이미 쓴다
                // The refusal arrives as a toast naming the taken combination, and the toggle key
                // keeps its default.
                Assert.Contains("Ctrl+Shift+M", (string)a.Wait("toast")["text"]);
                Assert.Equal("Ctrl+Shift+C", App.S(a.State())["keyToggle"]);
                a.Send(new { t = "hotkey", which = "lock", combo = "Ctrl+Alt+L" });
                a.State(m => (string)App.S(m)["keyLock"] == "Ctrl+Alt+L");
                Assert.Contains("Ctrl+Alt+L", a.Saved);
            }
        }

        [Fact]
        public void UnlockThenLockSavesPlaceAndShownHides()
        {
            using (var s = new Server()) using (var a = new App(s.Base))
            {
                a.State();
                a.Send(new { t = "lock" });
                a.State(m => (bool)m["unlocked"]);
                a.Send(new { t = "lock" });
                a.State(m => !(bool)m["unlocked"]);
                // Relayout treats a negative X as no saved place, so the absence of X -1 shows
                // that locking stored a real position.
                Assert.DoesNotContain("\"X\":-1", a.Saved);
                a.Send(new { t = "set", k = "shown", v = false });
                a.State(m => !(bool)App.S(m)["shown"]);
            }
        }

        [Fact]
        public void UpdateIsShownHiddenForTodayAndShownAgain()
        {
            using (var s = new Server())
            {
                Directory.CreateDirectory(Path.Combine(s.Root, "app"));
                File.WriteAllText(Path.Combine(s.Root, "app", "vc-chat-overlay.json"), "{\"ver\":\"9.9.9\",\"notes\":[\"더 빨라졌어요\"],\"url\":\"/app/setup.exe\"}");
                using (var a = new App(s.Base))
                {
                    // Waits up to 30 seconds for a state carrying the update offer written to the
                    // server's feed file above.
                    var up = a.State(m => m["update"] != null, 30)["update"] as System.Collections.Generic.Dictionary<string, object>;
                    Assert.Equal("9.9.9", up["ver"]);
                    a.Send(new { t = "hideUpdate" });
                    a.State(m => m["update"] == null);
                    a.Send(new { t = "showUpdate" });
                    a.State(m => m["update"] != null);
                }
            }
        }

        [Fact]
        public void ClosingGoesToTrayThenQuits()
        {
            using (var s = new Server()) using (var a = new App(s.Base))
            {
                a.State();
                H.Until(() => App.Window(true) != null, 15, "설정 창");
                a.CloseSettings();
                // The first close only hides the settings window; the process keeps running, as
                // the following Send still gets an answer.
                H.Until(() => App.Window(true) == null, 15, "트레이로");
                a.Send(new { t = "set", k = "closeToTray", v = false });        // 숨었어도 살아 있다
                a.State(m => !(bool)App.S(m)["closeToTray"]);
                a.CloseSettings();
                // With close-to-tray off, the same close ends the process, which must exit with
                // code 0 within 15 seconds.
                Assert.True(a.P.WaitForExit(15000));
                Assert.Equal(0, a.P.ExitCode);
            }
        }

        [Fact]
        public void LinkShowsChatInPreviewThenUnlinks()
        {
            using (var s = new Server()) using (var a = new App(s.Base))
            {
                a.State();
                a.Send(new { t = "link" });
                a.State(m => (string)m["state"] == "linking");
                // Fetching the consent address the server printed plays the user approving the
                // link.
                H.Get(s.Consent());                                                   // 사용자가 승인한다
                Assert.Equal("테스트채널", a.State(m => (string)m["state"] == "live")["channel"]);
                a.Wait("linked");
                s.Post("/chat", new { nick = "철수", text = "안녕하세요" });
                s.Post("/donation", new { nick = "영희", amount = 1000, text = "후원" });
                // Waits for the chat message whose list holds both entries; the donation entry
                // carries its amount under a.
                var list = (System.Collections.ArrayList)a.Wait("chat", m => ((System.Collections.ArrayList)m["list"]).Count == 2)["list"];
                Assert.Equal("안녕하세요", ((System.Collections.Generic.Dictionary<string, object>)list[0])["c"]);
                Assert.Equal(1000, ((System.Collections.Generic.Dictionary<string, object>)list[1])["a"]);
                a.Send(new { t = "unlink" });
                a.State(m => !(bool)m["linked"] && (string)m["state"] == "none");
                // The program's log in the test config folder must record the live state.
                Assert.Contains("상태 live", File.ReadAllText(Path.Combine(a.Dir, "VCChatOverlay-test", "log.txt")));
            }
        }
    }
}
