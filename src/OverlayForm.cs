/*
 * Shows recent chat and donation messages in a borderless, topmost window that never takes focus.
 * Each frame is drawn into a 32-bit ARGB bitmap and pushed with UpdateLayeredWindow, so every
 * pixel keeps its own alpha. Add and SetSample feed the message list and call Render, which runs
 * Draw, then Fade, an optional PNG snapshot and Blit. Inside Draw, Wrap splits each message into
 * rows of pieces and DrawRow and Letters paint them. While unlocked the window takes the mouse for
 * moving and resizing and shows a hint row; locking writes its bounds into the settings and saves
 * them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace VCChatOverlay
{
    // 채팅 오버레이 — 테두리 없이 늘 위에 뜨고, 작업 표시줄·Alt+Tab에 안 나오고, 잠겨 있으면 클릭이 아래 게임으로 지나간다.
    public class OverlayForm : Form
    {
        readonly Settings cfg;
        readonly List<ChatMsg> msgs = new List<ChatMsg>();
        readonly Timer tick = new Timer { Interval = 1000 };
        /// <summary>
        /// Shared by every overlay and guarded by lock. A null value means the download is still
        /// running or failed, and either way that URL is not requested again.
        /// </summary>
        static readonly Dictionary<string, Image> Pics = new Dictionary<string, Image>();   // 이모티콘 — 주소마다 한 번만 받는다
        /// <summary>
        /// Indexed by cfg.Font - 1, so a font setting outside 1 to 5 throws in LineH and Render.
        /// </summary>
        static readonly int[] Px = { 13, 15, 18, 22, 27 };                                   // 글자 크기 1-5
        static readonly Color[] Nicks = { Color.FromArgb(255, 128, 128), Color.FromArgb(255, 190, 90), Color.FromArgb(240, 230, 110), Color.FromArgb(130, 230, 130), Color.FromArgb(110, 220, 230), Color.FromArgb(130, 170, 255), Color.FromArgb(200, 150, 255), Color.FromArgb(255, 150, 210) };
        static readonly Color Gold = Color.FromArgb(255, 205, 60);
        const int Pad = 6;
        bool gone;

        public bool Unlocked { get; private set; }
        public string SnapPath;                 // 정해 두면 그릴 때마다 PNG로도 남긴다 (--snapshot)

        public OverlayForm(Settings c)
        {
            cfg = c;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.Black;
            // Checked once a second, so hiding lags the AutoHideSec threshold by up to a second;
            // between messages nothing else redraws.
            tick.Tick += (_, __) => { if (Faded() != gone) Render(); };   // 자동 숨김 — 마지막 채팅 뒤 정한 초가 지나면 사라진다
            tick.Start();
            Relayout();
        }

        protected override bool ShowWithoutActivation => true;
        protected override CreateParams CreateParams
        {   // LAYERED · TOOLWINDOW · TOPMOST · NOACTIVATE, 잠겨 있으면 TRANSPARENT(클릭 통과)
            // UpdateStyles in SetUnlocked reads this getter again, which is how toggling Unlocked
            // adds or drops the click-through bit on a live window.
            get { var p = base.CreateParams; p.ExStyle |= 0x80000 | 0x80 | 0x8 | 0x08000000 | (Unlocked ? 0 : 0x20); return p; }
        }

        /// <summary>
        /// Line height is 1.5 times the pixel font size, with integer division: font 3 gives 18 px
        /// text and a 27 px line.
        /// </summary>
        int LineH => Px[cfg.Font - 1] * 3 / 2;

        /// <summary>
        /// Whole lines that fit the primary working area, clamped to 3..60. A 1040 px working area
        /// with 27 px lines gives (1040 - 12) / 27 = 38.
        /// </summary>
        public (int min, int max) LineRange() => (3, Math.Max(3, Math.Min(60, (Screen.PrimaryScreen.WorkingArea.Height - Pad * 2) / LineH)));

        public void Relayout()
        {
            var wa = Screen.PrimaryScreen.WorkingArea;
            int w = Math.Min(cfg.W > 0 ? cfg.W : 380, wa.Width), h = Math.Min(cfg.Lines, LineRange().max) * LineH + Pad * 2;
            // A negative X or Y means no saved place: the window goes 24 px in from the left and
            // 120 px above the bottom of the primary working area.
            var r = new Rectangle(cfg.X < 0 ? wa.Left + 24 : cfg.X, cfg.Y < 0 ? wa.Bottom - h - 120 : cfg.Y, w, h);
            wa = Screen.FromRectangle(r).WorkingArea;      // 화면 밖으로 나가지 않게
            // Clamps against the working area of the screen the rectangle actually lands on, so a
            // place saved on a monitor that is now gone is pulled back into view.
            r.X = Math.Max(wa.Left, Math.Min(r.X, wa.Right - w)); r.Y = Math.Max(wa.Top, Math.Min(r.Y, wa.Bottom - h));
            Bounds = r;
            Render();
        }

        public void Add(ChatMsg m)
        {
            msgs.Add(m);
            // Drops the oldest once the list passes 200, so Recent and Draw never see more than
            // that.
            if (msgs.Count > 200) msgs.RemoveAt(0);
            Render();
        }

        public List<ChatMsg> Recent(int n) => msgs.Skip(Math.Max(0, msgs.Count - n)).ToList();

        public void SetSample()
        {
            msgs.Clear();
            Add(new ChatMsg { Nick = "시청자", Text = "안녕하세요! 오늘 방송도 재밌어요" });
            Add(new ChatMsg { Kind = "d", Nick = "후원자", Amount = 5000, Text = "맛있는 거 사 드세요" });
            Add(new ChatMsg { Nick = "긴글러", Text = "긴 글은 창 너비 안에서 줄을 바꿔 이어 보여 줘요 — 이렇게 한 줄을 넘기면 다음 줄로 넘어가요" });
            Add(new ChatMsg { Nick = "구경꾼", Text = "ㅋㅋㅋㅋ 좋아요" });
        }

        public void SetUnlocked(bool on)
        {
            Unlocked = on;
            if (IsHandleCreated) UpdateStyles();
            // Only locking stores and saves the bounds, so moves made while unlocked persist once
            // the user locks again.
            if (!on) { Take(); cfg.Save(); }
            Render();
        }

        void Take()
        {
            var (lo, hi) = LineRange();
            // Height is rounded to the nearest whole line. 250 px with 27 px lines gives (238 +
            // 13) / 27 = 9 lines, which is then clamped to LineRange.
            cfg.X = Left; cfg.Y = Top; cfg.W = Width; cfg.Lines = Math.Max(lo, Math.Min(hi, (Height - Pad * 2 + LineH / 2) / LineH));
        }

        protected override void OnResizeEnd(EventArgs e)
        {   // 높이는 줄 단위로 맞춘다
            base.OnResizeEnd(e);
            Take();
            Height = cfg.Lines * LineH + Pad * 2;
            Render();
        }

        protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); if (Unlocked) Render(); }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (m.Msg == 0x84 && Unlocked)     // WM_NCHITTEST — 안쪽은 끌어 옮기고, 오른쪽·아래 가장자리는 크기
            {
                // For this message LParam packs screen coordinates as signed 16-bit halves. The
                // short casts keep negative positions on monitors left of or above the primary
                // one.
                var p = PointToClient(new Point((short)(long)m.LParam, (short)((long)m.LParam >> 16)));
                bool r = p.X >= Width - 8, b = p.Y >= Height - 8;
                // Within 8 px of both the right and bottom edges it reports the corner, else the
                // right or the bottom edge. Anywhere else it reports a drag area, so grabbing the
                // interior moves the whole window.
                m.Result = (IntPtr)(r && b ? 17 : r ? 11 : b ? 15 : 2);
            }
        }

        /// <summary>
        /// Never true while unlocked or with no messages, so the timer blanks neither the editing
        /// view nor an empty overlay.
        /// </summary>
        bool Faded() => cfg.AutoHide && !Unlocked && msgs.Count > 0 && (DateTime.Now - msgs[msgs.Count - 1].At).TotalSeconds >= cfg.AutoHideSec;

        /* ─── 그리기 ─── */

        class Piece { public float X, W; public string S; public Image Img; public Color C; public bool Tag; }

        public void Render()
        {
            // A Bitmap cannot have a zero dimension, so nothing is drawn before the window has a
            // size.
            if (Width <= 0 || Height <= 0) return;
            gone = Faded();
            var bmp = new Bitmap(Width, Height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp)) using (var f = new Font("Malgun Gothic", Px[cfg.Font - 1], GraphicsUnit.Pixel)) Draw(g, f);
            if (!Unlocked && cfg.Fade != "none") Fade(bmp);
            if (SnapPath != null) bmp.Save(SnapPath, ImageFormat.Png);
            if (IsHandleCreated) { Blit(bmp); Invalidate(); }
            // The previous frame is disposed only after the new one replaces it, so OnPaint always
            // has a live bitmap.
            last?.Dispose(); last = bmp;
        }

        // layered window를 못 쓰는 곳(Mono)에서는 마지막 그림을 보통 창에 그린다 — Windows에서는 불리지 않는다
        Bitmap last;
        protected override void OnPaint(PaintEventArgs e) { if (last != null) e.Graphics.DrawImage(last, 0, 0); }

        void Draw(Graphics g, Font f)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            // cap is how many whole lines fit: 228 px with 12 px padding and 27 px lines gives 8.
            int lh = LineH, cap = (Height - Pad * 2) / lh;
            if (Unlocked)
            {
                using (var b = new SolidBrush(Color.FromArgb(110, 0, 0, 0))) g.FillRectangle(b, 0, 0, Width, Height);
                using (var p = new Pen(Color.FromArgb(230, 255, 255, 255), 2) { DashStyle = DashStyle.Dash }) g.DrawRectangle(p, 1, 1, Width - 2, Height - 2);
            }
            else if (cfg.Style != "box" && cfg.Bg > 0)
                using (var b = new SolidBrush(Color.FromArgb(cfg.Bg * 255 / 100, 0, 0, 0))) g.FillRectangle(b, 0, 0, Width, Height);

            var rows = new List<List<Piece>>();
            if (!gone)
                foreach (var m in Enumerable.Reverse(msgs).Where(x => cfg.Dono || x.Kind != "d"))
                {
                    var r = Wrap(g, f, m, Width - Pad * 4);
                    // For "up", each older message's rows go in front, so the newest sits at the
                    // bottom. Otherwise older rows follow, so the newest sits at the top.
                    if (cfg.Dir == "up") rows.InsertRange(0, r); else rows.AddRange(r);
                    if (rows.Count >= cap) break;
                }
            if (Unlocked) cap--;                   // 맨 윗줄은 안내가 차지한다
            // Cuts the overflow from the oldest end: the leading rows for "up", otherwise the
            // trailing ones. An old message may therefore show only part of its lines.
            if (rows.Count > cap) { if (cfg.Dir == "up") rows.RemoveRange(0, rows.Count - cap); else rows.RemoveRange(cap, rows.Count - cap); }

            // For "up", rows are stacked upward from the bottom padding. Otherwise they start
            // below the top padding and, when unlocked, below the hint row.
            int top = cfg.Dir == "up" ? Height - Pad - rows.Count * lh : Pad + (Unlocked ? lh : 0);
            for (int i = 0; i < rows.Count; i++) DrawRow(g, f, rows[i], Pad * 2, top + i * lh, lh);
            if (Unlocked) DrawRow(g, f, new List<Piece> { new Piece { S = "끌어서 옮기고 모서리로 크기를 바꿔요 · 고정: " + cfg.KeyLock, C = Color.White, W = Width } }, Pad * 2, Pad, lh);
        }

        List<List<Piece>> Wrap(Graphics g, Font f, ChatMsg m, float width)
        {
            var items = new List<Piece>();
            // Starts at 7, multiplies by 31 and adds each char, letting int overflow wrap. The
            // sign bit is masked off before the remainder by 8, so the index is always 0..7 and a
            // nick always gets the same color.
            var nc = m.Kind == "d" ? Gold : Nicks[(m.Nick.Aggregate(7, (a, ch) => a * 31 + ch) & 0x7fffffff) % Nicks.Length];
            items.Add(new Piece { S = m.Nick + (cfg.Style == "tag" ? "" : " "), C = nc, Tag = cfg.Style == "tag" });
            if (cfg.Style == "tag") items.Add(new Piece { S = " ", C = Color.White });
            if (m.Kind == "d") items.Add(new Piece { S = m.Amount.ToString("N0") + "원 ", C = Gold });
            // The alternatives are an emoji code with its name in group 1, a whitespace run, a run
            // with neither whitespace nor '{', or a lone '{'. Together they put every character of
            // Text in exactly one token.
            foreach (Match t in Regex.Matches(m.Text, @"\{:([\w-]+):\}|\s+|[^\s{]+|\{"))
            {
                if (!t.Groups[1].Success) { items.Add(new Piece { S = t.Value, C = Color.White }); continue; }
                // An emoji code adds an image only when emojis are on, the message maps the name
                // and the picture is already cached. Otherwise the code is dropped from this
                // frame; a download that succeeds later triggers another Render that includes it.
                if (cfg.Emo && m.Emo.TryGetValue(t.Groups[1].Value, out var url) && Pic(url) is Image img)
                    items.Add(new Piece { Img = img, W = (float)(LineH - 4) * img.Width / Math.Max(1, img.Height) });
            }

            var rows = new List<List<Piece>> { new List<Piece>() };
            float x = 0;
            foreach (var p in items)
            {
                if (p.Img == null) p.W = Measure(g, f, p.S) + (p.Tag ? 10 : 0);
                // Greedy wrapping: a piece that would cross the width starts a new row, unless it
                // is the first piece on its row.
                if (x + p.W > width && x > 0)
                {
                    if (p.S != null && p.S.Trim() == "") continue;     // 줄 끝의 빈칸은 버린다
                    rows.Add(new List<Piece>()); x = 0;
                }
                if (p.W > width && p.S != null)                     // 한 줄보다 긴 낱말은 글자 단위로 자른다
                {
                    foreach (var ch in p.S)
                    {
                        // Each character is measured and placed as its own piece that carries only
                        // the color, so it wraps independently.
                        var w = Measure(g, f, ch.ToString());
                        if (x + w > width && x > 0) { rows.Add(new List<Piece>()); x = 0; }
                        rows[rows.Count - 1].Add(new Piece { X = x, W = w, S = ch.ToString(), C = p.C }); x += w;
                    }
                    continue;
                }
                p.X = x; x += p.W;
                rows[rows.Count - 1].Add(p);
            }
            return rows;
        }

        /// <summary>
        /// Typographic format without GDI+'s default padding, and with trailing spaces measured, so
        /// whitespace pieces get their real width.
        /// </summary>
        static readonly StringFormat Typo = new StringFormat(StringFormat.GenericTypographic) { FormatFlags = StringFormatFlags.MeasureTrailingSpaces };
        static float Measure(Graphics g, Font f, string s) => g.MeasureString(s, f, PointF.Empty, Typo).Width;

        void DrawRow(Graphics g, Font f, List<Piece> row, float x0, float y, int lh)
        {
            if (row.Count == 0) return;
            // Box style gives each row its own rounded backdrop, from Pad left of the text to Pad
            // past the widest piece's right edge. The empty-row return above matters here because
            // row.Max throws on an empty list.
            if (cfg.Style == "box" && !Unlocked)
                using (var b = new SolidBrush(Color.FromArgb(cfg.Bg * 255 / 100, 0, 0, 0))) using (var r = Round(x0 - Pad, y + 1, row.Max(p => p.X + p.W) + Pad * 2, lh - 2, 6)) g.FillPath(b, r);
            foreach (var p in row)
            {
                float x = x0 + p.X;
                if (p.Img != null) { g.DrawImage(p.Img, x, y + 2, p.W, lh - 4); continue; }
                if (p.Tag)
                {
                    using (var b = new SolidBrush(p.C)) using (var r = Round(x, y + 2, p.W, lh - 4, 5)) g.FillPath(b, r);
                    Letters(g, f, p.S, x + 5, y, lh, Color.FromArgb(20, 20, 20), false);
                }
                else Letters(g, f, p.S, x, y, lh, p.C, cfg.Style != "box");
            }
        }

        // 글자를 윤곽선으로 감싸 어떤 화면 위에서도 읽히게 한다
        static void Letters(Graphics g, Font f, string s, float x, float y, int lh, Color c, bool outline)
        {
            using (var path = new GraphicsPath())
            {
                path.AddString(s, f.FontFamily, (int)f.Style, f.Size, new PointF(x, y + (lh - f.Size * 1.25f) / 2), Typo);
                // The outline is drawn before the fill, so the fill covers its inner half and only
                // about 1.5 px of dark edge shows around the letters.
                if (outline) using (var p = new Pen(Color.FromArgb(220, 0, 0, 0), 3) { LineJoin = LineJoin.Round }) g.DrawPath(p, path);
                using (var b = new SolidBrush(c)) g.FillPath(b, path);
            }
        }

        static GraphicsPath Round(float x, float y, float w, float h, float r)
        {
            var p = new GraphicsPath();
            p.AddArc(x, y, r * 2, r * 2, 180, 90); p.AddArc(x + w - r * 2, y, r * 2, r * 2, 270, 90);
            p.AddArc(x + w - r * 2, y + h - r * 2, r * 2, r * 2, 0, 90); p.AddArc(x, y + h - r * 2, r * 2, r * 2, 90, 90);
            p.CloseFigure();
            return p;
        }

        // 옛 줄일수록 정한 가장자리 쪽으로 흐려진다 — 창 높이의 절반에 걸쳐
        void Fade(Bitmap bmp)
        {
            var d = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            var px = new int[d.Stride / 4 * bmp.Height];
            Marshal.Copy(d.Scan0, px, 0, px.Length);
            for (int y = 0; y < bmp.Height; y++)
            {
                // k rises from 0 at the chosen edge to 1 at half height; only the alpha byte is
                // scaled. In a 228 px window, the row 57 px from that edge keeps half its alpha.
                // Any value other than "top" fades from the bottom.
                float k = Math.Min(1f, (cfg.Fade == "top" ? y : bmp.Height - 1 - y) / (bmp.Height / 2f));
                for (int i = y * d.Stride / 4, e = i + bmp.Width; i < e; i++)
                    px[i] = (int)((uint)px[i] & 0xffffff | (uint)((px[i] >> 24 & 0xff) * k) << 24);
            }
            Marshal.Copy(px, 0, d.Scan0, px.Length);
            bmp.UnlockBits(d);
        }

        Image Pic(string url)
        {
            // The null placeholder is stored under the lock before the download starts. Later
            // calls for the same URL therefore return null instead of starting another request.
            lock (Pics) { if (Pics.TryGetValue(url, out var i)) return i; Pics[url] = null; }
            Task.Run(async () =>
            {
                Image img = null;
                try { img = Image.FromStream(new MemoryStream(await Net.Http.GetByteArrayAsync(url))); } catch { }
                lock (Pics) Pics[url] = img;
                if (img != null && IsHandleCreated) BeginInvoke((Action)Render);    // 도착하면 다시 그린다
            });
            return null;
        }

        /* ─── 한 장을 통째로 창에 얹는다 (per-pixel alpha) ─── */
        [StructLayout(LayoutKind.Sequential)] struct Blend { public byte Op, Flags, Alpha, Format; }
        [DllImport("user32.dll")] static extern bool UpdateLayeredWindow(IntPtr h, IntPtr dst, ref Point pos, ref Size size, IntPtr src, ref Point srcPos, int key, ref Blend b, int flags);
        [DllImport("user32.dll")] static extern IntPtr GetDC(IntPtr h);
        [DllImport("user32.dll")] static extern int ReleaseDC(IntPtr h, IntPtr dc);
        [DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleDC(IntPtr dc);
        [DllImport("gdi32.dll")] static extern bool DeleteDC(IntPtr dc);
        [DllImport("gdi32.dll")] static extern IntPtr SelectObject(IntPtr dc, IntPtr o);
        [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr o);

        void Blit(Bitmap bmp)
        {
            IntPtr scr = GetDC(IntPtr.Zero), mem = CreateCompatibleDC(scr), hb = bmp.GetHbitmap(Color.FromArgb(0)), old = SelectObject(mem, hb);
            var pos = Location; var size = bmp.Size; var zero = Point.Empty; var b = new Blend { Alpha = 255, Format = 1 };   // AC_SRC_ALPHA
            UpdateLayeredWindow(Handle, scr, ref pos, ref size, mem, ref zero, 0, ref b, 2);                                // ULW_ALPHA
            // Released in reverse order of acquisition; the GDI bitmap that GetHbitmap makes on
            // every frame is deleted here.
            SelectObject(mem, old); DeleteObject(hb); DeleteDC(mem); ReleaseDC(IntPtr.Zero, scr);
        }
    }
}
