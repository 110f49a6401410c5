// Stand-in for Unity's object model: Object with its destroyed-equals-null rule, GameObject,
// Component, Behaviour, MonoBehaviour, ScriptableObject and scenes. Messages (Awake, Start, Update,
// OnGUI, OnDestroy) are found by name, as Unity finds them, and run by Host.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61,
    }

    public class Object
    {
        private static int _nextId;
        // Every object not yet destroyed, in creation order.
        internal static readonly List<Object> Live = new List<Object>();

        private readonly int _id;
        private string _name = string.Empty;
        internal bool Destroyed, Dying;
        internal bool Asset;
        public HideFlags hideFlags;

        public Object()
        {
            _id = ++_nextId;
            Live.Add(this);
        }

        public virtual string name { get => _name; set => _name = value ?? string.Empty; }

        public int GetInstanceID() => _id;

        private static bool Gone(Object o) => o is null || o.Destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = Gone(a), bn = Gone(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Gone(o);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && Destroyed;
        public override int GetHashCode() => _id;
        public override string ToString() => name + " (" + GetType().Name + ")";

        public static void Destroy(Object o) => Host.QueueDestroy(o);
        public static void DestroyImmediate(Object o) => Host.DestroyNow(o);
        /// <summary>
        /// Does nothing in this stub, unlike Unity, which moves the object's root into a scene that
        /// survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        public static T FindObjectOfType<T>() where T : Object => FindObjectOfType<T>(false);

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object =>
            InScene<T>(includeInactive).FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object => InScene<T>(false).ToArray();

        internal static IEnumerable<T> InScene<T>(bool includeInactive) where T : Object
        {
            foreach (Object o in Live.ToArray())
            {
                if (o.Destroyed || o.Asset || !(o is T t)) continue;
                GameObject go = o as GameObject ?? (o as Component)?.gameObject;
                if (go == null && !(o is GameObject) && o is Component) continue;
                if (go != null && !includeInactive && !go.activeInHierarchy) continue;
                yield return t;
            }
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public struct Scene
    {
        private readonly bool _valid;
        internal Scene(bool valid, string name) { _valid = valid; this.name = name; }
        public string name { get; }
        public bool IsValid() => _valid;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _activeSelf = true;
        public int layer;
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components) : this(false, name, components) { }

        private GameObject(bool asset, string name, Type[] components)
        {
            Asset = asset;
            this.name = name;
            bool rect = components != null && components.Contains(typeof(RectTransform));
            AddComponent(rect ? typeof(RectTransform) : typeof(Transform));
            foreach (Type t in components ?? Type.EmptyTypes)
                if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }

        /// <summary>Stand-in API: an object the game keeps as a prefab asset, outside every scene.</summary>
        public static GameObject Prefab(string name, params Type[] components) => new GameObject(true, name, components);

        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        public Scene scene => new Scene(!Asset, Asset ? string.Empty : SceneManagement.SceneManager.GetActiveScene().name);
        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy =>
            !Destroyed && !Asset && _activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            if (value && activeInHierarchy) Host.WakeTree(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.Owner = this;
            Components.Add(c);
            transform ??= c as Transform;
            if (c is RectTransform rt && Components.Count > 1 && Components[0] is Transform old && !(old is RectTransform))
            {
                // A UI component turns the plain transform into a RectTransform, as Unity does.
                Components.Remove(rt);
                rt.CopyFrom(old);
                Components[0] = rt;
                transform = rt;
                old.Destroyed = true;
                Live.Remove(old);
            }
            foreach (RequireComponent need in type.GetCustomAttributes<RequireComponent>(true))
                foreach (Type t in need.Types)
                    if (GetComponent(t) == null) AddComponent(t);
            if (c is MonoBehaviour mb && activeInHierarchy) Host.Wake(mb);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        /// <summary>
        /// Returns null for a destroyed GameObject, unlike Unity, which throws a
        /// MissingReferenceException when a destroyed GameObject is used.
        /// </summary>
        public Component GetComponent(Type type) =>
            Destroyed ? null : Components.FirstOrDefault(c => !c.Destroyed && type.IsInstanceOfType(c));

        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);

        /// <summary>
        /// Matches the name exactly, unlike Unity, which reads a name containing '/' as a path
        /// through the hierarchy.
        /// </summary>
        public static GameObject Find(string name) =>
            InScene<GameObject>(false).FirstOrDefault(g => g.name == name);
    }

    /// <summary>Stand-in of Unity's RequireComponent: the components added along with this one.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type[] Types { get; }
        public RequireComponent(params Type[] types) { Types = types; }
    }

    public class Component : Object
    {
        internal GameObject Owner;
        public GameObject gameObject => Owner;
        public Transform transform => Owner?.transform;
        public override string name { get => Owner != null ? Owner.name : base.name; set { if (Owner != null) Owner.name = value; else base.name = value; } }
        public string tag => Owner?.tag;
        public T GetComponent<T>() => Owner.GetComponent<T>();
        public Component GetComponent(Type t) => Owner.GetComponent(t);
        public T GetComponentInChildren<T>(bool includeInactive = false) => Owner.transform.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => Owner.transform.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Owner.transform.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        // A native property: read on a destroyed behaviour still held by reference, it throws.
        public bool isActiveAndEnabled => Destroyed
            ? throw new NullReferenceException("The " + GetType().Name + " has been destroyed.")
            : enabled && Owner != null && Owner.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Awoken, Started;

        /// <summary>The message of this name, found as Unity finds it: on the type or a base, private or not.</summary>
        internal MethodInfo Message(string name) => Host.FindMessage(GetType(), name);
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        private static string _active = "Main";
        public static Scene GetActiveScene() => new Scene(true, _active);
        /// <summary>Stand-in API: the game's scene changes.</summary>
        public static void SetActiveSceneName(string name) => _active = name;
    }
}
