// Stand-in for Unity's UI Toolkit (no Unity on this machine): UIDocument, UXML assets, panel settings.
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    public enum PanelScaleMode { ConstantPixelSize, ConstantPhysicalSize, ScaleWithScreenSize }
    public enum PanelScreenMatchMode { MatchWidthOrHeight, Shrink, Expand }

    public class StyleSheet : ScriptableObject { }

    public class PanelSettings : ScriptableObject
    {
        public PanelScaleMode scaleMode { get; set; }
        public float scale { get; set; } = 1f;
        public Vector2Int referenceResolution { get; set; }
        public PanelScreenMatchMode screenMatchMode { get; set; }
        public float match { get; set; }
        public float sortingOrder { get; set; }
    }

    public class TemplateContainer : VisualElement
    {
        public TemplateContainer(string templateId)
        {
            name = templateId;
        }
    }

    // A UXML file kept as its XML; each clone builds fresh elements.
    public class VisualTreeAsset : ScriptableObject
    {
        private XElement _uxml;

        // Stand-in only: the host loads the view with this.
        public static VisualTreeAsset FromFile(string path)
        {
            var asset = CreateInstance<VisualTreeAsset>();
            asset._uxml = XDocument.Load(path).Root;
            asset.name = System.IO.Path.GetFileNameWithoutExtension(path);
            return asset;
        }

        public void CloneTree(VisualElement target)
        {
            if (_uxml == null || target == null) return;
            foreach (var x in _uxml.Elements())
            {
                var e = Build(x);
                if (e != null) target.Add(e);
            }
        }

        private static VisualElement Build(XElement x)
        {
            string type = x.Name.LocalName;
            // Style links and Template declarations add no element. Unlike Unity, the linked style
            // sheets are never loaded or applied.
            if (type == "Style" || type == "Template") return null;
            VisualElement e;
            switch (type)
            {
                case "Label": e = new Label(); break;
                case "Button": e = new Button(); break;
                case "TextElement": e = new TextElement(); break;
                case "TextField": e = new TextField(); break;
                case "Toggle": e = new Toggle(); break;
                case "Image": e = new Image(); break;
                case "ScrollView": e = new ScrollView(); break;
                case "Scroller": e = new Scroller(); break;
                default: e = new VisualElement(); break;
            }
            foreach (var a in x.Attributes())
            {
                string v = a.Value;
                // Attributes not named below, such as an inline style, are dropped here, whereas
                // Unity applies inline styles written in the UXML.
                switch (a.Name.LocalName)
                {
                    case "name": e.name = v; break;
                    case "class":
                        foreach (var c in v.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)) e.AddToClassList(c);
                        break;
                    case "text":
                        if (e is TextElement te) te.text = v;
                        else if (e is Toggle tg) tg.text = v;
                        else if (e is TextField tf0) tf0.SetValueWithoutNotify(v);
                        break;
                    case "label":
                        if (e is BaseField<string> bs) bs.label = v;
                        else if (e is BaseField<bool> bb) bb.label = v;
                        break;
                    case "value":
                        if (e is TextField tf1) tf1.SetValueWithoutNotify(v);
                        else if (e is Toggle tg1) tg1.SetValueWithoutNotify(v == "true");
                        break;
                    case "tooltip": e.tooltip = v; break;
                    case "picking-mode": e.pickingMode = v == "Ignore" ? PickingMode.Ignore : PickingMode.Position; break;
                    case "focusable": e.focusable = v == "true"; break;
                    case "max-length": if (e is TextField tf2 && int.TryParse(v, out int ml)) tf2.maxLength = ml; break;
                    case "multiline": if (e is TextField tf3) tf3.multiline = v == "true"; break;
                    case "readonly":
                    case "is-read-only": if (e is TextField tf4) tf4.isReadOnly = v == "true"; break;
                    case "mode":
                        if (e is ScrollView sv && Enum.TryParse(v, out ScrollViewMode m)) sv.mode = m;
                        break;
                }
            }
            foreach (var cx in x.Elements())
            {
                var c = Build(cx);
                if (c != null) e.Add(c);
            }
            return e;
        }
    }

    // Each document gets its own panel; its root is built from visualTreeAsset when first read.
    public class UIDocument : MonoBehaviour
    {
        private VisualTreeAsset _asset;
        private TemplateContainer _root;
        private Panel _panel;
        private PanelSettings _settings;

        // Unity's inspector always assigns one; here a plain default stands in until set.
        public PanelSettings panelSettings
        {
            get => _settings ?? (_settings = ScriptableObject.CreateInstance<PanelSettings>());
            set => _settings = value;
        }

        public float sortingOrder { get; set; }

        public VisualTreeAsset visualTreeAsset
        {
            get => _asset;
            set
            {
                _asset = value;
                if (_root != null)
                {
                    _root.Clear();
                    _asset?.CloneTree(_root);
                }
            }
        }

        public VisualElement rootVisualElement
        {
            get
            {
                if (_root == null)
                {
                    _panel = new Panel("UIDocument Panel");
                    _root = new TemplateContainer(gameObject != null ? gameObject.name + "-container" : "UIDocument-container");
                    _asset?.CloneTree(_root);
                    _panel.visualTree.Add(_root);
                }
                return _root;
            }
        }
    }
}
