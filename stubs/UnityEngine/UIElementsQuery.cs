// Stand-in for Unity's UI Toolkit (no Unity on this machine): Q/Query over the element tree.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    // Matches the element itself and its descendants, depth first, by type, name and class.
    public struct UQueryBuilder<T> where T : VisualElement
    {
        private readonly VisualElement _root;
        private readonly string _name;
        private readonly string _className;

        public UQueryBuilder(VisualElement root, string name, string className)
        {
            _root = root;
            _name = name;
            _className = className;
        }

        private void Walk(VisualElement e, List<T> into)
        {
            if (e is T t && (_name == null || e.name == _name) && (_className == null || e.ClassListContains(_className)))
                into.Add(t);
            for (int i = 0; i < e.hierarchy.childCount; i++) Walk(e.hierarchy[i], into);
        }

        public List<T> ToList()
        {
            var list = new List<T>();
            if (_root != null) Walk(_root, list);
            return list;
        }

        public void ForEach(Action<T> funcCall)
        {
            foreach (var e in ToList()) funcCall(e);
        }

        public T First()
        {
            var l = ToList();
            return l.Count > 0 ? l[0] : null;
        }
    }

    public static class UQueryExtensions
    {
        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
        {
            return new UQueryBuilder<T>(e, name, className).First();
        }

        public static VisualElement Q(this VisualElement e, string name = null, string className = null)
        {
            return new UQueryBuilder<VisualElement>(e, name, className).First();
        }

        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
        {
            return new UQueryBuilder<T>(e, name, className);
        }

        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name = null, string className = null)
        {
            return new UQueryBuilder<VisualElement>(e, name, className);
        }
    }
}
