/*
 * Registers system-wide hotkeys against a hidden native window and forwards the id carried by each
 * WM_HOTKEY message to Program.OnHotkey. Add turns a text combo into modifier flags and one key,
 * then registers it under a caller-chosen id. Clear unregisters every id that Add recorded, so
 * callers clear before re-adding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace VCChatOverlay
{
    // 전역 단축키는 창이 있어야만 받을 수 있다 — 보이지 않는 창 하나를 둔다.
    class HotkeyWindow : NativeWindow
    {
        [DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr h, int id, uint mod, uint vk);
        [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr h, int id);
        readonly List<int> ids = new List<int>();

        public HotkeyWindow() { CreateHandle(new CreateParams { Caption = "" }); }

        public void Clear() { foreach (var i in ids) UnregisterHotKey(Handle, i); ids.Clear(); }

        public bool Add(int id, string combo)
        {
            uint mod = 0x4000;   // MOD_NOREPEAT — 누르고 있어도 한 번만 온다
            var key = Keys.None;
            // Example: "Ctrl+Shift+C" gives mod 0x4006 and Keys.C. A lone digit "5" is looked up
            // as "D5", the enum's name for digit keys. Any unknown word fails the whole combo.
            foreach (var p in (combo ?? "").Split('+').Select(x => x.Trim()))
            {
                if (p == "Ctrl") mod |= 0x2;
                else if (p == "Shift") mod |= 0x4;
                else if (p == "Alt") mod |= 0x1;
                else if (p == "Win") mod |= 0x8;
                else if (p.Length > 0) { if (!Enum.TryParse<Keys>(p.Length == 1 && char.IsDigit(p[0]) ? "D" + p : p, true, out key)) return false; }
            }
            if (key == Keys.None) return false;
            if (!RegisterHotKey(Handle, id, mod, (uint)key)) return false;     // 이미 다른 프로그램이 쓰는 키
            ids.Add(id);
            return true;
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == 0x0312) Program.OnHotkey(m.WParam.ToInt32());          // WM_HOTKEY
            base.WndProc(ref m);
        }
    }
}
