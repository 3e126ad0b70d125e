/*
 * Exercises Net inside the test process against a fresh node server for each test. The tests cover
 * linking, refusal and cancel, key rejection, revocation, reconnects, heartbeats under busy chat,
 * the self-test and update checks. The constructor gives every test a temporary config folder,
 * test settings and an OpenUrl that fetches the consent address itself, so linking succeeds
 * without a person. Dispose stops Net and the server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace VCChatOverlay.Tests
{
    // Net을 대역 서버에 붙여 본다 — Net.Base가 static이라 한 클래스에서 차례로 돈다
    public class NetTests : IDisposable
    {
        readonly Server s = new Server();
        readonly Settings cfg = new Settings();
        readonly Net net;
        readonly List<ChatMsg> got = new List<ChatMsg>();

        public NetTests()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", H.Temp());
            Settings.Test = true;
            System.Threading.ThreadPool.SetMinThreads(32, 32);      // 시험이 동기로 기다리는 동안 Net이 굶지 않게
            Net.Base = s.Base;
            // Returning true reports the address as opened; the GET on a pool thread approves the
            // link while Link is awaited.
            net = new Net(cfg) { OpenUrl = u => { Task.Run(() => H.Get(u)); return true; } };    // 사용자가 바로 승인한다
            net.OnMsg += m => { lock (got) got.Add(m); };
        }
        public void Dispose() { net.Stop(); s.Dispose(); }

        /// <summary>
        /// Starts Net, links through the approving OpenUrl and waits until the connection is live.
        /// </summary>
        async Task Live() { net.Start(); await net.Link(); H.Until(() => net.State == "live", 20, "live"); }

        [Fact]
        public async Task SelfTestLinksReceivesChatAndDonationThenUnlinks()
        {
            var file = Path.Combine(H.Temp(), "out.txt");
            var run = Net.SelfTest(file);
            // Posts until the server reports at least one recipient, which shows the self-test has
            // subscribed; earlier posts reach nobody.
            H.Until(() => (int)s.Post("/chat", new { nick = "철수", text = "안녕 {:hi:}", emojis = new { hi = "https://e.example/hi.png" } })["sent"] > 0, 20, "구독");
            s.Post("/donation", new { nick = "영희", amount = 1000, text = "후원해요" });
            await run;
            var lines = File.ReadAllLines(file);
            Assert.Contains("상태: live", lines);
            Assert.Contains("줄: c 철수 안녕 {:hi:}", lines);
            Assert.Contains("줄: d 영희 1000원 후원해요", lines);
            Assert.Contains("채널: 테스트채널", lines);
            // The self-test ends unlinked, so its last line is the none state.
            Assert.Equal("상태: none", lines[lines.Length - 1]);
        }

        [Fact]
        public async Task RefusedOrCancelledLinkStaysUnlinked()
        {
            // The deny query makes the consent page refuse, and its text comes back as Why.
            net.OpenUrl = u => { Task.Run(() => H.Get(u + "?deny=허락하지 않았어요")); return true; };
            await net.Link();
            Assert.Equal(("none", "허락하지 않았어요", false), (net.State, net.Why, net.Linked));
            net.OpenUrl = u => true;                       // 아무도 승인하지 않는다
            var run = net.Link();
            // With nobody approving, Link stays pending in the linking state until CancelLink ends
            // it with an empty Why.
            Assert.Equal("linking", net.State);
            net.CancelLink();
            await run;
            Assert.Equal(("none", "", false), (net.State, net.Why, net.Linked));
        }

        [Fact]
        public void UnknownKeyIsDroppedOn401()
        {
            cfg.Key = "unknown-key";
            net.Start();
            // Waits for a stopped state with a reason; the rejected key must then be cleared from
            // the settings.
            H.Until(() => net.State == "none" && net.Why != "", 20, "401");
            Assert.Equal("", cfg.Key);
        }

        [Fact]
        public async Task RevokedWhileLiveOrBefore409Unlinks()
        {
            await Live();
            s.Post("/revoke", new { });
            H.Until(() => !net.Linked && net.State == "none", 20, "revoked");
            Assert.Contains("거두었어요", net.Why);

            await Live();                                  // 다시 허락하면 다시 붙는다
            // Revoking while Net is stopped means the next Start meets the revocation while
            // connecting.
            net.Stop();
            s.Post("/revoke", new { });
            net.Start();
            H.Until(() => !net.Linked && net.Why.Contains("끝났어요"), 20, "409");
        }

        [Fact]
        public async Task DroppedSocketReconnectsAfterBackOff()
        {
            await Live();
            s.Post("/drop", new { });
            // After the server drops the socket, Net passes through retry and must be live again
            // within 40 seconds; chat posted then must still arrive.
            H.Until(() => net.State == "retry", 10, "retry");
            H.Until(() => net.State == "live", 40, "다시 live");
            s.Post("/chat", new { nick = "철수", text = "돌아왔다" });
            H.Until(() => { lock (got) return got.Exists(m => m.Text == "돌아왔다"); }, 10, "채팅");
        }

        [Fact]
        public async Task BusyChatKeepsSendingHeartbeats()
        {
            using (var t = new Server("--ping 5000"))      // 5초마다 ping, 2.5초 늦으면 서버가 끊는다
            {
                // Net.Base is static, so this points Net at the ping server for the rest of the
                // test.
                Net.Base = t.Base;
                await Live();
                // Posts every 30 ms for 10 seconds, spanning two 5-second ping intervals, and
                // requires the state to stay live throughout.
                for (var end = DateTime.Now.AddSeconds(10); DateTime.Now < end; System.Threading.Thread.Sleep(30))
                {
                    t.Post("/chat", new { nick = "철수", text = "도배" });
                    Assert.Equal("live", net.State);
                }
            }
        }

        [Fact]
        public async Task UpdateIsOfferedOnlyWhenNewer()
        {
            Directory.CreateDirectory(Path.Combine(s.Root, "app"));
            var feed = Path.Combine(s.Root, "app", "vc-chat-overlay.json");
            File.WriteAllText(feed, "{\"ver\":\"0.9.0\",\"notes\":[],\"url\":\"/app/setup.exe\"}");
            // A feed at 0.9.0 yields no offer, while 1.2.0 yields one with its version, first note
            // and URL.
            Assert.Null(await Net.CheckUpdate());
            File.WriteAllText(feed, "{\"ver\":\"1.2.0\",\"notes\":[\"고쳤어요\"],\"url\":\"/app/setup.exe\"}");
            var u = await Net.CheckUpdate();
            Assert.Equal(("1.2.0", "고쳤어요", "/app/setup.exe"), (u.Ver, u.Notes[0], u.Url));
        }
    }
}
