/*
 * Shows one shared tooltip label on top of the given root. Attach hooks pointer enter and leave on
 * a target: entering places the label just below the target and leaving hides it. Optional icon
 * colours swap between idle and hover at the same time. Icons with colours are kept in a list so
 * Retint can apply them again later, and ones no longer in a panel are dropped then. A check that
 * repeats every 200 ms closes the label if its target leaves the panel.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    // 말풍선 도움말: 대상에 포인터를 올리면 루트 위에 글 한 줄을 띄우고, 아이콘이 있으면 평소/올렸을 때 색을 바꾼다.
    public class Tip
    {
        private readonly VisualElement _root;
        private readonly Label _label;
        /// <summary>
        /// A leave or the repeating check may hide the label only while _over still points at that
        /// target. Leaving an element the label has already moved away from does nothing.
        /// </summary>
        private VisualElement _over;   // 지금 말풍선을 띄운 대상

        private sealed class Tinted { public Icon icon; public Func<Color> idle, hover; public bool hot; }
        private readonly List<Tinted> _tinted = new List<Tinted>();

        public Tip(VisualElement root)
        {
            _root = root;
            _label = new Label();
            _label.AddToClassList("tip");
            _label.pickingMode = PickingMode.Ignore;
            _label.style.position = Position.Absolute;
            _label.style.display = DisplayStyle.None;
            _root?.Add(_label);
        }

        public void Attach(VisualElement target, string text, Icon icon = null, Func<Color> idle = null, Func<Color> hover = null)
        {
            if (target == null) return;
            Tinted t = null;
            // Only an icon with at least one colour function is tracked. Otherwise t stays null
            // and the handlers just show and hide the text.
            if (icon != null && (idle != null || hover != null))
            {
                t = new Tinted { icon = icon, idle = idle, hover = hover };
                _tinted.Add(t);
                if (idle != null) icon.Tint = idle();
            }
            target.RegisterCallback<PointerEnterEvent>(_ =>
            {
                if (t != null) { t.hot = true; if (t.hover != null) t.icon.Tint = t.hover(); }
                Show(target, text);
            });
            target.RegisterCallback<PointerLeaveEvent>(_ =>
            {
                if (t != null) { t.hot = false; if (t.idle != null) t.icon.Tint = t.idle(); }
                if (_over == target) Hide();
            });
        }

        /// <summary>
        /// Fixed colours are wrapped in functions that return the copied value, so both overloads
        /// end in the same code.
        /// </summary>
        public void Attach(VisualElement target, string text, Icon icon, Color? idle, Color? hover)
        {
            Func<Color> fi = null, fh = null;
            if (idle.HasValue) { var c = idle.Value; fi = () => c; }
            if (hover.HasValue) { var c = hover.Value; fh = () => c; }
            Attach(target, text, icon, fi, fh);
        }

        /// <summary>Gives every attached icon its colour again (after a theme change).</summary>
        public void Retint()
        {
            _tinted.RemoveAll(t => t.icon.panel == null);   // 화면에서 사라진 아이콘은 버린다
            foreach (var t in _tinted)
            {
                // hot records that the pointer is over the target, so a retint during hover keeps
                // the hover colour. With no hover function it uses idle instead.
                var f = t.hot && t.hover != null ? t.hover : t.idle;
                if (f != null) t.icon.Tint = f();
            }
        }

        void Show(VisualElement target, string text)
        {
            // With empty text or no root nothing shows, but the enter handler has already applied
            // the hover tint.
            if (_root == null || string.IsNullOrEmpty(text)) return;
            _over = target;
            _label.text = text;
            var b = target.worldBound;
            var origin = _root.worldBound;
            // Positions are relative to the root's world bounds. A target 10 px left of the root's
            // origin is clamped to 0, and top puts the label 4 px below the target's bottom edge.
            _label.style.left = Mathf.Max(0f, b.x - origin.x);
            _label.style.top = b.yMax - origin.y + 4f;
            _label.style.display = DisplayStyle.Flex;
            _label.BringToFront();
            // 대상이 화면에서 사라지면 말풍선도 닫는다 (떠날 때 PointerLeave 가 오지 않으므로).
            _label.schedule.Execute(() => { if (_over == target && target.panel == null) Hide(); }).Until(() => _over != target).Every(200);
        }

        void Hide()
        {
            _over = null;
            _label.style.display = DisplayStyle.None;
        }
    }
}
