// Engine stand-in: what the engine's serializer does to a component's fields (editor placeholders, copies on Instantiate).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class Serializer
    {
        static readonly Assembly engine = typeof(Object).Assembly;
        /// <summary>What the editor holds where a field names an abstract engine type.</summary>
        static readonly Dictionary<Type, Type> concrete = new Dictionary<Type, Type>
        {
            { typeof(Renderer), typeof(MeshRenderer) },
            { typeof(Collider), typeof(BoxCollider) },
            { typeof(UI.Graphic), typeof(UI.Image) },
            { typeof(UI.MaskableGraphic), typeof(UI.Image) },
            { typeof(TMPro.TMP_Text), typeof(TMPro.TextMeshProUGUI) }
        };

        public static void SetConcreteType(Type abstractType, Type concreteType)
        {
            concrete[abstractType] = concreteType;
        }

        public static Type ConcreteType(Type type)
        {
            return concrete.TryGetValue(type, out Type c) ? c : type;
        }

        static IEnumerable<FieldInfo> Fields(Type type)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    yield return f;
                }
            }
        }

        static bool Serialized(FieldInfo f)
        {
            return !f.IsInitOnly && !f.IsNotSerialized
                && (f.IsPublic || f.IsDefined(typeof(SerializeField), true));
        }

        /// <summary>
        /// Each serialized field that the editor would have assigned and that is still empty gets a blank child holding it;
        /// empty strings, arrays, lists and serializable classes are made as the serializer makes them.
        /// </summary>
        public static void FillPlaceholders(Component c)
        {
            if (c.destroyed || c.GetType().Assembly == engine)
            {
                return;
            }
            foreach (FieldInfo f in Fields(c.GetType()).Where(Serialized))
            {
                // In Unity an object reference field that was never assigned in the editor stays
                // equal to null; this stub fills it with a blank child named after the field, so
                // game code that reads it finds an object.
                if (f.GetValue(c) == null)
                {
                    object value = Placeholder(c, f.FieldType, f.Name, 0);
                    if (value != null)
                    {
                        f.SetValue(c, value);
                    }
                }
            }
        }

        static object Placeholder(Component owner, Type type, string name, int depth)
        {
            if (type == typeof(string))
            {
                return "";
            }
            if (type == typeof(GameObject))
            {
                return Child(owner, name).gameObject;
            }
            if (typeof(Transform).IsAssignableFrom(type))
            {
                return Child(owner, name);
            }
            if (typeof(Component).IsAssignableFrom(type))
            {
                Type made = ConcreteType(type);
                if (made.Assembly != engine || made.IsAbstract)
                {
                    return null;
                }
                GameObject holder = Child(owner, name).gameObject;
                return holder.GetComponent(type) ?? holder.AddComponent(made);
            }
            if (type.IsArray)
            {
                return Array.CreateInstance(type.GetElementType(), 0);
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                return Activator.CreateInstance(type);
            }
            if (depth < 7 && SerializableClass(type))
            {
                object value = Activator.CreateInstance(type);
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Where(Serialized))
                {
                    if (f.GetValue(value) == null && !typeof(Object).IsAssignableFrom(f.FieldType))
                    {
                        f.SetValue(value, Placeholder(owner, f.FieldType, f.Name, depth + 1));
                    }
                }
                return value;
            }
            return null;
        }

        /// <summary>The object of the field's name below the owner, as the editor would have put it there; made if missing.</summary>
        static Transform Child(Component owner, string name)
        {
            Transform existing = owner.transform.Find(name);
            if (existing != null)
            {
                return existing;
            }
            GameObject child = new GameObject(name);
            child.transform.SetParent(owner.transform, false);
            return child.transform;
        }

        /// <summary>Copies what Instantiate copies from a component to its clone; references inside the cloned tree point at the clones.</summary>
        public static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            if (from is Transform)
            {
                return;
            }
            bool native = from.GetType().Assembly == engine;
            if (from is Behaviour b)
            {
                ((Behaviour)to).enabled = b.enabled;
            }
            foreach (FieldInfo f in Fields(from.GetType()))
            {
                if (f.IsInitOnly || f.IsStatic || f.DeclaringType == typeof(Behaviour) || f.DeclaringType == typeof(Component))
                {
                    continue;
                }
                Type t = f.FieldType;
                if (native ? t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || t.IsArray : Serialized(f) && Copyable(t))
                {
                    f.SetValue(to, Copy(f.GetValue(from), map, 0));
                }
            }
        }

        static bool Copyable(Type t)
        {
            return t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || t.IsArray
                || t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)
                || SerializableClass(t);
        }

        /// <summary>A [Serializable] class of the game's own, which the serializer stores by value.</summary>
        static bool SerializableClass(Type t)
        {
            return t.IsClass && t.IsSerializable && !typeof(Object).IsAssignableFrom(t) && !typeof(Delegate).IsAssignableFrom(t)
                && t.Assembly != typeof(object).Assembly && t.GetConstructor(Type.EmptyTypes) != null;
        }

        static object Copy(object value, Dictionary<Object, Object> map, int depth)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out Object clone) ? clone : o;
                case string _:
                    return value;
                case Array array:
                    Array copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++)
                    {
                        copy.SetValue(Copy(array.GetValue(i), map, depth + 1), i);
                    }
                    return copy;
            }
            Type type = value.GetType();
            if (type.IsValueType || depth > 7 || typeof(Delegate).IsAssignableFrom(type))
            {
                return value;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList list = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value)
                {
                    list.Add(Copy(item, map, depth + 1));
                }
                return list;
            }
            if (SerializableClass(type))
            {
                object copy = Activator.CreateInstance(type);
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (!f.IsInitOnly)
                    {
                        f.SetValue(copy, Copy(f.GetValue(value), map, depth + 1));
                    }
                }
                return copy;
            }
            return value;
        }
    }
}
