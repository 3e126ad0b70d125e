/*
 * Checks how the chat overlay draws and keeps messages. Each test builds an OverlayForm from
 * Settings, adds ChatMsg items, renders to the PNG at SnapPath, and checks pixel alpha in chosen
 * areas through Ink. Shot wraps the render-and-reload step. The theory instead runs the executable
 * under mono with --snapshot. The last test calls Recent and LineRange directly.
 */
using System;
using System.Drawing;
using System.IO;
using Xunit;

namespace VCChatOverlay.Tests
{
    public class OverlayTests
    {
        // 안 보이는 픽셀이 아닌 것이 영역 안에 있나
        static bool Ink(Bitmap b, Rectangle r)
        {
            // Stops at the first pixel whose alpha is above zero. An empty rectangle gives false,
            // and any part outside the bitmap makes GetPixel throw.
            for (int y = r.Top; y < r.Bottom; y++) for (int x = r.Left; x < r.Right; x++) if (b.GetPixel(x, y).A > 0) return true;
            return false;
        }

        static Bitmap Shot(Settings c, Action<OverlayForm> act)
        {
            var path = Path.Combine(H.Temp(), "o.png");
            // Render runs after act so the added messages or unlocked state show up in the file.
            using (var o = new OverlayForm(c) { SnapPath = path }) { act(o); o.Render(); }
            // A Bitmap loaded from a file keeps that file locked, so a copy is returned and the
            // file is freed for the next Shot to the same path.
            using (var b = new Bitmap(path)) return new Bitmap(b);
        }

        [Theory]
        [InlineData("plain", "", 0)]
        [InlineData("plain", "50", 127)]
        [InlineData("box", "", 0)]
        [InlineData("tag", "", 0)]
        public void SnapshotDrawsSampleLinesInStyle(string style, string bg, int cornerAlpha)
        {
            var path = Path.Combine(H.Temp(), style + ".png");
            // Blank bg adds only a trailing space; for "50" the test expects corner alpha 127,
            // half of 255 rounded down.
            var p = H.Run("mono", "\"" + H.Exe + "\" --snapshot \"" + path + "\" " + style + " " + bg);
            Assert.True(p.WaitForExit(60000));
            // A sibling .err.txt file is treated as a failed snapshot run.
            Assert.False(File.Exists(path + ".err.txt"));
            using (var b = new Bitmap(path))
            {
                Assert.Equal(384, b.Width);
                Assert.Equal(cornerAlpha, b.GetPixel(0, 0).A);
                // Covers x 20 to 80 and the band from 30 to 10 pixels above the bottom edge.
                Assert.True(Ink(b, new Rectangle(20, b.Height - 30, 60, 20)));      // 맨 아래 줄: 가장 새 채팅
            }
        }

        [Fact]
        public void DonoOffLeavesDonationsOutAndAutoHideClearsOldLines()
        {
            var d = new ChatMsg { Kind = "d", Nick = "영희", Amount = 1000, Text = "후원" };
            var all = new Rectangle(0, 0, 300, 100);
            Assert.True(Ink(Shot(new Settings { X = 0, Y = 0, W = 300, Lines = 4 }, o => o.Add(d)), all));
            Assert.False(Ink(Shot(new Settings { X = 0, Y = 0, W = 300, Lines = 4, Dono = false }, o => o.Add(d)), all));
            // At is set 31 seconds back so the default auto-hide drops it, while AutoHide false
            // keeps it drawn.
            var old = new ChatMsg { Nick = "철수", Text = "옛날 채팅", At = DateTime.Now.AddSeconds(-31) };
            Assert.False(Ink(Shot(new Settings { X = 0, Y = 0, W = 300, Lines = 4 }, o => o.Add(old)), all));
            Assert.True(Ink(Shot(new Settings { X = 0, Y = 0, W = 300, Lines = 4, AutoHide = false }, o => o.Add(old)), all));
        }

        [Fact]
        public void DirPutsNewestAtBottomOrTopAndUnlockedShowsFrame()
        {
            var m = new ChatMsg { Nick = "철수", Text = "안녕" };
            var up = Shot(new Settings { X = 0, Y = 0, W = 300, Lines = 6 }, o => o.Add(m));
            var down = Shot(new Settings { X = 0, Y = 0, W = 300, Lines = 6, Dir = "down" }, o => o.Add(m));
            // Splits the image at half height, so each line must land wholly in one half.
            var top = new Rectangle(0, 0, 300, up.Height / 2);
            var bottom = new Rectangle(0, up.Height / 2, 300, up.Height / 2);
            Assert.True(Ink(up, bottom) && !Ink(up, top));
            Assert.True(Ink(down, top) && !Ink(down, bottom));
            // With no messages, ink in the top half comes only from what unlocking draws.
            Assert.True(Ink(Shot(new Settings { X = 0, Y = 0, W = 300, Lines = 6 }, o => o.SetUnlocked(true)), top));
        }

        [Fact]
        public void RecentIsBoundedOldestFirstAndLineRangeFitsScreen()
        {
            using (var o = new OverlayForm(new Settings { X = 0, Y = 0 }))
            {
                // Of 205 messages, m0 to m4 are dropped because at most 200 are kept; Recent(2)
                // returns the newest two, oldest first.
                for (int i = 0; i < 205; i++) o.Add(new ChatMsg { Text = "m" + i });
                Assert.Equal(new[] { "m203", "m204" }, o.Recent(2).ConvertAll(m => m.Text));
                Assert.Equal(200, o.Recent(1000).Count);
                Assert.Equal("m5", o.Recent(1000)[0].Text);
                var (min, max) = o.LineRange();
                Assert.Equal(3, min);
                Assert.InRange(max, 4, 60);
            }
        }
    }
}
