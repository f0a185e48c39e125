using TalleNo.Platform;
using UnityEngine;

namespace TalleNo.App
{
    // 바탕화면 알림(화면 좌하단의 작은 패널). 띄우고 닫는 일은 운영체제 쪽(Desktop)에 맡긴다.
    // 알림을 누르는 일은 운영체제 쪽에서 Click() 으로 알려 온다.
    public static class Notifier
    {
        public sealed class Note
        {
            public string title, chip, sub;
            public Color32 color;
            public Texture2D icon;
        }

        /// <summary>The one on screen now, or null when the panel is closed.</summary>
        public static Note Current { get; private set; }

        static bool _clicked;

        public static void Show(string title, string chip, string sub, Color32 color, Texture2D icon = null)
        {
            var n = new Note { title = title, chip = chip, sub = sub, color = color, icon = icon };
            Current = n;
            Desktop.Call("notify [" + chip + "] " + title + (string.IsNullOrEmpty(sub) ? "" : " — " + sub));
        }

        /// <summary>Closes the panel, if one is open.</summary>
        public static void Close()
        {
            if (Current == null) return;
            Current = null;
            Desktop.Call("notify closed");
        }

        /// <summary>The operating system reports that the player clicked the panel.</summary>
        public static void Click()
        {
            if (Current == null) return;
            _clicked = true;
            Current = null;
        }

        /// <summary>True once after the panel was clicked.</summary>
        public static bool ConsumeClick()
        {
            if (!_clicked) return false;
            _clicked = false;
            return true;
        }

        /// <summary>The game window is not in front: minimised or without focus.</summary>
        public static bool MainInBackground() => WindowShell.IsHidden || !Application.isFocused;
    }
}
