using TalleNo.Platform;
using UnityEngine;

namespace TalleNo.App
{
    // 데스크톱 창 껍데기: 크기 기억·확대·항상 위·끌기·최소화·숨김.
    // 크기는 엔진의 Screen 으로, 설정은 PlayerPrefs 로 다룬다. 운영체제만 할 수 있는 일(창 끌기, 작업 표시줄로
    // 내리기, 앞으로 가져오기, 항상 위)은 운영체제 쪽(Desktop)에 맡긴다.
    public static class WindowShell
    {
        const string PrefW = "talleno.win.w", PrefH = "talleno.win.h", PrefZoom = "talleno.win.zoom", PrefTop = "talleno.win.top";
        const int BaseW = 380, BaseH = 640;
        const int LupinW = 300, LupinH = 200;   // 루팡 모드의 작은 카드

        public static readonly float[] Zooms = { 1f, 1.25f, 1.5f };

        static bool _revealed, _minimized, _lupin, _topLoaded, _topMost;
        static int _lastW, _lastH;

        /// <summary>Set when the player asks, from the small card, to go back to the full window.</summary>
        public static bool LupinExitAsk;

        /// <summary>Minimised to the taskbar: the player cannot see the game.</summary>
        public static bool IsHidden => _minimized;
        /// <summary>Nothing is drawn on screen (minimised, or not yet shown after boot).</summary>
        public static bool IsInvisible => _minimized || !_revealed;

        public static float Zoom
        {
            get
            {
                float z = PlayerPrefs.GetFloat(PrefZoom, 1f);
                foreach (var q in Zooms) if (Mathf.Abs(q - z) < 0.01f) return q;
                return 1f;
            }
        }

        public static void SetZoom(float z)
        {
            PlayerPrefs.SetFloat(PrefZoom, z);
            PlayerPrefs.Save();
        }

        public static bool TopMost
        {
            get { if (!_topLoaded) { _topLoaded = true; _topMost = PlayerPrefs.GetInt(PrefTop, 0) == 1; } return _topMost; }
        }

        /// <summary>Flips always-on-top, keeps it, and returns the new state.</summary>
        public static bool ToggleTopMost()
        {
            bool on = !TopMost;
            _topMost = on;
            PlayerPrefs.SetInt(PrefTop, on ? 1 : 0);
            PlayerPrefs.Save();
            Os(on ? "topmost on" : "topmost off");
            return on;
        }

        /// <summary>Shows the window once the first frame is drawn, at the remembered size.</summary>
        public static void RevealAfterBoot()
        {
            if (_revealed) return;
            _revealed = true;
            float z = Zoom;
            int w = PlayerPrefs.GetInt(PrefW, Mathf.RoundToInt(BaseW * z));
            int h = PlayerPrefs.GetInt(PrefH, Mathf.RoundToInt(BaseH * z));
            Screen.SetResolution(w, h, false);
            _lastW = w; _lastH = h;
            if (TopMost) Os("topmost on");
            Os("show");
        }

        /// <summary>Keeps the current window size when it changed (the small card's size is not kept).</summary>
        public static void RememberSize()
        {
            if (!_revealed || _minimized || _lupin) return;
            int w = Screen.width, h = Screen.height;
            if (w <= 0 || h <= 0 || (w == _lastW && h == _lastH)) return;
            _lastW = w; _lastH = h;
            PlayerPrefs.SetInt(PrefW, w);
            PlayerPrefs.SetInt(PrefH, h);
            PlayerPrefs.Save();
        }

        /// <summary>Puts the window back to 380 × 640 times the zoom; returns what it was and what it is.</summary>
        public static string ResetSize()
        {
            string before = Screen.width + " × " + Screen.height;
            string now = ResetSizeAgain();
            return "창 크기 " + before + " → " + now;
        }

        /// <summary>Applies the base size again and returns the size now shown.</summary>
        public static string ResetSizeAgain()
        {
            float z = Zoom;
            int w = Mathf.RoundToInt(BaseW * z), h = Mathf.RoundToInt(BaseH * z);
            if (!_lupin) Screen.SetResolution(w, h, false);
            RememberSize();
            return Screen.width + " × " + Screen.height;
        }

        /// <summary>Small card mode: the window shrinks to a card and stays on top; off restores it.</summary>
        public static void SetLupin(bool on)
        {
            if (on == _lupin) return;
            if (on)
            {
                RememberSize();
                _lupin = true;
                Screen.SetResolution(LupinW, LupinH, false);
                Os("topmost on");
            }
            else
            {
                _lupin = false;
                float z = Zoom;
                Screen.SetResolution(PlayerPrefs.GetInt(PrefW, Mathf.RoundToInt(BaseW * z)), PlayerPrefs.GetInt(PrefH, Mathf.RoundToInt(BaseH * z)), false);
                Os(TopMost ? "topmost on" : "topmost off");
            }
        }

        /// <summary>The player pressed on the drag zone: the OS moves the window with the pointer.</summary>
        public static void BeginDrag() => Os("drag");

        public static void Minimize()
        {
            if (_minimized) return;
            RememberSize();
            _minimized = true;
            Os("minimize");
        }

        /// <summary>Restores a minimised window and brings it to the front.</summary>
        public static void Show()
        {
            _minimized = false;
            Os("restore");
        }

        static void Os(string call) => Desktop.Call("window " + call);
    }
}
