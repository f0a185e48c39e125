using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using TalleNo.App;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.Host
{
    /// <summary>Does Unity's part for ChatWindowUI: the object, its document and view, and the frames.</summary>
    public sealed class ChatHost
    {
        public const float FrameSeconds = 1f / 30f;
        public readonly GameObject Go;
        public readonly ChatWindowUI Ui;
        public readonly VisualElement Root;

        public ChatHost(string uxmlPath = null)
        {
            EngineHost.Reset();
            Go = new GameObject("ChatWindow");
            var doc = Go.AddComponent<UIDocument>();
            doc.visualTreeAsset = VisualTreeAsset.FromFile(uxmlPath ?? FindView());
            Ui = Go.AddComponent<ChatWindowUI>();
            Root = doc.rootVisualElement;
            Step();
        }

        /// <summary>src/UI/ChatWindow.uxml, found by walking up from the program and the current folder.</summary>
        public static string FindView()
        {
            foreach (var start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
                for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
                {
                    var p = Path.Combine(d.FullName, "src", "UI", "ChatWindow.uxml");
                    if (File.Exists(p)) return p;
                }
            throw new FileNotFoundException("src/UI/ChatWindow.uxml");
        }

        public void Step() => EngineHost.Step(FrameSeconds);

        /// <summary>Pumps frames in real time for ms milliseconds.</summary>
        public void Wait(int ms)
        {
            var until = DateTime.UtcNow.AddMilliseconds(ms);
            do { Step(); Thread.Sleep((int)(FrameSeconds * 1000)); } while (DateTime.UtcNow < until);
        }

        /// <summary>Pumps frames until the condition holds or ms run out; true if it held.</summary>
        public bool WaitFor(Func<bool> done, int ms = 5000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(ms);
            while (!done())
            {
                if (DateTime.UtcNow >= until) return false;
                Step(); Thread.Sleep((int)(FrameSeconds * 1000));
            }
            return true;
        }

        static bool Shown(VisualElement e)
            => e.resolvedStyle.display != DisplayStyle.None && e.visible;

        static string TextOf(VisualElement e) => e is TextElement t ? t.text : e is TextField f ? f.value : null;

        /// <summary>The visible tree: type, name, classes, text, indented.</summary>
        public string Show()
        {
            var sb = new StringBuilder();
            void Walk(VisualElement e, int depth)
            {
                if (!Shown(e)) return;
                sb.Append(' ', depth * 2).Append(e.GetType().Name);
                if (!string.IsNullOrEmpty(e.name)) sb.Append(" #").Append(e.name);
                foreach (var c in e.GetClasses()) sb.Append(" .").Append(c);
                var text = TextOf(e);
                if (!string.IsNullOrEmpty(text)) sb.Append(" \"").Append(text.Replace("\n", "\\n")).Append('"');
                sb.Append('\n');
                foreach (var k in e.hierarchy.Children()) Walk(k, depth + 1);
            }
            Walk(Root, 0);
            return sb.ToString();
        }

        /// <summary>A shown element by name, else the last (topmost) shown element whose text is this.</summary>
        public VisualElement Find(string key)
        {
            VisualElement byText = null;
            VisualElement Walk(VisualElement e)
            {
                if (!Shown(e)) return null;
                if (e.name == key) return e;
                if (TextOf(e) == key) byText = e;
                foreach (var k in e.hierarchy.Children())
                {
                    var hit = Walk(k);
                    if (hit != null) return hit;
                }
                return null;
            }
            return Walk(Root) ?? byText;
        }

        /// <summary>The n-th (from 1, in tree order) shown element with this class; n 0 is the last, the topmost.</summary>
        public VisualElement FindClass(string cls, int n = 0)
        {
            var hits = new List<VisualElement>();
            void Walk(VisualElement e)
            {
                if (!Shown(e)) return;
                if (e.ClassListContains(cls)) hits.Add(e);
                foreach (var k in e.hierarchy.Children()) Walk(k);
            }
            Walk(Root);
            int i = n > 0 ? n - 1 : hits.Count - 1;
            return i >= 0 && i < hits.Count ? hits[i] : null;
        }

        /// <summary>Clicks an element by name or text, or by class as ".class [N]" (see FindClass).</summary>
        public bool Click(string key)
        {
            var e = key.StartsWith(".") ? FindClass(ClassOf(key, out var n), n) : Find(key);
            if (e == null) return false;
            // A label inside a button passes the click on to the button, as the pointer would.
            while (!(e is Button) && e.parent != null && e.parent is Button) e = e.parent;
            Tap(e);
            return true;
        }

        /// <summary>Taps this very element, found by the caller (press, release, click), and steps a frame.</summary>
        public void Tap(VisualElement e)
        {
            using (var ev = PointerDownEvent.GetPooled()) { ev.target = e; e.SendEvent(ev); }
            using (var ev = PointerUpEvent.GetPooled()) { ev.target = e; e.SendEvent(ev); }
            using (var ev = ClickEvent.GetPooled()) { ev.target = e; e.SendEvent(ev); }
            Step();
        }

        static string ClassOf(string key, out int n)
        {
            var parts = key.Substring(1).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            n = parts.Length > 1 && int.TryParse(parts[1], out var i) ? i : 0;
            return parts.Length > 0 ? parts[0] : "";
        }

        /// <summary>Sets a text field by name, or by class as ".class": the topmost shown one, or the field in it.</summary>
        public bool Type(string name, string text)
        {
            var f = name.StartsWith(".") ? FindClass(name.Substring(1))?.Q<TextField>() : Root.Q<TextField>(name);
            if (f == null) return false;
            f.Focus();
            f.value = text;
            Step();
            return true;
        }

        public void Key(KeyCode key)
        {
            var target = Root.panel.focusController.focusedElement as VisualElement ?? Root;
            using (var ev = KeyDownEvent.GetPooled('\0', key)) { ev.target = target; target.SendEvent(ev); }
            Step();
        }

        public void Quit() => EngineHost.Quit();
    }
}
