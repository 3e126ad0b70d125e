/*
 * Connects the overlay to a chat service through a web server. Link pairs this PC by posting two
 * random values, opening the returned page and polling until the server hands back a key, which is
 * saved in Settings. Start runs Loop on a background task; while a key exists, Loop calls RunOnce,
 * which asks the server for a session URL, opens a Socket.IO (Engine.IO v3) websocket, sends its
 * own pings, subscribes once the socket reports its session and raises OnMsg for chat and donation
 * events. Every state change goes through Set, which raises OnStatus. Static helpers also check
 * for a newer app version and download its installer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace VCChatOverlay
{
    /// <summary>
    /// One line shown by the overlay: Kind is "c" for chat and "d" for a donation, Amount is only
    /// filled for donations, and Emo maps emoji tokens in Text to https image URLs.
    /// </summary>
    public class ChatMsg
    {
        public string Kind = "c";
        public string Nick = "", Text = "";
        public long Amount;
        public Dictionary<string, string> Emo = new Dictionary<string, string>();
        public DateTime At = DateTime.Now;
    }

    public class Net
    {
        /// <summary>
        /// Server root; every API path, the update manifest path and relative download URLs are
        /// appended to it, and those paths all begin with a slash.
        /// </summary>
        public static string Base = "https://overlay.example";

        private readonly Settings cfg;
        /// <summary>
        /// Shared by every instance and by the static update helpers; the 20-second timeout bounds
        /// each request, including each link poll.
        /// </summary>
        internal static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        /// <summary>
        /// Raises the serializer's length limit to 8 &lt;&lt; 20 = 8,388,608 characters so large
        /// socket frames and responses still parse.
        /// </summary>
        private static readonly JavaScriptSerializer Js = new JavaScriptSerializer { MaxJsonLength = 8 << 20 };
        /// <summary>
        /// cts ends the chat loop and linkCts ends a pending Link; they are separate, so cancelling
        /// one leaves the other running.
        /// </summary>
        private CancellationTokenSource cts, linkCts;
        private bool running;

        public event Action<ChatMsg> OnMsg;
        public event Action OnStatus;

        public string State = "none";               // none · linking · connecting · live · retry
        /// <summary>
        /// Reason text shown with State; Set keeps it when called without a reason.
        /// </summary>
        public string Why = "";
        /// <summary>
        /// Opens a page in the default browser and reports whether that worked; SelfTest replaces
        /// it, and Link ignores the result.
        /// </summary>
        public Func<string, bool> OpenUrl = u =>
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(u) { UseShellExecute = true }); return true; }
            catch { return false; }
        };
        /// <summary>
        /// Page URL from the most recent Link call; it is set before the status check, so after a
        /// failed request it may be empty.
        /// </summary>
        public string LastLinkUrl = "";

        public Net(Settings s)
        {
            cfg = s;
            // Adds TLS 1.2 to the enabled protocols without removing any already set.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // Every request from the shared client carries the app name and version.
            Http.DefaultRequestHeaders.UserAgent.ParseAdd("VCChatOverlay/" + Program.Version);
        }

        /// <summary>
        /// Records a state and optional reason, logs it and raises OnStatus. A call that changes
        /// nothing returns early, so repeated calls from the loops do not flood listeners. Passing
        /// null keeps the old reason; passing "" clears it.
        /// </summary>
        private void Set(string state, string why = null)
        {
            if (state == State && (why == null || why == Why)) return;
            State = state;
            if (why != null) Why = why;
            Log("상태 " + state + (string.IsNullOrEmpty(Why) ? "" : " · " + Why));
            if (OnStatus != null) OnStatus();
        }

        /// <summary>
        /// Appends a time-stamped line to log.txt in the settings folder only when Settings.Test is
        /// on; file errors are swallowed so logging never interrupts networking.
        /// </summary>
        public static void Log(string s)
        {
            if (!Settings.Test) return;
            try
            {
                Directory.CreateDirectory(Settings.Folder);
                File.AppendAllText(Path.Combine(Settings.Folder, "log.txt"), DateTime.Now.ToString("HH:mm:ss ") + s + "\r\n", Encoding.UTF8);
            }
            catch { }
        }


        /// <summary>
        /// Returns n cryptographic random bytes as URL-safe Base64 without padding. For example, 18
        /// bytes give 24 characters and 24 bytes give 32, so the values fit into a URL path and
        /// query without escaping.
        /// </summary>
        private static string Rand(int n)
        {
            var b = new byte[n];
            using (var r = RandomNumberGenerator.Create()) r.GetBytes(b);
            return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Waits but swallows cancellation, so callers must check the token afterwards, as Link and
        /// Loop do.
        /// </summary>
        private static async Task Delay(int ms, CancellationToken ct)
        {
            try { await Task.Delay(ms, ct); } catch { }
        }

        /// <summary>
        /// Parses a JSON object and returns an empty dictionary for null, non-object or malformed
        /// input, so callers can look up keys without null checks.
        /// </summary>
        private static Dictionary<string, object> Obj(string s)
        {
            try { return Js.Deserialize<Dictionary<string, object>>(s) ?? new Dictionary<string, object>(); }
            catch { return new Dictionary<string, object>(); }
        }

        /// <summary>
        /// Reads a key as text; a missing dictionary, a missing key and a null value all give "",
        /// which callers treat as absent.
        /// </summary>
        private static string Str(Dictionary<string, object> d, string k)
        {
            object o;
            return d != null && d.TryGetValue(k, out o) && o != null ? Convert.ToString(o) : "";
        }

        /* ─── 치지직 계정 묶기 — 버튼을 누르면 그때 한 번 ─── */

        public async Task Link()
        {
            // Cancelling first means only the newest Link keeps polling. The finally block clears
            // linkCts only while it still points to this call's source, so an older call that ends
            // late leaves a newer one alone.
            CancelLink();
            var me = linkCts = new CancellationTokenSource();       // 다시 누르면 앞 묶기는 끊겨요
            var ct = me.Token;
            Set("linking", "");
            try
            {
                // poll names the pairing record in the poll URL; secret is sent in the POST body
                // and must accompany every poll as the s query value.
                var poll = Rand(18);
                var secret = Rand(24);                              // 이 컴퓨터만 아는 비밀
                var r = await Http.PostAsync(Base + "/api/link",
                    new StringContent(Js.Serialize(new { p = poll, s = secret }), Encoding.UTF8, "application/json"), ct);
                var a = Obj(await r.Content.ReadAsStringAsync());
                LastLinkUrl = Str(a, "url");
                // A failed status or a response without a url ends in the catch below with the
                // unreachable-server message.
                if (!r.IsSuccessStatusCode || LastLinkUrl == "") throw new Exception("link");
                OpenUrl(LastLinkUrl);

                var until = DateTime.Now.AddMinutes(10);            // 기다리는 한도
                // Polls every two seconds for up to ten minutes, about 300 polls; a poll whose
                // request fails is skipped rather than ending the wait.
                while (DateTime.Now < until && !ct.IsCancellationRequested)
                {
                    await Delay(2000, ct);
                    if (ct.IsCancellationRequested) break;
                    Dictionary<string, object> d;
                    try { d = Obj(await Http.GetStringAsync(Base + "/api/link/" + poll + "?s=" + secret)); }
                    catch { continue; }
                    object ok;
                    // Only a boolean ok decides the outcome: true brings the key and channel name,
                    // false carries a reason in why. Replies without it keep the polling going.
                    if (d.TryGetValue("ok", out ok) && ok is bool)
                    {
                        if ((bool)ok)
                        {
                            cfg.Key = Str(d, "key");                // 묶기만 하면 방송 중이어도 바로 붙어요
                            cfg.Channel = Str(d, "name");
                            cfg.Save();
                            Set("connecting", "");
                            // Restart makes the chat loop use the new key at once instead of
                            // waiting for its 1.5-second idle check.
                            Restart();
                            return;
                        }
                        // 표시만 바꿔요
                        Set("none", Str(d, "why"));
                        return;
                    }
                    if (d.ContainsKey("gone")) break;               // 기록이 없어졌어요 — 다시 눌러 주세요
                }
                // Reached on timeout or on a gone reply; a cancelled Link leaves the status to
                // whatever cancelled it.
                if (!ct.IsCancellationRequested) Set("none", "연결 시간이 지났어요 — 다시 눌러 주세요");
            }
            catch (OperationCanceledException) { }
            catch { if (!ct.IsCancellationRequested) Set("none", "서버에 닿지 않아요 — 인터넷을 확인해 주세요"); }
            finally { if (ReferenceEquals(linkCts, me)) linkCts = null; }
        }

        public void CancelLink()
        {
            if (linkCts == null) return;
            try { linkCts.Cancel(); } catch { }
            linkCts = null;
            // Resets the status only while it still shows linking, so a state set by something
            // else is not overwritten.
            if (State == "linking") Set("none", "");
        }

        /// <summary>
        /// The key alone decides whether the loop connects.
        /// </summary>
        public bool Linked { get { return !string.IsNullOrEmpty(cfg.Key); } }

        public async Task Unlink()
        {
            // Clears the local key first and restarts the loop so it drops the socket at once; the
            // server is told afterwards with the old key, and any failure there is ignored.
            var k = cfg.Key;
            cfg.Key = ""; cfg.Channel = ""; cfg.Save();
            Restart();
            // An empty key means nothing was linked, so no request is sent.
            if (k != "")
                try
                {
                    var m = new HttpRequestMessage(HttpMethod.Post, Base + "/api/unlink");
                    m.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", k);
                    await Http.SendAsync(m);                        // 안 닿아도 PC의 연결은 끊겨요
                }
                catch { }
        }


        /// <summary>
        /// A second call while running does nothing; each start gets a fresh token source, so a
        /// later Stop cancels only the loop it belongs to.
        /// </summary>
        public void Start()
        {
            if (running) return;
            running = true;
            cts = new CancellationTokenSource();
            var ct = cts.Token;
            Task.Run(() => Loop(ct));
        }

        /// <summary>
        /// Cancels the loop and also aborts the open websocket, which ends a receive in progress.
        /// </summary>
        public void Stop()
        {
            running = false;
            try { if (cts != null) cts.Cancel(); } catch { }
            try { if (sock != null) sock.Abort(); } catch { }
        }

        /// <summary>
        /// Used after the key changes so the new loop reads the current key.
        /// </summary>
        public void Restart() { Stop(); Start(); }


        /// <summary>
        /// Runs until its token is cancelled. Without a key it idles in 1.5-second steps; with one
        /// it runs a session and, when that ends, waits before the next try. The wait starts at 15
        /// s and doubles per attempt up to 60 s (15, 30, 60, 60…). It returns to 15 s only after a
        /// session that reached live.
        /// </summary>
        private async Task Loop(CancellationToken ct)
        {
            int wait = 15000;
            while (!ct.IsCancellationRequested)
            {
                if (!Linked)
                {
                    if (State != "linking") Set("none");            // 묶는 중엔 창이 직접 다뤄요
                    await Delay(1500, ct);
                    continue;
                }
                try
                {
                    // A drop from live shows as retry; any other attempt shows as connecting.
                    Set(State == "live" ? "retry" : "connecting");
                    if (await RunOnce(ct)) wait = 15000;
                }
                catch (OperationCanceledException) { break; }
                catch (Exception e) { Log("오류 " + e.GetType().Name + " " + e.Message); }
                // No wait after a cancel or unlink; the while condition or the idle branch takes
                // over.
                if (ct.IsCancellationRequested || !Linked) continue;
                Set("retry");                                           // 치지직·인터넷이 끊겼어요 — 묶기는 그대로
                await Delay(wait, ct);
                wait = Math.Min(wait * 2, 60000);
            }
        }


        /// <summary>
        /// Posts JSON to a server path with the saved key as a Bearer token; a null body is sent as
        /// {}.
        /// </summary>
        private async Task<HttpResponseMessage> Api(string path, object body, CancellationToken ct)
        {
            var m = new HttpRequestMessage(HttpMethod.Post, Base + path)
            {
                Content = new StringContent(Js.Serialize(body ?? new { }), Encoding.UTF8, "application/json")
            };
            m.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", cfg.Key);
            return await Http.SendAsync(m, ct);
        }


        /// <summary>
        /// Socket of the running session, kept so Stop can abort it from another thread.
        /// </summary>
        private ClientWebSocket sock;

        /// <summary>
        /// Runs one websocket session and returns true only if the subscription succeeded, which
        /// Loop uses to reset its backoff. A 401 drops the key and a 409 unlinks; any other failure
        /// status throws so Loop retries.
        /// </summary>
        private async Task<bool> RunOnce(CancellationToken ct)
        {
            var r = await Api("/api/session", null, ct);
            var s = Obj(await r.Content.ReadAsStringAsync());
            if (r.StatusCode == HttpStatusCode.Unauthorized)
            {
                cfg.Key = "";
                cfg.Save();
                Set("none", "연결이 끝났어요 — 다시 연결해 주세요");
                return false;
            }
            if (r.StatusCode == HttpStatusCode.Conflict)
            {
                await Unlink();                                     // 치지직 쪽이 허락을 거둔 거예요 — 다시 눌러야 해요
                Set("none", "치지직 연결이 끝났어요 — 다시 연결해 주세요");
                return false;
            }
            Log("세션 응답 " + ((int)r.StatusCode));
            if (!r.IsSuccessStatusCode) throw new Exception("session " + ((int)r.StatusCode));
            // Keeps the stored channel name in step with the server's when it changes.
            if (Str(s, "name") != "" && Str(s, "name") != cfg.Channel) { cfg.Channel = Str(s, "name"); cfg.Save(); }

            // Turns the session URL into an Engine.IO v3 socket URL: http becomes ws and anything
            // else wss, a port of 80 under wss or 443 under ws is cleared, and the path is forced
            // to /socket.io/.
            var u = new UriBuilder(Str(s, "url"));
            u.Scheme = u.Scheme == "http" ? "ws" : "wss";
            if ((u.Port == 80 && u.Scheme == "wss") || (u.Port == 443 && u.Scheme == "ws")) u.Port = -1;
            u.Path = "/socket.io/";
            u.Query = (u.Query.TrimStart('?') + "&EIO=3&transport=websocket").TrimStart('&');

            var live = false;
            using (var ws = new ClientWebSocket())
            {
                sock = ws;
                ws.Options.KeepAliveInterval = TimeSpan.Zero;           // 하트비트는 직접 보내요

                Log("치지직 붙기 " + u.Host);
                await ws.ConnectAsync(u.Uri, ct);
                Log("치지직 붙음");
                // A message can arrive in several 64 KiB receives; its text builds up in sb until
                // EndOfMessage.
                var buf = new byte[1 << 16];
                var sb = new StringBuilder();
                var utf = Encoding.UTF8.GetDecoder();                   // 조각 경계에서 잘린 글자를 다음 조각과 잇는다
                // Sized for the most characters one full buffer can decode to, so GetChars always
                // fits.
                var chars = new char[Encoding.UTF8.GetMaxCharCount(buf.Length)];
                // Default ping period, used until the handshake supplies its own pingInterval.
                int pingMs = 25000;
                var nextPing = DateTime.Now.AddMilliseconds(pingMs);

                while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
                {
                    if (DateTime.Now >= nextPing) { await Send(ws, "2", ct); nextPing = DateTime.Now.AddMilliseconds(pingMs); }   // 채팅이 쉴 새 없이 와도
                    var recv = ws.ReceiveAsync(new ArraySegment<byte>(buf), ct);
                    // Waits on the receive in slices that end at the next ping time (at least 100
                    // ms each), so pings still go out while nothing arrives; the same receive is
                    // awaited throughout.
                    while (!recv.IsCompleted)
                    {
                        int wait = (int)Math.Max(100, (nextPing - DateTime.Now).TotalMilliseconds);
                        await Task.WhenAny(recv, Task.Delay(wait, ct));
                        if (!recv.IsCompleted && DateTime.Now >= nextPing)
                        {
                            await Send(ws, "2", ct);
                            nextPing = DateTime.Now.AddMilliseconds(pingMs);
                        }
                    }
                    var r2 = await recv;
                    // A close frame ends the session; Loop then reconnects.
                    if (r2.MessageType == WebSocketMessageType.Close) { Log("닫힘 " + ws.CloseStatus + " " + ws.CloseStatusDescription); break; }
                    sb.Append(chars, 0, utf.GetChars(buf, 0, r2.Count, chars, 0));
                    if (!r2.EndOfMessage) continue;
                    var frame = sb.ToString();
                    sb.Clear();

                    // Packet "0" is the open handshake; its pingInterval, raised to at least 5000
                    // ms, replaces the ping period, so 25000 stays 25000 and 2000 becomes 5000.
                    if (frame.StartsWith("0"))
                    {
                        object iv;
                        var hs = Obj(frame.Substring(1));
                        if (hs.TryGetValue("pingInterval", out iv))
                            try { pingMs = Math.Max(5000, Convert.ToInt32(iv)); } catch { }
                        nextPing = DateTime.Now.AddMilliseconds(pingMs);
                        continue;
                    }
                    if (frame == "41" || frame == "1") { Log("치지직이 끊음 " + frame); break; }  // 다시 붙는 건 Loop가 해요
                    // Only "42" event packets carry data; other packets, such as pong replies, are
                    // ignored.
                    if (!frame.StartsWith("42")) continue;
                    object[] a;
                    // The payload is a JSON array of the event name and then its data; the data
                    // may come as a nested JSON string or as an object, and both are turned into a
                    // dictionary below.
                    try { a = Js.Deserialize<object[]>(frame.Substring(2)); } catch { continue; }
                    if (a == null || a.Length < 1) continue;
                    var ev = Convert.ToString(a[0]);
                    if (ev != "CHAT") Log("이벤트 " + ev + (ev == "SYSTEM" ? " " + Str(a.Length > 1 && a[1] is string ? Obj((string)a[1]) : a[1] as Dictionary<string, object>, "type") : ""));
                    var d = a.Length > 1 ? (a[1] is string ? Obj((string)a[1]) : a[1] as Dictionary<string, object>) : null;

                    if (ev == "SYSTEM")
                    {
                        var type = Str(d, "type");
                        // The socket's sessionKey is sent to the server to subscribe; a numeric ok
                        // above zero marks the session live, and anything else ends it so Loop
                        // retries.
                        if (type == "connected")
                        {
                            var sess = Str(d != null && d.ContainsKey("data") ? d["data"] as Dictionary<string, object> : null, "sessionKey");
                            var rr = await Api("/api/subscribe", new { sessionKey = sess }, ct);
                            var b = Obj(await rr.Content.ReadAsStringAsync());
                            int ok = 0; try { ok = Convert.ToInt32(b.ContainsKey("ok") ? b["ok"] : 0); } catch { }
                            Log("구독 " + ((int)rr.StatusCode) + " ok=" + ok);
                            if (ok > 0) { live = true; Set("live", ""); }
                            else { Set("retry", "채팅 구독에 실패했어요 — 다시 붙는 중"); break; }
                        }
                        if (type == "revoked")                              // 채팅 권한 회수
                        {
                            // Unlink clears the key and restarts the loop, which also cancels this
                            // session; the status then shows the revoked reason.
                            await Unlink();
                            Set("none", "치지직에서 연결 허락을 거두었어요 — 다시 연결해 주세요");
                            break;
                        }
                    }
                    if (ev == "CHAT")
                    {
                        object profile;
                        var pf = (d != null && d.TryGetValue("profile", out profile)) ? profile as Dictionary<string, object> : null;
                        // Nicknames are cut to 20 characters and text to 300, so a 350-character
                        // message keeps its first 300; an empty nickname becomes "?".
                        if (OnMsg != null) OnMsg(new ChatMsg
                        {
                            Nick = Clip(Str(pf, "nickname"), 20, "?"),
                            Text = Clip(Str(d, "content"), 300, ""),
                            Emo = Emos(d)
                        });
                    }
                    if (ev == "DONATION")
                    {
                        long amt = 0;
                        // A missing or non-numeric amount parses as 0, and Max turns a negative
                        // amount into 0.
                        long.TryParse(Str(d, "payAmount"), out amt);
                        if (OnMsg != null) OnMsg(new ChatMsg
                        {
                            Kind = "d",
                            Nick = Clip(Str(d, "donatorNickname"), 20, "익명"),
                            Amount = Math.Max(0, amt),
                            Text = Clip(Str(d, "donationText"), 300, ""),
                            Emo = Emos(d)
                        });
                    }
                }
                // Uses an uncancellable token so a stopping loop still tries a normal close;
                // errors are ignored because the socket may already be aborted.
                try { if (ws.State == WebSocketState.Open) await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None); } catch { }
                // Cleared so Stop does not abort a disposed socket.
                sock = null;
            }
            // True only if a subscription succeeded during this session.
            return live;
        }

        /// <summary>
        /// Sends one complete text frame; "2" is the Engine.IO ping.
        /// </summary>
        private static Task Send(ClientWebSocket ws, string s, CancellationToken ct)
        {
            return ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(s)), WebSocketMessageType.Text, true, ct);
        }


        /// <summary>
        /// Returns the fallback for null or empty text; otherwise returns at most the first n
        /// characters.
        /// </summary>
        private static string Clip(string s, int n, string empty)
        {
            s = s ?? "";
            if (s.Length == 0) return empty;
            return s.Length <= n ? s : s.Substring(0, n);
        }

        private static Dictionary<string, string> Emos(Dictionary<string, object> d)
        {
            var m = new Dictionary<string, string>();
            object e;
            if (d == null || !d.TryGetValue("emojis", out e)) return m;
            var em = e as Dictionary<string, object>;
            if (em == null) return m;
            foreach (var kv in em.Take(20))
            {
                var url = Convert.ToString(kv.Value);
                // 키는 token, 값은 스티커 주소(URL)
                if (Regex.IsMatch(kv.Key, @"^[\w-]{1,40}$") && url.StartsWith("https://")) m[kv.Key] = url;
            }
            return m;
        }


        /* 전 구간을 실제로 돌려 보는 스모크. */
        public static async Task SelfTest(string outFile)
        {
            // Runs the real flow against the server: turns logging on, pairs with fresh Settings,
            // lets the loop run seven seconds, records the channel, unlinks and writes every
            // status and message line to outFile.
            Settings.Test = true;
            var cfg = new Settings();
            var net = new Net(cfg);
            var log = new List<string>();

            net.OpenUrl = u =>                                          // 진짜 브라우저 없이 서버를 그대로 치기만 해요
            {
                Task.Run(async () =>
                {
                    try
                    {
                        await Net.Http.GetAsync(u);
                    }
                    catch { }
                });
                return true;
            };
            net.OnStatus += () => log.Add("상태: " + net.State + (net.Why != "" ? " · " + net.Why : ""));
            net.OnMsg += m => { log.Add("줄: " + m.Kind + " " + m.Nick + " " + (m.Amount > 0 ? m.Amount + "원 " : "") + m.Text); };

            net.Start();
            // Returns once pairing ends; until then the loop started above idles, and a successful
            // Link restarts it with the new key.
            await net.Link();
            await Task.Delay(7000);
            log.Add("채널: " + cfg.Channel);
            await net.Unlink();
            await Task.Delay(500);
            net.Stop();
            File.WriteAllLines(outFile, log, Encoding.UTF8);
        }


        /* ─── 새 버전이 나왔나 ─── */
        public class UpdateInfo
        {
            public string Ver = "";
            public List<string> Notes = new List<string>();
            public string Url = "";   // 상대 주소면 서버 기준
        }

        public static async Task<UpdateInfo> CheckUpdate()
        {
            try
            {
                // The current ticks go in as a query value so caches return a fresh copy of the
                // manifest.
                var a = Obj(await Net.Http.GetStringAsync(Base + "/app/vc-chat-overlay.json?t=" + DateTime.Now.Ticks));
                var u = new UpdateInfo
                {
                    Ver = Str(a, "ver"),
                    Url = Str(a, "url"),
                };
                object n;
                if (a.TryGetValue("notes", out n))
                {
                    // Notes may be any JSON array, and each item becomes text; a plain string is
                    // left out because it is also enumerable.
                    var seq = n as System.Collections.IEnumerable;
                    if (seq != null && !(n is string)) u.Notes = seq.OfType<object>().Select(Convert.ToString).ToList();
                }
                // Returns the info only when its version is newer; any failure returns null, the
                // same as no update.
                return Newer(u.Ver, Program.Version) ? u : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Compares dotted versions numerically, so 1.10 is newer than 1.9; an unparsable version
        /// on either side counts as not newer.
        /// </summary>
        private static bool Newer(string a, string b)
        {
            try { return new Version(a) > new Version(b); } catch { return false; }
        }

        public static async Task<string> Download(string url)
        {
            // 서버에서 새 설치 파일을 받아 임시 폴더에 둬요
            var dest = Path.Combine(Path.GetTempPath(), "BRAVATIA-Chat-Overlay-Setup.exe");
            // URLs not starting with http are taken as relative to Base; only https targets are
            // fetched, and each download overwrites the same temp file.
            var target = new Uri(url.StartsWith("http") ? url : Base + url);
            if (target.Scheme != Uri.UriSchemeHttps) throw new InvalidOperationException("download " + target.Scheme);
            using (var r = await Http.GetAsync(target, HttpCompletionOption.ResponseHeadersRead))   // 20초 제한은 응답 머리까지만
                File.WriteAllBytes(dest, await r.EnsureSuccessStatusCode().Content.ReadAsByteArrayAsync());
            return dest;
        }
    }
}
