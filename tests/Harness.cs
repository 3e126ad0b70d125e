/*
 * Starts and drives the processes the tests need. Server runs the node chat server on a free port
 * and reads the addresses it prints. App runs the program under mono with --test, a private config
 * folder and redirected standard streams, and queues every JSON line the program prints for Wait
 * and State to pull in order. H holds shared paths, HTTP helpers, polling and process start.
 * Window and CloseSettings reach the settings window through xdotool and Xlib.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace VCChatOverlay.Tests
{
    // 시험 도우미: 대역 서버, 실행한 프로그램, 잠깐 만드는 폴더
    static class H
    {
        /// <summary>
        /// Four levels above the test output folder; it is the default working directory, so
        /// relative script paths such as the server's resolve from there.
        /// </summary>
        public static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../"));
        public static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app", "VCChatOverlay.exe");
        public static readonly JavaScriptSerializer Js = new JavaScriptSerializer();
        static readonly HttpClient Http = new HttpClient();

        /// <summary>
        /// Each call makes a new GUID-named folder; nothing here deletes it.
        /// </summary>
        public static string Temp() { var d = Path.Combine(Path.GetTempPath(), "vcco-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }
        public static string Get(string url) => Http.GetStringAsync(url).Result;
        public static Dictionary<string, object> Post(string url, object body) =>
            Js.Deserialize<Dictionary<string, object>>(Http.PostAsync(url, new StringContent(Js.Serialize(body), Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result);

        public static void Until(Func<bool> ok, int sec = 20, string what = "")
        {
            // ok is checked before the deadline, so it runs at least once. After that it is polled
            // every 100 ms, and once the time is past a TimeoutException carrying the label is
            // thrown.
            for (var end = DateTime.Now.AddSeconds(sec); !ok(); Thread.Sleep(100))
                if (DateTime.Now > end) throw new TimeoutException(what);
        }

        public static Process Run(string file, string args, string dir = null, Dictionary<string, string> env = null)
        {
            // All three streams are redirected so callers can read and write them; env entries
            // override the inherited environment.
            var si = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = dir ?? Repo };
            if (env != null) foreach (var kv in env) si.EnvironmentVariables[kv.Key] = kv.Value;
            return Process.Start(si);
        }
    }

    // 대역 서버 하나 — 끝나면 끈다
    sealed class Server : IDisposable
    {
        readonly Process p;
        public readonly string Root = H.Temp();
        public string Base;
        public readonly BlockingCollection<string> Out = new BlockingCollection<string>();
        public Server(params string[] args)
        {
            // Port 0 lets the server pick a free port; extra args such as --ping are passed
            // through.
            p = H.Run("node", "stubs/server/server.js --port 0 --root \"" + Root + "\" " + string.Join(" ", args));
            p.OutputDataReceived += (_, e) => { if (e.Data != null) Out.Add(e.Data); };
            p.BeginOutputReadLine();
            // The first output line becomes the base URL; if none comes within 15 seconds, Base
            // stays null.
            Out.TryTake(out Base, 15000);
        }
        // 서버가 알려 준 승인 화면 주소
        public string Consent() { Assert.True(Out.TryTake(out var l, 15000), "승인 화면"); return l.Substring(l.IndexOf("http")); }
        public Dictionary<string, object> Post(string path, object body) => H.Post(Base + path, body);
        /// <summary>
        /// Kills node and ignores any error, such as the process having already exited.
        /// </summary>
        public void Dispose() { try { p.Kill(); } catch { } }
    }

    // 프로그램을 --test로 띄우고, WebView2 대역의 표준 입출력으로 설정 페이지 노릇을 한다
    sealed class App : IDisposable
    {
        public readonly Process P;
        public readonly string Dir = H.Temp();
        readonly BlockingCollection<Dictionary<string, object>> got = new BlockingCollection<Dictionary<string, object>>();
        readonly StringBuilder err = new StringBuilder();

        public App(string server, string args = "")
        {
            // XDG_CONFIG_HOME points at Dir, so the program's files land under
            // Dir/VCChatOverlay-test, where Saved and the log check look.
            P = H.Run("mono", "\"" + H.Exe + "\" --test --server " + server + " " + args, null, new Dictionary<string, string> { ["XDG_CONFIG_HOME"] = Dir });
            // Lines that are not JSON are ignored instead of failing the test.
            P.OutputDataReceived += (_, e) => { try { if (e.Data != null) got.Add(H.Js.Deserialize<Dictionary<string, object>>(e.Data)); } catch { } };
            P.ErrorDataReceived += (_, e) => { lock (err) err.AppendLine(e.Data); };
            P.BeginOutputReadLine(); P.BeginErrorReadLine();
        }

        /// <summary>
        /// Flushing hands the line to the program at once rather than leaving it buffered.
        /// </summary>
        public void Send(object m) { P.StandardInput.WriteLine(H.Js.Serialize(m)); P.StandardInput.Flush(); }

        public Dictionary<string, object> Wait(string t, Func<Dictionary<string, object>, bool> ok = null, int sec = 20)
        {
            // The remaining time is recomputed on each turn and clamped at zero, because TryTake
            // throws on a negative timeout other than -1. Messages that do not match are dropped
            // for good.
            for (var end = DateTime.Now.AddSeconds(sec); got.TryTake(out var m, Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds));)
                if ((string)m["t"] == t && (ok == null || ok(m))) return m;
            // The timeout message includes everything written to standard error so far.
            lock (err) throw new TimeoutException(t + " 안 옴\n" + err);
        }
        public Dictionary<string, object> State(Func<Dictionary<string, object>, bool> ok = null, int sec = 20) => Wait("state", ok, sec);
        public static Dictionary<string, object> S(Dictionary<string, object> st) => (Dictionary<string, object>)st["s"];

        public string Saved => File.ReadAllText(Path.Combine(Dir, "VCChatOverlay-test", "settings.json"));
        public string Errors { get { lock (err) return err.ToString(); } }

        // 설정 창이 X 서버에 있으면 그 번호 (onlyVisible: 보이는 것만)
        public static string Window(bool onlyVisible = false)
        {
            // Searches by the first word of Program.Name and returns the first window id printed,
            // or null when nothing matched.
            var q = H.Run("xdotool", "search " + (onlyVisible ? "--onlyvisible " : "") + "--name " + Program.Name.Split(' ')[0]);
            var id = q.StandardOutput.ReadLine(); q.WaitForExit();
            return id;
        }

        // 창의 닫기 단추를 누른 것과 같다: 창 관리자처럼 WM_DELETE_WINDOW를 보낸다
        public void CloseSettings()
        {
            string id = null;
            H.Until(() => (id = Window()) != null, 15, "설정 창");
            IntPtr d = XOpenDisplay(null);
            // Format 32 makes the data read as longs; the first one carries the WM_DELETE_WINDOW
            // atom.
            var ev = new XClientMessageEvent { type = 33, window = (IntPtr)long.Parse(id), message_type = XInternAtom(d, "WM_PROTOCOLS", false), format = 32, data = new long[5] };
            ev.data[0] = (long)XInternAtom(d, "WM_DELETE_WINDOW", false);
            // An event mask of 0 delivers the event to the window's creating client; XFlush sends
            // it before the display is closed.
            XSendEvent(d, ev.window, false, 0, ref ev); XFlush(d); XCloseDisplay(d);
        }
        [StructLayout(LayoutKind.Sequential)]
        struct XClientMessageEvent { public int type; public IntPtr serial; public int send_event; public IntPtr display, window, message_type; public int format; [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)] public long[] data; }
        [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(string name);
        [DllImport("libX11.so.6")] static extern IntPtr XInternAtom(IntPtr d, string name, bool onlyIfExists);
        [DllImport("libX11.so.6")] static extern int XSendEvent(IntPtr d, IntPtr w, bool propagate, long mask, ref XClientMessageEvent e);
        [DllImport("libX11.so.6")] static extern int XFlush(IntPtr d);
        [DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr d);

        public void Dispose() { try { if (!P.HasExited) P.Kill(); } catch { } }
    }
}
