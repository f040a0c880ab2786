// Stand-in for Unity's player loop, Time, Input and coroutines; Engine.Step is the stand-in-only call that advances one frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> Routines = new List<Coroutine>();

        /// <summary>Advances one frame: Time moves on, then Start, Update, LateUpdate, coroutines, then canvases render.</summary>
        public static void Step(float seconds = 1f / 60f)
        {
            Time.Advance(seconds);
            foreach (MonoBehaviour b in Live())
            {
                if (!b._started)
                {
                    b._started = true;
                    Call(b, "Start");
                }
            }
            foreach (MonoBehaviour b in Live()) Call(b, "Update");
            foreach (MonoBehaviour b in Live()) Call(b, "LateUpdate");
            // Coroutines resume after LateUpdate here; Unity resumes those waiting on null or
            // WaitForSeconds after Update and before LateUpdate.
            foreach (Coroutine routine in Routines.ToList()) Resume(routine);
            Routines.RemoveAll(routine => routine.Done);
            Canvas.Render();
            Input.EndFrame();
        }

        /// <summary>Steps frames of the given length until the seconds have passed.</summary>
        public static void Run(float seconds, float frame = 0.1f)
        {
            for (float t = 0f; t < seconds; t += frame) Step(frame);
        }

        /// <summary>Destroys every object and resets time and input, for a fresh scene.</summary>
        public static void Reset()
        {
            foreach (GameObject go in GameObject.All.ToList()) go.DestroyNow();
            Behaviours.Clear();
            Routines.Clear();
            Time.Reset();
            Input.Reset();
        }

        private static List<MonoBehaviour> Live() =>
            Behaviours.Where(b => !b._destroyed && b.isActiveAndEnabled).ToList();

        internal static void Added(Component c)
        {
            if (!(c is MonoBehaviour b)) return;
            Behaviours.Add(b);
            // Awake runs only if the object is active now, and ActiveChanged never calls it later;
            // Unity gives an inactive object's scripts Awake when the object first becomes active.
            if (b.gameObject.activeInHierarchy)
            {
                Call(b, "Awake");
                Call(b, "OnEnable");
            }
        }

        internal static void Removed(Component c)
        {
            if (!(c is MonoBehaviour b)) return;
            if (b.isActiveAndEnabled) Call(b, "OnDisable");
            // Called here for every removed behaviour; Unity calls OnDestroy only on scripts whose
            // object has been active.
            Call(b, "OnDestroy");
            Behaviours.Remove(b);
            StopAll(b);
        }

        internal static void ActiveChanged(GameObject go, bool active)
        {
            foreach (GameObject member in go.Tree(true))
            {
                foreach (MonoBehaviour b in member.Components.OfType<MonoBehaviour>().ToList())
                {
                    if (b.enabled) Call(b, active ? "OnEnable" : "OnDisable");
                }
            }
        }

        internal static void Call(Component target, string method)
        {
            for (Type type = target.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo m = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m == null) continue;
                try
                {
                    object result = m.Invoke(target, null);
                    // Any message that returns IEnumerator starts as a coroutine here; Unity
                    // allows that for Start, but not for Awake, OnEnable or Update.
                    if (result is IEnumerator routine && target is MonoBehaviour b) Start(b, routine);
                }
                catch (TargetInvocationException error)
                {
                    // As in Unity, a script's exception is logged and the frame goes on.
                    Application.Raise(error.InnerException.ToString(), LogType.Exception);
                }
                return;
            }
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { Owner = owner };
            c.Stack.Push(routine);
            Routines.Add(c);
            // Unity runs a coroutine up to its first yield at once.
            Advance(c);
            return c;
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine c in Routines.Where(c => c.Owner == owner)) c.Done = true;
        }

        private static void Resume(Coroutine c)
        {
            if (c.Done) return;
            if (c.Owner == null || !c.Owner.gameObject.activeInHierarchy)
            {
                c.Done = true;
                return;
            }
            if (!Ready(c.Waiting)) return;
            Advance(c);
        }

        private static bool Ready(object waiting)
        {
            switch (waiting)
            {
                case null: return true;
                case WaitForSeconds w: return Time.time >= w.Until;
                case WaitForSecondsRealtime w: return Time.realtimeSinceStartup >= w.Until;
                case CustomYieldInstruction y: return !y.keepWaiting;
                case AsyncOperation op: return op.isDone;
                case Coroutine inner: return inner.Done;
                default: return true;
            }
        }

        private static void Advance(Coroutine c)
        {
            while (c.Stack.Count > 0)
            {
                IEnumerator top = c.Stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception error)
                {
                    Application.Raise(error.ToString(), LogType.Exception);
                    c.Done = true;
                    return;
                }
                if (!more)
                {
                    c.Stack.Pop();
                    continue;
                }
                if (top.Current is IEnumerator nested)
                {
                    c.Stack.Push(nested);
                    continue;
                }
                c.Waiting = top.Current;
                if (c.Waiting is AsyncOperation op && !op.isDone) op.Begin();
                return;
            }
            c.Done = true;
        }

        // Unity's Instantiate: copies the object's tree, each component by its fields.
        internal static Object Clone(Object original, Transform parent)
        {
            GameObject source = original is Component c ? c.gameObject : (GameObject)original;
            // Every copy keeps the source's name; Unity's Instantiate adds (Clone) to the root's
            // name.
            GameObject copy = CloneTree(source, parent);
            return original is Component part ? copy.GetComponent(part.GetType()) : copy;
        }

        private static GameObject CloneTree(GameObject source, Transform parent)
        {
            bool rect = source.transform is RectTransform;
            var copy = new GameObject(source.name, rect ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            copy.SetActive(source.activeSelf);
            copy.layer = source.layer;
            copy.transform.SetParent(parent, false);
            CopyFields(source.transform, copy.transform);
            foreach (Component part in source.Components.Where(part => !(part is Transform)))
            {
                Component made = copy.AddComponent(part.GetType());
                CopyFields(part, made);
            }
            foreach (Transform child in source.transform.Children.ToList()) CloneTree(child.gameObject, copy.transform);
            return copy;
        }

        private static readonly Type[] Plain =
            { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform), typeof(RectTransform) };

        // As Unity serialises a copy: arrays are copied, and an event keeps its persistent listeners but not the ones added at run time.
        private static object CopyValue(object value) => value switch
        {
            Array array => array.Clone(),
            Events.UnityEventBase e => e.CopyPersistent(),
            _ => value,
        };

        private static void CopyFields(object from, object to)
        {
            for (Type type = from.GetType(); type != null && Array.IndexOf(Plain, type) < 0; type = type.BaseType)
            {
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Every writable instance field is copied, private unserialised ones too, and
                    // lists and other references stay shared; Unity copies only serialised fields,
                    // gives lists their own copy and points references inside the tree at the
                    // copies.
                    if (!f.IsInitOnly) f.SetValue(to, CopyValue(f.GetValue(from)));
                }
            }
            if (from is Transform t && to is Transform u)
            {
                u.localPosition = t.localPosition;
                u.localRotation = t.localRotation;
                u.localScale = t.localScale;
                if (t is RectTransform r && u is RectTransform s)
                {
                    s.anchorMin = r.anchorMin;
                    s.anchorMax = r.anchorMax;
                    s.pivot = r.pivot;
                    s.anchoredPosition = r.anchoredPosition;
                    s.sizeDelta = r.sizeDelta;
                }
            }
        }
    }

    public static class Time
    {
        public static float time { get; private set; }

        public static float unscaledTime { get; private set; }

        public static float realtimeSinceStartup { get; private set; }

        public static double timeAsDouble => time;

        public static float deltaTime { get; private set; }

        public static float unscaledDeltaTime { get; private set; }

        public static float fixedDeltaTime { get; set; } = 0.02f;

        public static float timeScale { get; set; } = 1f;

        public static int frameCount { get; private set; }

        internal static void Advance(float seconds)
        {
            frameCount++;
            unscaledDeltaTime = seconds;
            deltaTime = seconds * timeScale;
            time += deltaTime;
            unscaledTime += seconds;
            // realtimeSinceStartup moves by stepped seconds only, not by wall-clock time as in
            // Unity.
            realtimeSinceStartup += seconds;
        }

        internal static void Reset()
        {
            time = unscaledTime = realtimeSinceStartup = deltaTime = unscaledDeltaTime = 0f;
            frameCount = 0;
            timeScale = 1f;
        }
    }

    /// <summary>The key and mouse state, set by the host with Press and Release.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Up = new HashSet<KeyCode>();

        public static Vector3 mousePosition { get; set; }

        public static Vector2 mouseScrollDelta { get; set; }

        public static string inputString { get; set; } = "";

        public static bool anyKey => Held.Count > 0;

        public static bool anyKeyDown => Down.Count > 0;

        public static void Press(KeyCode key)
        {
            if (Held.Add(key)) Down.Add(key);
        }

        public static void Release(KeyCode key)
        {
            if (Held.Remove(key)) Up.Add(key);
        }

        public static bool GetKey(KeyCode key) => Held.Contains(key);

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

        public static bool GetKeyUp(KeyCode key) => Up.Contains(key);

        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);

        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);

        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);

        internal static void EndFrame()
        {
            Down.Clear();
            Up.Clear();
            mouseScrollDelta = Vector2.zero;
            inputString = "";
        }

        internal static void Reset()
        {
            Held.Clear();
            EndFrame();
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Until;

        /// <summary>
        /// The deadline is fixed when the instruction is made; Unity counts from each yield, so a
        /// cached WaitForSeconds yielded again would not wait here.
        /// </summary>
        public WaitForSeconds(float seconds) { Until = Time.time + seconds; }
    }

    public sealed class WaitForSecondsRealtime
    {
        internal readonly float Until;

        public WaitForSecondsRealtime(float seconds) { Until = Time.realtimeSinceStartup + seconds; }
    }

    /// <summary>
    /// Unlike Unity's, this is not an IEnumerator; Ready polls keepWaiting instead.
    /// </summary>
    public abstract class CustomYieldInstruction
    {
        public abstract bool keepWaiting { get; }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> _until;

        public WaitUntil(Func<bool> until) { _until = until; }

        public override bool keepWaiting => !_until();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> _while;

        public WaitWhile(Func<bool> whileTrue) { _while = whileTrue; }

        public override bool keepWaiting => _while();
    }

    public class AsyncOperation : YieldInstruction
    {
        /// <summary>
        /// Fixed true here unless overridden; in Unity it tracks the real operation.
        /// </summary>
        public virtual bool isDone => true;

        internal virtual void Begin() { }
    }
}
