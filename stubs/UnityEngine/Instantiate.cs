// Stand-in for Unity's Object.Instantiate copy: a hierarchy is copied with its components the way Unity's
// serializer does it (engine components copy their whole state; script components copy public and
// [SerializeField] fields of serializable types, deep for lists, arrays and [Serializable] classes, and
// references to objects inside the copied hierarchy point to their copies).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    // Instantiate: copies a hierarchy (or a single asset object) the way Unity's serializer does.
    internal static class Cloner
    {
        internal static Object CloneHierarchy(Object original, Transform parent, Vector3 pos, Quaternion rot, bool world)
        {
            GameObject srcRoot = original as GameObject ?? ((Component)original).gameObject;
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject root = CopyObjects(srcRoot.transform, map);
            root.name = srcRoot.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component src && !(src is Transform))
                {
                    CopyFields(src, pair.Value, map);
                }
            }
            Transform rt = root.m_Transform;
            if (parent != null)
            {
                rt.m_Parent = parent;
                parent.m_Children.Add(rt);
            }
            if (world)
            {
                rt.position = pos;
                rt.rotation = rot;
            }
            else
            {
                rt.LocalPos = pos;
                rt.m_LocalRotation = rot;
            }
            if (root.activeInHierarchy)
            {
                GameObject.ActivationChanged(rt, true, true);
            }
            return map[original];
        }

        private static GameObject CopyObjects(Transform src, Dictionary<Object, Object> map)
        {
            GameObject sgo = src.m_GameObject;
            GameObject go = new GameObject(sgo.name);
            go.m_ActiveSelf = sgo.m_ActiveSelf;
            go.tag = sgo.tag;
            go.layer = sgo.layer;
            if (src is RectTransform srt)
            {
                RectTransform rt = (RectTransform)go.AddComponent(typeof(RectTransform));
                rt.m_AnchorMin = srt.m_AnchorMin;
                rt.m_AnchorMax = srt.m_AnchorMax;
                rt.m_SizeDelta = srt.m_SizeDelta;
                rt.m_Pivot = srt.m_Pivot;
                rt.m_AnchoredPosition = srt.m_AnchoredPosition;
            }
            Transform t = go.m_Transform;
            t.m_LocalPosition = src.m_LocalPosition;
            t.m_LocalRotation = src.m_LocalRotation;
            t.m_LocalScale = src.m_LocalScale;
            map[sgo] = go;
            map[src] = t;
            foreach (Component sc in sgo.m_Components)
            {
                if (sc is Transform)
                {
                    continue;
                }
                Component c = (Component)Activator.CreateInstance(sc.GetType(), true);
                go.AttachComponent(c);
                map[sc] = c;
            }
            foreach (Transform child in src.m_Children)
            {
                Transform ct = CopyObjects(child, map).m_Transform;
                ct.m_Parent = t;
                t.m_Children.Add(ct);
            }
            return go;
        }

        internal static Object CloneAsset(Object original)
        {
            Object copy;
            if (original.GetType().Assembly == typeof(Object).Assembly)
            {
                copy = original.ShallowCopy();
            }
            else
            {
                copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, new Dictionary<Object, Object>());
                EngineLoop.Call(copy, MagicMethod.Awake);
                EngineLoop.Call(copy, MagicMethod.OnEnable);
            }
            copy.name = original.name + "(Clone)";
            return copy;
        }

        private static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();

        // Engine stand-in types copy all their own state; script types copy their serialized fields only.
        private static FieldInfo[] FieldsOf(Type type)
        {
            if (s_Fields.TryGetValue(type, out FieldInfo[] cached))
            {
                return cached;
            }
            List<FieldInfo> list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                bool engine = t.Assembly == typeof(Object).Assembly;
                if (t == typeof(Object) || t == typeof(Component) || t == typeof(MonoBehaviour))
                {
                    continue;
                }
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (engine ? !f.IsInitOnly : IsSerialized(f))
                    {
                        list.Add(f);
                    }
                }
            }
            cached = list.ToArray();
            s_Fields[type] = cached;
            return cached;
        }

        private static bool IsSerialized(FieldInfo f)
        {
            if (f.IsInitOnly || f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false))
            {
                return false;
            }
            if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null)
            {
                return false;
            }
            return IsSerializableType(f.FieldType);
        }

        private static bool IsSerializableType(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t))
            {
                return true;
            }
            if (t.IsArray)
            {
                // An array of arrays or a List of Lists also passes this check, because the
                // element type is tested by the same recursion; Unity's serializer skips fields of
                // such nested container types.
                return t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType());
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                return IsSerializableType(t.GetGenericArguments()[0]);
            }
            if (t.Assembly == typeof(Object).Assembly && t.IsValueType)
            {
                return true;
            }
            return !t.IsAbstract && !t.IsGenericType && t.Assembly != typeof(object).Assembly && t.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(t);
        }

        private static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in FieldsOf(src.GetType()))
            {
                f.SetValue(dst, CopyValue(f.GetValue(src), map));
            }
        }

        private static object CopyValue(object v, Dictionary<Object, Object> map)
        {
            // A null list, array or [Serializable] class field stays null on the copy here;
            // Unity's serializer does not keep null for these, and gives the copy an empty array
            // or list or a new default instance.
            if (v == null)
            {
                return null;
            }
            if (v is Object o)
            {
                return map.TryGetValue(o, out Object mapped) ? mapped : o;
            }
            Type t = v.GetType();
            // Unity keeps persistent listeners, the ones stored in the event's serialized data, on
            // the copy; here the copy is a fresh event with no listeners of any kind.
            if (v is Events.UnityEventBase)
            {
                // Runtime listeners are not serialized, so the copy starts without them.
                return Activator.CreateInstance(t);
            }
            if (t.IsPrimitive || t.IsEnum || v is string || (t.IsValueType && t.Assembly == typeof(Object).Assembly))
            {
                return v;
            }
            if (v is Array arr)
            {
                Array copy = Array.CreateInstance(t.GetElementType(), arr.Length);
                for (int i = 0; i < arr.Length; i++)
                {
                    copy.SetValue(CopyValue(arr.GetValue(i), map), i);
                }
                return copy;
            }
            if (v is IList list && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList copy = (IList)Activator.CreateInstance(t);
                foreach (object item in list)
                {
                    copy.Add(CopyValue(item, map));
                }
                return copy;
            }
            if (t.Assembly == typeof(Object).Assembly)
            {
                return v;
            }
            if (t.IsDefined(typeof(SerializableAttribute), false) && !(v is Delegate))
            {
                // The copy is made from the value's runtime type; Unity writes a plain
                // serializable field by its declared type, so a subclass instance held in a
                // base-class field comes back as the base class there.
                object copy = Activator.CreateInstance(t, true);
                CopyFields(v, copy, map);
                return copy;
            }
            return null;
        }
    }
}
