// 대역(stand-in): Edge WebView2 런타임은 Windows에만 있다. Windows 밖의 빌드는 이 파일을 패키지 대신 넣는다.
// 브라우저 대신 — Navigate는 주소를 매핑된 파일로 풀어 표준 오류에 알리고, PostWebMessageAsJson은 표준 출력에 한 줄씩 쓰고,
// 표준 입력의 한 줄 한 줄을 페이지가 보낸 메시지(WebMessageReceived)로 UI 스레드에서 올린다. 입력이 끝나면 조용히 멈춘다.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Allow = 1 }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// Both folder arguments are ignored and the task is already complete, unlike WebView2,
        /// which uses them to locate the runtime and the user data folder.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserFolder, string userDataFolder) => Task.FromResult(new CoreWebView2Environment());
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs { public string WebMessageAsJson { get; internal set; } }
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public string Uri { get; internal set; } public bool Handled { get; set; } }

    public class CoreWebView2
    {
        static readonly TextWriter Out = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
        static CoreWebView2 current;     // 표준 입력은 하나 — 가장 최근 창이 받는다
        static Thread reader;
        readonly Control owner;
        readonly Dictionary<string, string> hosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

        internal CoreWebView2(Control c)
        {
            owner = c; current = this;
            if (reader != null) return;
            reader = new Thread(() =>
            {
                var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
                string line;
                while ((line = input.ReadLine()) != null)
                {
                    var wv = current; var msg = line.Trim();
                    if (msg == "") continue;
                    try { wv.owner.BeginInvoke((Action)(() => wv.WebMessageReceived?.Invoke(wv, new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = msg }))); } catch { }
                }
            }) { IsBackground = true };
            reader.Start();
        }

        public void SetVirtualHostNameToFolderMapping(string host, string folder, CoreWebView2HostResourceAccessKind kind) => hosts[host] = folder;

        public void Navigate(string uri)
        {
            var u = new Uri(uri);
            var ok = hosts.TryGetValue(u.Host, out var dir);
            var file = ok ? Path.Combine(dir, u.AbsolutePath.TrimStart('/')) : uri;
            ok = ok && File.Exists(file);
            Console.Error.WriteLine("WebView2 대역: " + uri + " → " + file + (ok ? "" : " (없음)"));
            owner.BeginInvoke((Action)(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs())));
        }

        /// <summary>
        /// Writes the JSON as one line to standard output instead of delivering it to a page's
        /// script as WebView2 does.
        /// </summary>
        public void PostWebMessageAsJson(string json) { lock (Out) Out.WriteLine(json); }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment env)
        {
            // Completes at once without starting any browser, unlike WebView2, whose
            // initialization is asynchronous.
            if (CoreWebView2 == null) { CreateControl(); CoreWebView2 = new CoreWebView2(this); }
            return Task.FromResult(0);
        }
    }
}
