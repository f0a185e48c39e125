using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    // 이 이름공간에서 Input 은 이 클래스를 가리키므로, 코드가 쓰는 엔진 Input 값(IME·마우스 단추)은 그대로 넘겨준다.
    public static class Input
    {
        public static string compositionString => UnityEngine.Input.compositionString;
        public static IMECompositionMode imeCompositionMode
        {
            get => UnityEngine.Input.imeCompositionMode;
            set => UnityEngine.Input.imeCompositionMode = value;
        }
        public static bool GetMouseButton(int button) => UnityEngine.Input.GetMouseButton(button);

        // 화면 위 단추들을 키보드로도 누를 수 있게 한다: Enter·Space 는 첫 단추, Esc 는 마지막 단추.
        public static void ApplyUI(VisualElement root)
        {
            if (root == null) return;
            root.focusable = true;
            root.RegisterCallback<KeyDownEvent>(e =>
            {
                bool ok = e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter || e.keyCode == KeyCode.Space;
                if (!ok && e.keyCode != KeyCode.Escape) return;
                var btns = root.Query<Button>().ToList();
                btns.RemoveAll(b => !b.enabledInHierarchy || b.resolvedStyle.display == DisplayStyle.None);
                if (btns.Count == 0) return;
                var target = ok ? btns[0] : btns[btns.Count - 1];
                using (var click = ClickEvent.GetPooled())
                {
                    click.target = target;
                    target.SendEvent(click);
                }
                e.StopPropagation();
            });
            root.Focus();
        }
    }
}
