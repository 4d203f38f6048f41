// Stand-in for the Unity engine: Object, GameObject, Component, Behaviour, MonoBehaviour, coroutines and attributes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HeaderAttribute : Attribute
    {
        /// <summary>
        /// The header text is dropped here; Unity's HeaderAttribute keeps it in a public header
        /// field, which the Inspector shows above the field.
        /// </summary>
        public HeaderAttribute(string header)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class MultilineAttribute : Attribute
    {
        public MultilineAttribute(int lines)
        {
        }
    }

    public class Object
    {
        [SerializeField] string m_Name = "";
        internal bool destroyed;

        public virtual string name
        {
            get => m_Name;
            set => m_Name = value;
        }

        public static implicit operator bool(Object o) => !IsNull(o);
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name + " (" + GetType().FullName + ")";

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        // Copies the GameObject hierarchy of original (a GameObject or a component); the copy keeps its local transform.
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)Cloner.Instantiate(original, parent);
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Cloner.Instantiate(original, null);
        }

        // Done at the end of the frame.
        public static void Destroy(Object obj)
        {
            if (!IsNull(obj))
            {
                Lifecycle.destroyQueue.Add(obj);
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;
        readonly RectTransform rectTransform;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            // Every object gets a RectTransform as its transform in this stub, while Unity gives a
            // new GameObject a plain Transform unless a RectTransform is asked for.
            rectTransform = new RectTransform();
            rectTransform.go = this;
            components.Add(rectTransform);
            Lifecycle.roots.Add(this);
        }

        public Transform transform => rectTransform;
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool activeSelf => active;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = rectTransform; t != null; t = t.parentTransform)
                {
                    if (!t.go.active)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (active == value)
            {
                return;
            }
            bool before = activeInHierarchy;
            active = value;
            if (!before && activeInHierarchy)
            {
                Lifecycle.Awaken(this);
            }
            else if (before && !value)
            {
                Lifecycle.StopCoroutinesBelow(this);
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                return rectTransform;
            }
            Component c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            components.Add(c);
            Cloner.FillSerializedFields(c, 0);
            if (c is MonoBehaviour mb)
            {
                Lifecycle.behaviours.Add(mb);
            }
            if (activeInHierarchy)
            {
                Lifecycle.Awaken(c);
            }
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (c is T t)
                {
                    return t;
                }
            }
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return default;
            }
            T found = GetComponent<T>();
            if (found != null)
            {
                return found;
            }
            foreach (Transform child in rectTransform.children)
            {
                if (includeInactive || child.go.active)
                {
                    found = child.go.GetComponentInChildren<T>(includeInactive);
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject go;

        public GameObject gameObject => go;
        public Transform transform => go.transform;

        public override string name
        {
            get => go.name;
            set => go.name = value;
        }

        public T GetComponent<T>() => go.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        [field: SerializeField] public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            Coroutine co = new Coroutine(this, routine);
            Lifecycle.coroutines.Add(co);
            co.Step();
            return co;
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        object waitFor;
        double resumeTime;
        int stepFrame;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal bool Ready
        {
            get
            {
                if (Time.frameCount <= stepFrame)
                {
                    return false;
                }
                if (waitFor is Coroutine inner)
                {
                    return inner.done;
                }
                return Time.timeAsDouble >= resumeTime;
            }
        }

        // Runs the routine until its next yield; a yielded IEnumerator runs nested, a yielded Coroutine is waited for.
        internal void Step()
        {
            waitFor = null;
            stepFrame = Time.frameCount;
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    done = true;
                    return;
                }
                if (!more)
                {
                    stack.Pop();
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested)
                {
                    stack.Push(nested);
                    continue;
                }
                if (y is WaitForSeconds wait)
                {
                    resumeTime = Time.timeAsDouble + wait.seconds - 1e-9;
                }
                else
                {
                    resumeTime = 0;
                    waitFor = y as Coroutine;
                }
                return;
            }
            done = true;
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    // The engine side of the object model: creation order, Awake/Start/Update, coroutines, end-of-frame destroys.
    internal static class Lifecycle
    {
        internal static readonly List<GameObject> roots = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Object> destroyQueue = new List<Object>();
        static readonly Dictionary<Type, MethodInfo[]> messages = new Dictionary<Type, MethodInfo[]>();

        // Awake, Start, Update, OnDestroy (each may be null), found like Unity does: private or public, also on base classes.
        static MethodInfo[] Messages(Type type)
        {
            if (!messages.TryGetValue(type, out MethodInfo[] m))
            {
                // Only Awake, Start, Update and OnDestroy are looked up, so OnEnable, OnDisable,
                // LateUpdate and the other messages Unity sends never run in this stub.
                m = new MethodInfo[] { Find(type, "Awake"), Find(type, "Start"), Find(type, "Update"), Find(type, "OnDestroy") };
                messages[type] = m;
            }
            return m;
        }

        static MethodInfo Find(Type type, string name)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo mi = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (mi != null)
                {
                    return mi;
                }
            }
            return null;
        }

        static void Call(MonoBehaviour mb, MethodInfo mi)
        {
            try
            {
                object result = mi.Invoke(mb, null);
                // Any message that returns an IEnumerator is started as a coroutine here, Awake
                // and Update included; Unity runs Start that way but not Awake or Update.
                if (result is IEnumerator routine)
                {
                    mb.StartCoroutine(routine);
                }
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        internal static void Awaken(Component c)
        {
            if (c is MonoBehaviour mb && !mb.awoken && !mb.destroyed)
            {
                mb.awoken = true;
                MethodInfo awake = Messages(mb.GetType())[0];
                if (awake != null)
                {
                    Call(mb, awake);
                }
            }
        }

        // Awake for every component that has not had it, in this object and its active children.
        internal static void Awaken(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
            {
                if (go.active)
                {
                    Awaken(c);
                }
            }
            foreach (Transform child in go.transform.children.ToArray())
            {
                if (child.go.active && go.activeInHierarchy)
                {
                    Awaken(child.go);
                }
            }
        }

        internal static void StopCoroutinesBelow(GameObject go)
        {
            coroutines.RemoveAll(co =>
            {
                for (Transform t = co.owner.go.transform; t != null; t = t.parentTransform)
                {
                    if (t.go == go)
                    {
                        co.done = true;
                        return true;
                    }
                }
                return false;
            });
        }

        internal static bool Runs(MonoBehaviour mb) => !mb.destroyed && mb.enabled && mb.go.activeInHierarchy;

        internal static void StartAndUpdate()
        {
            // Start, also for behaviours that become ready during another's Start.
            bool any = true;
            while (any)
            {
                any = false;
                foreach (MonoBehaviour mb in behaviours.ToArray())
                {
                    if (!mb.started && mb.awoken && Runs(mb))
                    {
                        mb.started = true;
                        any = true;
                        MethodInfo start = Messages(mb.GetType())[1];
                        if (start != null)
                        {
                            Call(mb, start);
                        }
                    }
                }
            }
            behaviours.RemoveAll(mb => mb.destroyed);
            foreach (MonoBehaviour mb in behaviours.ToArray())
            {
                MethodInfo update = Messages(mb.GetType())[2];
                if (update != null && mb.started && Runs(mb))
                {
                    Call(mb, update);
                }
            }
        }

        internal static void StepCoroutines()
        {
            foreach (Coroutine co in coroutines.ToArray())
            {
                if (!co.done && co.owner.destroyed)
                {
                    co.done = true;
                }
                if (!co.done && co.Ready)
                {
                    co.Step();
                }
            }
            coroutines.RemoveAll(co => co.done);
        }

        internal static void DestroyQueued()
        {
            while (destroyQueue.Count > 0)
            {
                Object[] queue = destroyQueue.ToArray();
                destroyQueue.Clear();
                foreach (Object obj in queue)
                {
                    DestroyNow(obj);
                }
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed)
            {
                return;
            }
            if (obj is GameObject go)
            {
                go.transform.Detach();
                roots.Remove(go);
                MarkDestroyed(go);
            }
            else if (obj is Component c && !(c is Transform))
            {
                Destroyed(c);
                c.destroyed = true;
                c.go.components.Remove(c);
            }
            else
            {
                // A Transform is only flagged destroyed, so it compares equal to null while its
                // object lives on; Unity refuses to destroy a Transform and logs an error instead.
                obj.destroyed = true;
            }
        }

        static void MarkDestroyed(GameObject go)
        {
            go.destroyed = true;
            foreach (Component c in go.components)
            {
                Destroyed(c);
                c.destroyed = true;
            }
            foreach (Transform child in go.transform.children)
            {
                MarkDestroyed(child.go);
            }
        }

        // OnDestroy for a behaviour that had its Awake.
        static void Destroyed(Component c)
        {
            if (c is MonoBehaviour mb && mb.awoken && !mb.destroyed)
            {
                MethodInfo onDestroy = Messages(mb.GetType())[3];
                if (onDestroy != null)
                {
                    Call(mb, onDestroy);
                }
            }
        }

        internal static void DestroyAll()
        {
            foreach (GameObject go in roots.ToArray())
            {
                DestroyNow(go);
            }
            roots.Clear();
            behaviours.Clear();
            coroutines.Clear();
            destroyQueue.Clear();
        }
    }
}
