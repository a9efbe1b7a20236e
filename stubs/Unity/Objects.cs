// Stand-in for Unity: a plain replacement for UnityEngine's object model (Object, GameObject,
// Component, MonoBehaviour, coroutines, Resources) and a frame driver, Engine.Step, that the host
// calls in place of the engine's player loop. It is not the engine: no rendering, physics or
// serialization; only the members that the mod, the game stand-in and the host call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        // Every live object, in creation order: what Resources.FindObjectsOfTypeAll walks.
        internal static readonly List<Object> s_live = new();
        private static readonly List<Object> s_pendingDestroy = new();
        internal bool m_destroyed;
        private string _name = "";

        public Object() { s_live.Add(this); }

        public virtual string name { get => _name; set => _name = value; }

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed, bNull = b is null || b.m_destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && m_destroyed;
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

        /// <summary>Destroys the object at the end of the current frame, as Unity does.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is not null && !obj.m_destroyed && !s_pendingDestroy.Contains(obj)) s_pendingDestroy.Add(obj);
        }

        internal virtual void DestroyNow() => m_destroyed = true;

        internal static void FlushDestroyed()
        {
            while (s_pendingDestroy.Count > 0)
            {
                var batch = s_pendingDestroy.ToArray();
                s_pendingDestroy.Clear();
                foreach (var obj in batch)
                    if (!obj.m_destroyed) obj.DestroyNow();
            }
            s_live.RemoveAll(o => o.m_destroyed);
        }

        /// <summary>Copies the whole hierarchy with its components and their field values; the copy is
        /// named "&lt;name&gt;(Clone)". References inside the copied hierarchy point at the copies.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // Unity can instantiate any Object, assets included; this stub throws for anything
            // that is neither a GameObject nor a Component.
            GameObject source = original as GameObject ?? (original as Component)?.gameObject
                ?? throw new NotSupportedException("Instantiate takes a GameObject or a Component");
            var map = new Dictionary<Object, Object>();
            GameObject copy = CloneTree(source, map);
            copy.name = source.name + "(Clone)";
            foreach (var pair in map.ToArray())
                if (pair.Key is Component c) CopyFields(c, (Component)pair.Value, map);
            copy.transform.SetParent(parent, false);   // wakes the copy when it is active
            return (T)map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name);
            copy.SetActive(source.activeSelf);
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (var c in source.m_components.Skip(1))
            {
                var clone = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(clone);
                map[c] = clone;
            }
            foreach (var child in source.transform.m_children)
                CloneTree(child.gameObject, map).transform.AttachTo(copy.transform);
            return copy;
        }

        // Field values are copied down to Behaviour's; references to objects in the copied hierarchy
        // are remapped. Delegates and events stay as the new instance made them.
        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != typeof(Component) && t != typeof(Object); t = t.BaseType)
            {
                // Unity's Instantiate copies only serialized fields, so private fields without
                // SerializeField and fields of types Unity cannot serialize keep their initial
                // values in a real copy; this stub copies every field it reaches apart from the
                // ones skipped below.
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (typeof(Delegate).IsAssignableFrom(f.FieldType) || typeof(Events.UnityEventBase).IsAssignableFrom(f.FieldType)
                        || f.Name is "m_parent" or "m_children" or "m_awoken") continue;
                    object value = f.GetValue(from);
                    if (value is Object o && map.TryGetValue(o, out var mapped)) value = mapped;
                    f.SetValue(to, value);
                }
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new();
        private bool _activeSelf = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            Attach(new RectTransform());
        }

        /// <summary>Always a RectTransform in this stand-in.</summary>
        public Transform transform => (Transform)m_components[0];
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.m_parent is null || transform.m_parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Unity also calls OnEnable on activation and OnDisable on deactivation; this stub only
        /// flips the flag and, on activation, runs Awake.
        /// </summary>
        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            if (value && activeInHierarchy) WakeTree();
        }

        // Calls Awake on every behaviour in the subtree that is active and has not woken yet.
        internal void WakeTree()
        {
            foreach (var c in m_components.ToArray())
                if (c is MonoBehaviour mb && !mb.m_destroyed) mb.TryAwake();
            foreach (var child in transform.m_children.ToArray())
                if (child.gameObject.activeSelf) child.gameObject.WakeTree();
        }

        internal void Attach(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type)) return transform;
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(req.m_Type0) == null) AddComponent(req.m_Type0);
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is MonoBehaviour mb && activeInHierarchy) mb.TryAwake();
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in m_components)
                if (!c.m_destroyed && c is T t) return t;
            return default;
        }

        public Component GetComponent(Type type) =>
            m_components.FirstOrDefault(c => !c.m_destroyed && type.IsInstanceOfType(c));

        public T[] GetComponents<T>() => m_components.Where(c => !c.m_destroyed).OfType<T>().ToArray();

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t is not null; t = t.m_parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            T found = GetComponent<T>();
            if (found != null) return found;
            foreach (var child in transform.m_children)
            {
                found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        /// <summary>
        /// Unity calls OnDisable and OnDestroy on the behaviours it destroys; this stub only marks
        /// the objects as destroyed, so neither message ever runs.
        /// </summary>
        internal override void DestroyNow()
        {
            transform.m_parent?.m_children.Remove(transform);
            transform.m_parent = null;
            DestroyTree();
        }

        private void DestroyTree()
        {
            m_destroyed = true;
            foreach (var c in m_components) c.m_destroyed = true;
            foreach (var child in transform.m_children) child.gameObject.DestroyTree();
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();

        internal override void DestroyNow()
        {
            if (this is Transform) return;   // a Transform goes only with its GameObject
            m_gameObject.m_components.Remove(this);
            m_destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled in Unity calls OnEnable or OnDisable; here it is a plain flag, and it
        /// only gates Update in Engine.Step.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && !m_destroyed && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken;

        internal void TryAwake()
        {
            if (m_awoken) return;
            m_awoken = true;
            Engine.Call(this, "Awake");
        }

        /// <summary>
        /// Unity refuses to start a coroutine on an inactive GameObject and logs an error; this
        /// stub starts it anyway and runs it at once up to its first yield.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.m_done = true; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_owner;
        internal IEnumerator m_routine;
        internal float m_resumeAt;
        internal int m_resumeFrame;
        internal bool m_done;
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, inactive ones and assets included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            Object.s_live.Where(o => !o.m_destroyed).OfType<T>().ToArray();
    }

    /// <summary>
    /// The stand-in's player loop (not a Unity API): the host calls Step once a frame. It advances
    /// Time, calls Update on every active behaviour, resumes coroutines, ends the frame's input and
    /// carries out the frame's Destroy calls.
    /// </summary>
    public static class Engine
    {
        private static readonly List<Coroutine> s_coroutines = new();
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new();

        public static void Step(float deltaTime = 1f / 60f)
        {
            Time.Advance(deltaTime);
            foreach (var b in Object.s_live.OfType<MonoBehaviour>().ToArray())
                if (b.m_awoken && b.isActiveAndEnabled) Call(b, "Update");
            foreach (var c in s_coroutines.ToArray())
            {
                // Unity also stops a behaviour's coroutines when its GameObject is deactivated;
                // here a coroutine stops only when it ends, is stopped, or its owner is destroyed.
                if (c.m_done || c.m_owner == null) { s_coroutines.Remove(c); continue; }
                if (Time.frameCount >= c.m_resumeFrame && Time.time >= c.m_resumeAt) Advance(c);
            }
            Input.EndFrame();
            Object.FlushDestroyed();
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { m_owner = owner, m_routine = routine };
            s_coroutines.Add(c);
            Advance(c);
            return c;
        }

        private static void Advance(Coroutine c)
        {
            if (!c.m_routine.MoveNext()) { c.m_done = true; return; }
            c.m_resumeFrame = Time.frameCount + 1;
            // Unity waits for a yielded Coroutine or nested enumerator to finish; here any yield
            // other than WaitForSeconds simply resumes on the next frame.
            c.m_resumeAt = c.m_routine.Current is WaitForSeconds w ? Time.time + w.m_Seconds : 0f;
        }

        // Unity calls its messages (Awake, Update) by name, whatever their access.
        internal static void Call(MonoBehaviour target, string message)
        {
            var key = (target.GetType(), message);
            if (!s_methods.TryGetValue(key, out var method))
            {
                for (Type t = target.GetType(); method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                s_methods[key] = method;
            }
            try
            {
                method?.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Console.Error.WriteLine($"{message} of {target.GetType().Name} on {target.name} threw: {e.InnerException}");
            }
        }
    }
}
