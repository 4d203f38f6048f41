// Stand-in for the Unity engine: what Unity's serializer does for components (filling serialized fields, Instantiate's copy).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Events;

namespace UnityEngine
{
    internal static class Cloner
    {
        /// <summary>
        /// Nested plain classes are filled and copied only down to this depth, and deeper ones come
        /// out null in a copy; Unity's serializer stops at a depth of 10.
        /// </summary>
        const int MaxDepth = 7;
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        // Public or [SerializeField] instance fields of a serializable type, not [NonSerialized], static or readonly.
        static FieldInfo[] SerializedFields(Type type)
        {
            lock (fieldCache)
            {
                if (fieldCache.TryGetValue(type, out FieldInfo[] cached))
                {
                    return cached;
                }
                List<FieldInfo> list = new List<FieldInfo>();
                for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && IsSerializable(f.FieldType))
                        {
                            list.Add(f);
                        }
                    }
                }
                FieldInfo[] result = list.ToArray();
                fieldCache[type] = result;
                return result;
            }
        }

        static bool IsSerializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || typeof(UnityEventBase).IsAssignableFrom(t))
            {
                return true;
            }
            if (t.IsArray)
            {
                return t.GetArrayRank() == 1 && IsSerializable(t.GetElementType());
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                return IsSerializable(t.GetGenericArguments()[0]);
            }
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsAbstract || t.IsInterface || t.IsPointer || t.IsGenericType)
            {
                return false;
            }
            string ns = t.Namespace ?? "";
            if (ns == "System" || ns.StartsWith("System.", StringComparison.Ordinal))
            {
                return false;
            }
            return t.IsDefined(typeof(SerializableAttribute), false);
        }

        static bool IsPlainClass(Type t) => t.IsClass && t != typeof(string) && !t.IsArray && !typeof(Object).IsAssignableFrom(t) && !(t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>));

        // Gives null serialized fields the empty values that Unity's serializer would (never Object references).
        internal static void FillSerializedFields(object target, int depth)
        {
            foreach (FieldInfo f in SerializedFields(target.GetType()))
            {
                Type t = f.FieldType;
                object value = f.GetValue(target);
                if (value == null)
                {
                    if (t == typeof(string))
                    {
                        value = "";
                    }
                    else if (t.IsArray)
                    {
                        value = Array.CreateInstance(t.GetElementType(), 0);
                    }
                    else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
                    {
                        value = Activator.CreateInstance(t);
                    }
                    else if (IsPlainClass(t) && depth < MaxDepth && t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                    {
                        value = Activator.CreateInstance(t, true);
                    }
                    if (value != null)
                    {
                        f.SetValue(target, value);
                    }
                }
                if (value != null && IsPlainClass(t) && !(value is UnityEventBase) && depth < MaxDepth)
                {
                    FillSerializedFields(value, depth + 1);
                }
            }
        }

        internal static Object Instantiate(Object original, Transform parent)
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            // Only a GameObject or a Component can be copied here, so any other Object, such as a
            // ScriptableObject, throws the same exception as null, whereas Unity's Instantiate
            // clones any Object.
            if (source == null)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            List<Component> sources = new List<Component>();
            GameObject root = CreateCopy(source, null, map, sources);
            root.name = source.name + "(Clone)";
            foreach (Component c in sources)
            {
                CopyFields(c, map[c], map, 0);
            }
            root.active = source.active;
            if (parent != null)
            {
                root.transform.SetParent(parent, false);
            }
            else if (root.activeInHierarchy)
            {
                Lifecycle.Awaken(root);
            }
            return map[original];
        }

        static GameObject CreateCopy(GameObject source, Transform parent, Dictionary<Object, Object> map, List<Component> sources)
        {
            GameObject copy = new GameObject(source.name);
            copy.tag = source.tag;
            copy.layer = source.layer;
            // The root stays inactive until its fields are copied, so that no Awake runs early.
            copy.active = parent == null ? false : source.active;
            if (parent != null)
            {
                copy.transform.SetParent(parent, false);
            }
            map[source] = copy;
            foreach (Component c in source.components)
            {
                Component cc;
                if (c is Transform)
                {
                    cc = copy.transform;
                }
                else
                {
                    cc = (Component)Activator.CreateInstance(c.GetType(), true);
                    cc.go = copy;
                    copy.components.Add(cc);
                    if (cc is MonoBehaviour mb)
                    {
                        Lifecycle.behaviours.Add(mb);
                    }
                }
                map[c] = cc;
                sources.Add(c);
            }
            foreach (Transform child in source.transform.children)
            {
                CreateCopy(child.go, copy.transform, map, sources);
            }
            return copy;
        }

        static void CopyFields(object from, object to, Dictionary<Object, Object> map, int depth)
        {
            foreach (FieldInfo f in SerializedFields(from.GetType()))
            {
                f.SetValue(to, CopyValue(f.GetValue(from), map, depth));
            }
        }

        static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
        {
            if (value == null || value is string || value.GetType().IsValueType)
            {
                return value;
            }
            if (value is Object o)
            {
                return map.TryGetValue(o, out Object copy) ? copy : o;
            }
            if (value is Array array)
            {
                Array result = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    result.SetValue(CopyValue(array.GetValue(i), map, depth), i);
                }
                return result;
            }
            if (value is IList list)
            {
                IList result = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list)
                {
                    result.Add(CopyValue(item, map, depth));
                }
                return result;
            }
            if (value is UnityEventBase e)
            {
                UnityEventBase result = (UnityEventBase)Activator.CreateInstance(value.GetType(), true);
                // Every listener in the list is copied, unlike Unity, where Instantiate carries
                // over only persistent listeners and drops those added with AddListener at run
                // time.
                foreach (Delegate d in e.listeners)
                {
                    // A listener on an object inside the copied hierarchy is bound to its copy.
                    if (d.Target is Object target && map.TryGetValue(target, out Object copy))
                    {
                        result.listeners.Add(Delegate.CreateDelegate(d.GetType(), copy, d.Method));
                    }
                    else
                    {
                        result.listeners.Add(d);
                    }
                }
                return result;
            }
            if (depth >= MaxDepth)
            {
                return null;
            }
            Type t = value.GetType();
            object obj = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);
            CopyFields(value, obj, map, depth + 1);
            return obj;
        }
    }
}
