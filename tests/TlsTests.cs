/*
 * Runs download and emoticon tests against an https Server started with the repo's test
 * certificate and key. xUnit makes a new instance per test, so each test gets its own server, and
 * Dispose releases it.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace VCChatOverlay.Tests
{
    // https 대역 서버 (.ci/run이 tests/tls의 인증서를 이 컴퓨터에 믿게 해 둔다)
    public class TlsTests : IDisposable
    {
        readonly Server s = new Server("--cert", H.Repo + "tests/tls/cert.pem", "--key", H.Repo + "tests/tls/key.pem");
        public void Dispose() => s.Dispose();

        [Fact]
        public async Task DownloadTakesOnlyHttps()
        {
            File.WriteAllText(Path.Combine(s.Root, "setup.exe"), "설치 파일");
            Assert.Equal("설치 파일", File.ReadAllText(await Net.Download(s.Base + "/setup.exe")));
            // A plain http URL must be refused with InvalidOperationException.
            await Assert.ThrowsAsync<InvalidOperationException>(() => Net.Download("http://127.0.0.1:1/setup.exe"));
        }

        [Fact]
        public void EmoticonIsFetchedAndDrawnOnlyWithEmoOn()
        {
            // Lime is exactly (255, 0, 255, 0), the colour the scan below looks for.
            using (var png = new Bitmap(16, 16)) { using (var g = Graphics.FromImage(png)) g.Clear(Color.Lime); png.Save(Path.Combine(s.Root, "e.png")); }
            var path = Path.Combine(H.Temp(), "o.png");
            Func<bool, bool> green = emo =>
            {
                using (var o = new OverlayForm(new Settings { X = 0, Y = 0, W = 300, Lines = 3, Emo = emo }) { SnapPath = path })
                {
                    // The {:e:} token matches the Emo key "e", which points at the served image.
                    o.Add(new ChatMsg { Nick = "철수", Text = "{:e:}", Emo = { ["e"] = s.Base + "/e.png" } });
                    // Re-renders every 200 ms for up to 10 seconds, since the image may not be
                    // there on the first render.
                    for (var end = DateTime.Now.AddSeconds(10); DateTime.Now < end; System.Threading.Thread.Sleep(200))
                    {
                        o.Render();
                        using (var b = new Bitmap(path))
                            for (int y = 0; y < b.Height; y++) for (int x = 0; x < b.Width; x++) if (b.GetPixel(x, y) == Color.FromArgb(255, 0, 255, 0)) return true;
                        // With Emo off, one render without green is taken as the answer, with no
                        // waiting.
                        if (!emo) return false;
                    }
                    return false;
                }
            };
            Assert.True(green(true));
            Assert.False(green(false));
        }
    }
}
