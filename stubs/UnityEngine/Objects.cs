// Stand-in for Unity's object model (UnityEngine.Object, GameObject, Component, Transform, MonoBehaviour): plain, working, nothing drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude, Include }

    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        internal bool _destroyed;

        public string name { get; set; } = "";

        public int GetInstanceID() => _id;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a._destroyed;
            bool bNull = b is null || b._destroyed;
            if (aNull || bNull) return aNull == bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => o != null;

        public override bool Equals(object other) => other is Object o ? this == o : other == null && _destroyed;

        public override int GetHashCode() => _id;

        public override string ToString() => name;

        /// <summary>
        /// Destruction happens at once, so the object reads as null straight after the call; Unity
        /// defers it to the end of the current frame.
        /// </summary>
        public static void Destroy(Object o)
        {
            switch (o)
            {
                case null: return;
                case GameObject go: go.DestroyNow(); break;
                case Component c: c.gameObject?.RemoveComponent(c); break;
                default: o._destroyed = true; break;
            }
        }

        /// <summary>
        /// The delay is ignored and the object goes at once; Unity destroys it only once the delay
        /// has passed.
        /// </summary>
        public static void Destroy(Object o, float delay) => Destroy(o);

        public static void DestroyImmediate(Object o) => Destroy(o);

        /// <summary>
        /// Empty body: Unity would keep the object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Clone(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        /// <summary>
        /// worldPositionStays is not passed on, so both parented overloads clone alike; in Unity it
        /// decides whether the world pose or the local pose is kept under the new parent.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Engine.Clone(original, parent);

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            FindObjectsOfType(typeof(T), includeInactive).Cast<T>().ToArray();

        /// <summary>
        /// Only components are searched, so asking for GameObject finds nothing here, while Unity
        /// returns the scene's game objects.
        /// </summary>
        public static Object[] FindObjectsOfType(Type type, bool includeInactive = false) =>
            GameObject.All.Where(go => includeInactive || go.activeInHierarchy)
                .SelectMany(go => go.Components).Where(type.IsInstanceOfType).Cast<Object>().ToArray();

        /// <summary>
        /// The sort mode is ignored in both overloads, so results come in scene-list order; Unity
        /// sorts them by instance ID when InstanceID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode mode) where T : Object =>
            FindObjectsOfType<T>(inactive == FindObjectsInactive.Include);

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>();

        public static Object FindFirstObjectByType(Type type, FindObjectsInactive inactive) =>
            FindObjectsOfType(type, inactive == FindObjectsInactive.Include).FirstOrDefault();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            All.Add(this);
            bool rect = components.Any(type => typeof(RectTransform).IsAssignableFrom(type));
            Transform t = rect ? new RectTransform() : new Transform();
            t.Attach(this);
            Components.Add(t);
            transform = t;
            foreach (Type type in components.Where(type => !typeof(Transform).IsAssignableFrom(type)))
            {
                AddComponent(type);
            }
        }

        public Transform transform { get; private set; }

        public GameObject gameObject => this;

        public int layer { get; set; }

        public string tag { get; set; } = "Untagged";

        public bool CompareTag(string t) => tag == t;

        public bool activeSelf => _active;

        public bool activeInHierarchy => !_destroyed && _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_active == value) return;
            bool was = activeInHierarchy;
            _active = value;
            if (was != activeInHierarchy) Engine.ActiveChanged(this, !was);
        }

        public Component AddComponent(Type type)
        {
            if (typeof(RectTransform).IsAssignableFrom(type) && !(transform is RectTransform))
            {
                // Unity swaps the Transform for a RectTransform, keeping its place in the tree.
                var rect = new RectTransform();
                rect.Attach(this);
                transform.MoveTo(rect);
                Components[Components.IndexOf(transform)] = rect;
                transform = rect;
                return rect;
            }
            foreach (RequireComponent need in type.GetCustomAttributes<RequireComponent>(true))
            {
                foreach (Type required in need.Types)
                {
                    if (GetComponent(required) == null) AddComponent(required);
                }
            }
            var component = (Component)Activator.CreateInstance(type, true);
            component.Attach(this);
            Components.Add(component);
            Engine.Added(component);
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component GetComponent(Type type) => Components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c._destroyed);

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(string type) => Components.FirstOrDefault(c => c.GetType().Name == type);

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>() => Components.Where(c => c is T && !c._destroyed).Cast<T>().ToArray();

        public Component[] GetComponents(Type type) => Components.Where(c => type.IsInstanceOfType(c) && !c._destroyed).ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public Component GetComponentInChildren(Type type, bool includeInactive = false) =>
            Tree(includeInactive).Select(go => go.GetComponent(type)).FirstOrDefault(c => c != null);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Tree(includeInactive).SelectMany(go => go.GetComponents<T>()).ToArray();

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            result.AddRange(GetComponentsInChildren<T>(includeInactive));
        }

        public T GetComponentInParent<T>(bool includeInactive = false) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (includeInactive || t.gameObject.activeInHierarchy) found.AddRange(t.gameObject.GetComponents<T>());
            }
            return found.ToArray();
        }

        internal IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform child in transform.Children.ToList())
            {
                foreach (GameObject go in child.gameObject.Tree(includeInactive)) yield return go;
            }
        }

        /// <summary>
        /// Only the name is compared, so a path such as a/b matches nothing; Unity walks such a
        /// path down the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => All.FirstOrDefault(go => go.name == name && go.activeInHierarchy);

        internal void RemoveComponent(Component c)
        {
            if (c._destroyed) return;
            Engine.Removed(c);
            c._destroyed = true;
            Components.Remove(c);
        }

        internal void DestroyNow()
        {
            if (_destroyed) return;
            foreach (Transform child in transform.Children.ToList()) child.gameObject.DestroyNow();
            foreach (Component c in Components.ToList()) RemoveComponent(c);
            transform.SetParent(null);
            _destroyed = true;
            All.Remove(this);
        }

        /// <summary>
        /// A missing receiver is passed over silently; Unity by default logs an error when no
        /// component has the method.
        /// </summary>
        public void SendMessage(string method, object value = null)
        {
            foreach (Component c in Components.ToList())
            {
                MethodInfo m = c.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                m?.Invoke(c, m.GetParameters().Length == 0 ? null : new[] { value });
            }
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type[] Types;

        public RequireComponent(params Type[] types) { Types = types; }
    }

    public class Component : Object
    {
        private GameObject _gameObject;

        internal virtual void Attach(GameObject go)
        {
            _gameObject = go;
            name = go.name;
        }

        public GameObject gameObject => _gameObject;

        public Transform transform => _gameObject?.transform;

        public string tag => _gameObject.tag;

        public bool CompareTag(string t) => _gameObject.CompareTag(t);

        public Component GetComponent(Type type) => _gameObject.GetComponent(type);

        public T GetComponent<T>() => _gameObject.GetComponent<T>();

        public bool TryGetComponent<T>(out T component) => _gameObject.TryGetComponent(out component);

        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => _gameObject.GetComponentsInChildren(includeInactive, result);

        public T GetComponentInParent<T>(bool includeInactive = false) => _gameObject.GetComponentInParent<T>(includeInactive);

        public T[] GetComponentsInParent<T>(bool includeInactive = false) => _gameObject.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (gameObject != null && gameObject.activeInHierarchy) Engine.Call(this, value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public sealed class Coroutine
    {
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal object Waiting;
        internal MonoBehaviour Owner;
        internal bool Done;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _started;

        public Coroutine StartCoroutine(IEnumerator routine) => Engine.Start(this, routine);

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null) routine.Done = true;
        }

        public void StopAllCoroutines() => Engine.StopAll(this);

        public void Invoke(string method, float delay) => StartCoroutine(Later(method, delay));

        private IEnumerator Later(string method, float delay)
        {
            yield return new WaitForSeconds(delay);
            Engine.Call(this, method);
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only the parameterless constructor runs; Unity also calls Awake and OnEnable on the new
        /// instance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }
}
