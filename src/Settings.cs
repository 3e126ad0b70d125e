/*
 * Holds the user's preferences as public fields and stores them as JSON in the application-data
 * folder, with the access key stored only in encrypted form. The settings page reads them through
 * ToUi and writes them back one key at a time through Set. Set forces each value into its allowed
 * choices or range before the caller saves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace VCChatOverlay
{
    // 설정 — 화면에서 오는 값은 정해 둔 선택지와 범위 안으로만 받는다.
    public class Settings
    {
        public string KeyEnc = "";              // 액세스 키 — DPAPI(현재 윈도우 사용자)로 감쌌다

        public static int StyleBg(string st) => st == "box" ? 60 : 0;      // 스타일을 고르는 때마다 알맞은 바탕으로 — 낡은 값이 남지 않게

        public string Channel = "";

        public string Style = "plain", Fade = "none", Dir = "up";
        public int Bg, Font = 3, Lines = 12;
        public int W;
        public bool Dono = true, Emo = true, AutoHide = true;
        public int AutoHideSec = 30;
        public int X = -1, Y = -1;             // 처음 켜질 때는 -1
        public bool Shown = true;
        public string KeyToggle = "Ctrl+Shift+C";   // 켜기/끄기
        public string KeyLock = "Ctrl+Shift+M";     // 창 고정 해제/고정
        public bool CloseToTray = true;
        public bool StartWithWindows = true;
        public string UpdateHiddenDay = "";

        public static readonly string[] Styles = { "plain", "box", "tag" };

        // 잘못된 값은 예외를 내지 않고 기본값으로 돌린다
        static int Clamp(int lo, int hi, int df, object v) { try { return Math.Max(lo, Math.Min(hi, Convert.ToInt32(v))); } catch { return df; } }
        /// <summary>
        /// Only a real boolean true counts. The string "true" or the number 1 reads as false.
        /// </summary>
        static bool IsTrue(object v) => v is bool b && b;
        /// <summary>
        /// The match is exact and case-sensitive: "Box" is not in Styles, so it becomes "plain".
        /// </summary>
        static string Pick(string[] ok, string df, object v) { var s = Convert.ToString(v); return Array.IndexOf(ok, s) >= 0 ? s : df; }
        public static bool Test;

        /// <summary>
        /// Test mode uses its own folder, so test runs never overwrite the real settings.
        /// </summary>
        public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Test ? "VCChatOverlay-test" : "VCChatOverlay");
        static string FilePath => Path.Combine(Folder, "settings.json");
        static readonly JavaScriptSerializer Js = new JavaScriptSerializer();

        public static Settings Load()
        {
            // A missing, unreadable or malformed file yields defaults instead of an error.
            try { if (File.Exists(FilePath)) return Js.Deserialize<Settings>(File.ReadAllText(FilePath, Encoding.UTF8)) ?? new Settings(); } catch { }
            return new Settings();
        }
        public void Save()
        {
            try { Directory.CreateDirectory(Folder); File.WriteAllText(FilePath, Js.Serialize(this), Encoding.UTF8); } catch { }
        }

        /// <summary>
        /// ScriptIgnore keeps the plain-text key out of settings.json. Only KeyEnc, the Base64 of
        /// the DPAPI blob, is written.
        /// </summary>
        [ScriptIgnore]
        public string Key
        {
            // A blob made under another Windows user, or a corrupted one, fails to decrypt, and
            // the getter then returns "" as if no key were set.
            get { try { return string.IsNullOrEmpty(KeyEnc) ? "" : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(KeyEnc), null, DataProtectionScope.CurrentUser)); } catch { return ""; } }
            set { KeyEnc = string.IsNullOrEmpty(value) ? "" : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser)); }
        }

        /// <summary>
        /// Channel, position, width and the key are not sent to the page.
        /// </summary>
        public Dictionary<string, object> ToUi() => new Dictionary<string, object>
        {
            ["style"] = Style, ["bg"] = Bg, ["fade"] = Fade, ["dir"] = Dir, ["font"] = Font,
            ["lines"] = Lines, ["dono"] = Dono, ["emo"] = Emo, ["autoHide"] = AutoHide,
            ["autoHideSec"] = AutoHideSec, ["shown"] = Shown,
            ["keyToggle"] = KeyToggle, ["keyLock"] = KeyLock,
            ["closeToTray"] = CloseToTray, ["startWithWindows"] = StartWithWindows,
        };
        /// <summary>
        /// Unknown keys are ignored, and hotkeys are not set here. Picking a style also resets Bg:
        /// "box" sets 60, and "plain" sets 0.
        /// </summary>
        public void Set(string k, object v)
        {
            switch (k)
            {
                case "style": Style = Pick(Styles, "plain", v); Bg = StyleBg(Style); break;
                case "bg": Bg = Clamp(0, 100, 0, v); break;
                case "fade": Fade = Pick(new[] { "none", "top", "bottom" }, "none", v); break;
                case "dir": Dir = Pick(new[] { "up", "down" }, "up", v); break;
                case "font": Font = Clamp(1, 5, 3, v); break;
                case "lines": Lines = Clamp(3, 60, 12, v); break;
                case "dono": Dono = IsTrue(v); break;
                case "emo": Emo = IsTrue(v); break;
                case "autoHide": AutoHide = IsTrue(v); break;
                case "autoHideSec": AutoHideSec = Clamp(5, 600, 30, v); break;
                case "shown": Shown = IsTrue(v); break;
                case "closeToTray": CloseToTray = IsTrue(v); break;
                case "startWithWindows": StartWithWindows = IsTrue(v); break;
            }
        }
    }
}
