// Stand-in for the Unity engine (no Unity on this machine): objects, game objects and components.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object model: a destroyed flag makes objects equal null, game objects keep
    /// a component list, and messages such as Awake, OnEnable and OnDestroy are called by name
    /// through reflection as components are added, activated or destroyed.
    /// </summary>
    public class Object
    {
        // Every live object, weakly held, for FindObjectsOfTypeAll.
        static readonly ConditionalWeakTable<Object, object> _all = new ConditionalWeakTable<Object, object>();
        static int _nextId;

        int _id;
        internal bool _destroyed;

        public Object()
        {
            _id = System.Threading.Interlocked.Increment(ref _nextId);
            lock (_all) _all.AddOrUpdate(this, null);
        }

        public string name { get; set; } = "";

        internal static List<T> AllLive<T>() where T : Object
        {
            var list = new List<T>();
            lock (_all)
            {
                foreach (var kv in _all)
                    if (kv.Key is T t && !t._destroyed) list.Add(t);
            }
            return list;
        }

        // A destroyed object compares equal to null, as in Unity.
        static bool IsNull(Object o) => ReferenceEquals(o, null) || o._destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNull(x), yn = IsNull(y);
            if (xn || yn) return xn && yn;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => _id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        /// <summary>
        /// Destroy acts at once here, unlike Unity, which defers it to the end of the frame, so
        /// code after the call already sees the object gone.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject go) go.DestroyNow();
            else if (obj is Component c) c.DestroyNow();
            else obj._destroyed = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);

        public static Object Instantiate(Object original)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return go.CloneObject();
            if (original is Component c) return c.gameObject.CloneObject().GetComponent(c.GetType());
            var copy = (Object)original.MemberwiseClone();
            copy.OnCloned();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        // Gives a memberwise copy its own id and registry entry.
        void OnCloned()
        {
            _id = System.Threading.Interlocked.Increment(ref _nextId);
            _destroyed = false;
            lock (_all) _all.AddOrUpdate(this, null);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Messages.Send(so, "Awake");
            Messages.Send(so, "OnEnable");
            return so;
        }
    }

    public sealed class GameObject : Object
    {
        // Game objects in the scene, in creation order.
        internal static readonly List<GameObject> Scene = new List<GameObject>();

        internal readonly List<Component> _components = new List<Component>();
        bool _active = true;

        /// <summary>
        /// No Transform is added, unlike Unity, where every game object always has one; only the
        /// listed component types are attached.
        /// </summary>
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Scene.Add(this);
            foreach (var t in components) AddComponent(t);
        }

        /// <summary>
        /// Without parents this is just the object's own flag, unlike Unity, where an inactive
        /// parent also makes its children inactive in the hierarchy.
        /// </summary>
        public bool activeInHierarchy => _active && !_destroyed;

        public void SetActive(bool value)
        {
            if (_active == value || _destroyed) return;
            _active = value;
            foreach (var c in _components.ToArray())
            {
                if (c._destroyed) continue;
                if (value) c.OnActivated();
                else
                {
                    c.OnDeactivated();
                    if (c is MonoBehaviour mb) mb.StopAllCoroutines();
                }
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (_destroyed) throw new InvalidOperationException("The object was destroyed.");
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (rc.m_Type0 != null && GetComponent(rc.m_Type0) == null) AddComponent(rc.m_Type0);
            var c = (Component)Activator.CreateInstance(type, true);
            c._gameObject = this;
            c.name = name;
            _components.Add(c);
            if (_active) c.OnActivated();
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (var c in _components)
                if (!c._destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        internal void DestroyNow()
        {
            if (_destroyed) return;
            foreach (var c in _components.ToArray()) c.DestroyNow();
            _destroyed = true;
            Scene.Remove(this);
        }

        internal GameObject CloneObject()
        {
            var go = new GameObject(name + "(Clone)");
            go._active = false;
            foreach (var c in _components)
            {
                if (c._destroyed) continue;
                var copy = go.AddComponent(c.GetType());
                // Only public writable fields are copied and references are kept as they stand,
                // unlike Unity, which also copies [SerializeField] private fields and repoints
                // references into the clone.
                foreach (var f in c.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                    if (!f.IsInitOnly) f.SetValue(copy, f.GetValue(c));
            }
            go.SetActive(_active);
            return go;
        }
    }

    public class Component : Object
    {
        internal GameObject _gameObject;
        internal bool _awoken;

        public GameObject gameObject => _gameObject;

        public T GetComponent<T>() => _gameObject == null ? default : _gameObject.GetComponent<T>();

        // The game object became active (or this was added to an active one).
        internal virtual void OnActivated()
        {
            if (!_awoken)
            {
                _awoken = true;
                Messages.Send(this, "Awake");
            }
        }

        internal virtual void OnDeactivated() { }

        internal virtual void DestroyNow()
        {
            if (_destroyed) return;
            if (_gameObject != null && _gameObject.activeInHierarchy) OnDeactivated();
            if (this is MonoBehaviour mb) mb.StopAllCoroutines();
            if (_awoken) Messages.Send(this, "OnDestroy");
            _destroyed = true;
            _gameObject?._components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        internal bool _enabledCalled;

        /// <summary>
        /// Ignores enabled, which this stub lacks, unlike Unity, where a disabled behaviour on an
        /// active object gives false.
        /// </summary>
        public bool isActiveAndEnabled => _gameObject != null && _gameObject.activeInHierarchy && !_destroyed;

        internal override void OnActivated()
        {
            base.OnActivated();
            if (!_destroyed && _gameObject.activeInHierarchy) CallEnable();
        }

        internal override void OnDeactivated()
        {
            CallDisable();
        }

        void CallEnable()
        {
            if (_enabledCalled) return;
            _enabledCalled = true;
            Messages.Send(this, "OnEnable");
        }

        void CallDisable()
        {
            if (!_enabledCalled) return;
            _enabledCalled = false;
            Messages.Send(this, "OnDisable");
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            if (_gameObject == null || !_gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object is inactive.");
                return null;
            }
            return Coroutines.Start(this, routine);
        }

        public void StopAllCoroutines() => Coroutines.StopAll(this);
    }

    // Calls the engine's messages (private methods such as Awake) by name.
    internal static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> _cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string name)
        {
            lock (_cache)
            {
                if (_cache.TryGetValue((type, name), out var m)) return m;
                for (var t = type; t != null && t != typeof(Object); t = t.BaseType)
                {
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                    if (m != null) break;
                }
                _cache[(type, name)] = m;
                return m;
            }
        }

        // Exceptions are logged, as Unity does, so one failing message does not stop the frame.
        internal static void Send(Object target, string name)
        {
            var m = Find(target.GetType(), name);
            if (m == null) return;
            try
            {
                var ret = m.Invoke(target, null);
                if (ret is IEnumerator e && target is MonoBehaviour mb && mb.gameObject != null && mb.gameObject.activeInHierarchy)
                    Coroutines.Start(mb, e);
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogException(ex.InnerException ?? ex);
            }
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        /// <summary>
        /// Holds one required type, unlike Unity's attribute, which also takes up to two more.
        /// </summary>
        public Type m_Type0;

        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }
}
