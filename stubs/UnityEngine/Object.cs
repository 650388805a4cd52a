// Stand-in for Unity's object model (UnityEngine.Object, GameObject, Component, Behaviour, MonoBehaviour,
// ScriptableObject): a live-object registry, components with Awake/OnEnable/OnDisable/OnDestroy run as in
// Unity, activation, end-of-frame Destroy, destroyed objects comparing equal to null, Instantiate (the copy
// itself is in Instantiate.cs), FindObjectOfType(s) and the SerializeField attribute.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> s_All = new List<Object>();
        private static int s_NextId;

        private int m_InstanceID;
        private string m_Name = "";
        internal bool m_Destroyed;

        public Object()
        {
            m_InstanceID = ++s_NextId;
            s_All.Add(this);
        }

        public string name
        {
            get { return GetName(); }
            set { SetName(value); }
        }

        internal virtual string GetName() => m_Name;
        internal virtual void SetName(string value) => m_Name = value ?? "";

        public int GetInstanceID() => m_InstanceID;

        public override int GetHashCode() => m_InstanceID;

        public override bool Equals(object other)
        {
            if (other != null && !(other is Object))
            {
                return false;
            }
            return Same(this, other as Object);
        }

        public override string ToString() => m_Destroyed ? "null" : name + " (" + GetType().FullName + ")";

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_Destroyed;

        private static bool Same(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn)
            {
                return an && bn;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator ==(Object x, Object y) => Same(x, y);
        public static bool operator !=(Object x, Object y) => !Same(x, y);

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (!IsNull(obj))
            {
                EngineLoop.QueueDestroy(obj, Time.time + t);
            }
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!IsNull(obj))
            {
                obj.DestroyNow();
                s_All.RemoveAll(o => o.m_Destroyed);
            }
        }

        // Objects survive a scene load with it; the stand-in loads no scenes, so every object already survives.
        public static void DontDestroyOnLoad(Object target)
        {
        }

        // A registered shallow copy with its own id (Instantiate of an engine asset such as a Material or Texture2D).
        internal virtual Object ShallowCopy()
        {
            Object copy = (Object)MemberwiseClone();
            copy.m_InstanceID = ++s_NextId;
            s_All.Add(copy);
            return copy;
        }

        // Marks this object (and what it owns) destroyed, running OnDisable/OnDestroy first.
        internal virtual void DestroyNow()
        {
            m_Destroyed = true;
        }

        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));

        private static Object FindObjectOfType(Type type)
        {
            for (int i = 0; i < s_All.Count; i++)
            {
                if (type.IsInstanceOfType(s_All[i]) && IsLoadedAndActive(s_All[i]))
                {
                    return s_All[i];
                }
            }
            return null;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => Array.ConvertAll(FindObjectsOfType(typeof(T)), o => (T)o);

        private static Object[] FindObjectsOfType(Type type)
        {
            List<Object> found = new List<Object>();
            for (int i = 0; i < s_All.Count; i++)
            {
                if (type.IsInstanceOfType(s_All[i]) && IsLoadedAndActive(s_All[i]))
                {
                    found.Add(s_All[i]);
                }
            }
            return found.ToArray();
        }

        // FindObjectOfType(s) skips destroyed objects and objects that are not active in the hierarchy.
        private static bool IsLoadedAndActive(Object o)
        {
            if (o.m_Destroyed)
            {
                return false;
            }
            if (o is GameObject go)
            {
                return go.activeInHierarchy;
            }
            if (o is Component c)
            {
                return c.gameObject.activeInHierarchy;
            }
            return true;
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Instantiate((Object)original, parent, worldPositionStays);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instantiate((Object)original, position, rotation, null);

        private static Object Instantiate(Object original, Transform parent, bool worldPositionStays)
        {
            Transform src = SourceTransform(original);
            if (src == null)
            {
                return Cloner.CloneAsset(original);
            }
            if (worldPositionStays || parent == null)
            {
                return Cloner.CloneHierarchy(original, parent, src.position, src.rotation, true);
            }
            return Cloner.CloneHierarchy(original, parent, src.localPosition, src.localRotation, false);
        }

        private static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
        {
            if (SourceTransform(original) == null)
            {
                return Cloner.CloneAsset(original);
            }
            return Cloner.CloneHierarchy(original, parent, position, rotation, true);
        }

        private static Transform SourceTransform(Object original)
        {
            if (IsNull(original))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            return (original as GameObject)?.transform ?? (original as Component)?.transform;
        }
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.transform;

        internal override string GetName() => m_GameObject != null ? m_GameObject.name : base.GetName();

        internal override void SetName(string value)
        {
            if (m_GameObject != null)
            {
                m_GameObject.name = value;
            }
            else
            {
                base.SetName(value);
            }
        }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();

        internal override void DestroyNow()
        {
            if (m_Destroyed)
            {
                return;
            }
            if (this is Transform && m_GameObject != null && !m_GameObject.m_Destroyed)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return;
            }
            if (this is MonoBehaviour mb && m_GameObject != null && m_GameObject.activeInHierarchy)
            {
                mb.CallDisable();
            }
            if (this is MonoBehaviour mb2 && mb2.m_Awoken)
            {
                mb2.m_Coroutines.Clear();
                EngineLoop.Call(mb2, MagicMethod.OnDestroy);
            }
            base.DestroyNow();
            m_GameObject?.m_Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;

        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                if (m_Enabled == value)
                {
                    return;
                }
                m_Enabled = value;
                if (this is MonoBehaviour mb && m_GameObject != null && m_GameObject.activeInHierarchy && mb.m_Awoken)
                {
                    if (value)
                    {
                        mb.CallEnable();
                    }
                    else
                    {
                        mb.CallDisable();
                    }
                }
            }
        }

        public bool isActiveAndEnabled => m_Enabled && m_GameObject != null && m_GameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken;
        internal bool m_Started;
        internal bool m_EnableCalled;
        internal readonly List<Coroutine> m_Coroutines = new List<Coroutine>();

        internal void CallAwake()
        {
            if (!m_Awoken && !m_Destroyed)
            {
                m_Awoken = true;
                EngineLoop.Call(this, MagicMethod.Awake);
            }
        }

        internal void CallEnable()
        {
            if (!m_EnableCalled && m_Enabled && !m_Destroyed)
            {
                m_EnableCalled = true;
                EngineLoop.Call(this, MagicMethod.OnEnable);
            }
        }

        internal void CallDisable()
        {
            if (m_EnableCalled)
            {
                m_EnableCalled = false;
                EngineLoop.Call(this, MagicMethod.OnDisable);
            }
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }
            if (m_GameObject == null || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            Coroutine c = new Coroutine(this, routine);
            m_Coroutines.Add(c);
            c.Step();
            return c;
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in m_Coroutines)
            {
                c.m_Done = true;
            }
            m_Coroutines.Clear();
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        /// <summary>
        /// Only Awake and OnEnable run here, and a later Destroy just marks the instance destroyed,
        /// while Unity also calls OnDisable and OnDestroy on a destroyed ScriptableObject.
        /// </summary>
        private static ScriptableObject CreateInstance(Type type)
        {
            ScriptableObject so = (ScriptableObject)Activator.CreateInstance(type, true);
            EngineLoop.Call(so, MagicMethod.Awake);
            EngineLoop.Call(so, MagicMethod.OnEnable);
            return so;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true;
        private string m_Tag = "Untagged";

        public GameObject(string name)
        {
            this.name = name;
            m_Transform = new Transform();
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components)
            {
                AddComponent(t);
            }
        }

        public Transform transform => m_Transform;

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed || !m_ActiveSelf)
                {
                    return false;
                }
                Transform p = m_Transform.m_Parent;
                return p == null || p.m_GameObject.activeInHierarchy;
            }
        }

        public string tag
        {
            get { return m_Tag; }
            // Any string is accepted here and null becomes "Untagged", while Unity throws when the
            // tag is not defined in the tag manager.
            set { m_Tag = value ?? "Untagged"; }
        }

        /// <summary>
        /// Any int is stored here, while Unity accepts only layers 0 to 31 and logs an error for
        /// others.
        /// </summary>
        public int layer { get; set; }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value || m_Destroyed)
            {
                return;
            }
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            if (was != activeInHierarchy)
            {
                ActivationChanged(m_Transform, !was, true);
            }
        }

        // Runs Awake/OnEnable (activate) or OnDisable (deactivate) through a subtree whose activeInHierarchy changed.
        internal static void ActivationChanged(Transform t, bool activate, bool root)
        {
            GameObject go = t.m_GameObject;
            if ((!root && !go.m_ActiveSelf) || go.m_Destroyed)
            {
                return;
            }
            foreach (Component c in go.m_Components.ToArray())
            {
                if (c is MonoBehaviour mb && !mb.m_Destroyed)
                {
                    if (activate)
                    {
                        mb.CallAwake();
                        if (go.activeInHierarchy)
                        {
                            mb.CallEnable();
                        }
                    }
                    else
                    {
                        mb.CallDisable();
                        mb.StopAllCoroutines();
                    }
                }
            }
            foreach (Transform child in t.m_Children.ToArray())
            {
                ActivationChanged(child, activate, false);
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (m_Destroyed)
            {
                throw new MissingReferenceException("The object of type 'GameObject' has been destroyed but you are still trying to access it.");
            }
            if (componentType == typeof(Transform))
            {
                return m_Transform;
            }
            if (componentType == typeof(RectTransform))
            {
                return m_Transform as RectTransform ?? ReplaceTransform();
            }
            Component c = (Component)Activator.CreateInstance(componentType, true);
            AttachComponent(c);
            if (c is MonoBehaviour mb && activeInHierarchy)
            {
                mb.CallAwake();
                if (activeInHierarchy)
                {
                    mb.CallEnable();
                }
            }
            return c;
        }

        internal void AttachComponent(Component c)
        {
            c.m_GameObject = this;
            m_Components.Add(c);
            if (c is MonoBehaviour mb)
            {
                EngineLoop.s_Behaviours.Add(mb);
            }
        }

        // Adding a RectTransform replaces the plain Transform, keeping its place in the hierarchy.
        private RectTransform ReplaceTransform()
        {
            Transform old = m_Transform;
            RectTransform rt = new RectTransform();
            rt.m_GameObject = this;
            rt.m_LocalRotation = old.m_LocalRotation;
            rt.m_LocalScale = old.m_LocalScale;
            rt.m_Parent = old.m_Parent;
            if (old.m_Parent != null)
            {
                old.m_Parent.m_Children[old.m_Parent.m_Children.IndexOf(old)] = rt;
            }
            rt.m_Children.AddRange(old.m_Children);
            foreach (Transform child in rt.m_Children)
            {
                child.m_Parent = rt;
            }
            m_Components[m_Components.IndexOf(old)] = rt;
            m_Transform = rt;
            rt.LocalPos = old.m_LocalPosition;
            old.m_GameObject = null;
            old.m_Destroyed = true;
            s_All.Remove(old);
            return rt;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components)
            {
                if (c is T t)
                {
                    return t;
                }
            }
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
            {
                if (type.IsInstanceOfType(c))
                {
                    return c;
                }
            }
            return null;
        }

        public T[] GetComponents<T>()
        {
            List<T> found = new List<T>();
            foreach (Component c in m_Components)
            {
                if (c is T t)
                {
                    found.Add(t);
                }
            }
            return found.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            CollectInChildren(m_Transform, includeInactive, found);
            return found.ToArray();
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            List<Component> found = new List<Component>();
            CollectInChildren(m_Transform, includeInactive, found);
            return found.FindAll(type.IsInstanceOfType).ToArray();
        }

        private static void CollectInChildren<T>(Transform t, bool includeInactive, List<T> found)
        {
            GameObject go = t.m_GameObject;
            if (!includeInactive && !go.activeInHierarchy)
            {
                return;
            }
            foreach (Component c in go.m_Components)
            {
                if (c is T tc)
                {
                    found.Add(tc);
                }
            }
            foreach (Transform child in t.m_Children)
            {
                CollectInChildren(child, includeInactive, found);
            }
        }

        // Like Unity: only components on GameObjects active in the hierarchy are returned.
        public T GetComponentInParent<T>()
        {
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                if (!t.m_GameObject.activeInHierarchy)
                {
                    continue;
                }
                T c = t.m_GameObject.GetComponent<T>();
                if (c != null)
                {
                    return c;
                }
            }
            return default;
        }

        internal override void DestroyNow()
        {
            if (m_Destroyed)
            {
                return;
            }
            bool active = activeInHierarchy;
            if (active)
            {
                DisableTree(m_Transform);
            }
            m_Transform.m_Parent?.m_Children.Remove(m_Transform);
            m_Transform.m_Parent = null;
            DestroyTree(m_Transform);
        }

        private static void DisableTree(Transform t)
        {
            if (!t.m_GameObject.m_ActiveSelf)
            {
                return;
            }
            foreach (Component c in t.m_GameObject.m_Components.ToArray())
            {
                (c as MonoBehaviour)?.CallDisable();
            }
            foreach (Transform child in t.m_Children.ToArray())
            {
                DisableTree(child);
            }
        }

        private static void DestroyTree(Transform t)
        {
            GameObject go = t.m_GameObject;
            foreach (Component c in go.m_Components.ToArray())
            {
                if (c is MonoBehaviour mb && mb.m_Awoken && !mb.m_Destroyed)
                {
                    mb.m_Coroutines.Clear();
                    EngineLoop.Call(mb, MagicMethod.OnDestroy);
                }
                c.m_Destroyed = true;
            }
            foreach (Transform child in t.m_Children.ToArray())
            {
                DestroyTree(child);
            }
            go.m_Destroyed = true;
        }
    }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }
}
