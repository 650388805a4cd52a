// Stand-in for Unity's player loop (EngineLoop is the stand-in's own driver, called by the host once per
// frame), coroutines (UnityEngine.Coroutine; a routine yields null, an IEnumerator or a Coroutine),
// UnityEngine.Time and UnityEngine.Debug. Magic methods (Awake, OnEnable, Start, Update, ...) are
// found by reflection, private ones too, and cached per type; an exception in one callback is logged and the
// loop goes on, as in Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal enum MagicMethod
    {
        Awake,
        OnEnable,
        Start,
        FixedUpdate,
        Update,
        LateUpdate,
        OnGUI,
        OnDisable,
        OnDestroy,
    }

    public static class EngineLoop
    {
        public const float FrameTime = 1f / 60f;

        internal static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        private static readonly List<KeyValuePair<Object, float>> s_PendingDestroy = new List<KeyValuePair<Object, float>>();
        private static readonly Dictionary<Type, MethodInfo[]> s_Methods = new Dictionary<Type, MethodInfo[]>();
        private static readonly string[] s_Names = Enum.GetNames(typeof(MagicMethod));

        public static void RunFrame()
        {
            MonoBehaviour[] all = Live();
            foreach (MonoBehaviour mb in all)
            {
                if (!mb.m_Started && mb.m_Awoken && IsRunning(mb))
                {
                    mb.m_Started = true;
                    Call(mb, MagicMethod.Start);
                }
            }
            // FixedUpdate runs exactly once per frame here; Unity runs it as many times as whole
            // fixed steps fit in the elapsed time, which can be zero or several.
            Pass(all, MagicMethod.FixedUpdate);
            Pass(all, MagicMethod.Update);
            StepCoroutines(all);
            Pass(all, MagicMethod.LateUpdate);
            IMGUIRecorder.BeginFrame();
            Pass(Live(), MagicMethod.OnGUI);
            IMGUIRecorder.EndFrame();
            ProcessDestroy();
            Time.Advance(FrameTime);
            Input.EndFrame();
        }

        // A new session: every object is destroyed at once, time and input start over.
        public static void Reset()
        {
            foreach (Object o in Object.s_All.ToArray())
            {
                if (o is GameObject go && go.transform.parent == null)
                {
                    Object.DestroyImmediate(go);
                }
            }
            foreach (Object o in Object.s_All.ToArray())
            {
                o.m_Destroyed = true;
            }
            Object.s_All.Clear();
            s_Behaviours.Clear();
            s_PendingDestroy.Clear();
            Time.ResetTime();
            Input.ResetState();
            RenderTexture.active = null;
            IMGUIRecorder.Reset();
            EventSystems.PointerStandIn.s_Hovered = null;
        }

        internal static void QueueDestroy(Object obj, float when)
        {
            s_PendingDestroy.Add(new KeyValuePair<Object, float>(obj, when));
        }

        private static void ProcessDestroy()
        {
            KeyValuePair<Object, float>[] due = s_PendingDestroy.ToArray();
            s_PendingDestroy.Clear();
            foreach (KeyValuePair<Object, float> pair in due)
            {
                if (pair.Value <= Time.time)
                {
                    pair.Key.DestroyNow();
                }
                else
                {
                    s_PendingDestroy.Add(pair);
                }
            }
            Object.s_All.RemoveAll(o => o.m_Destroyed);
            s_Behaviours.RemoveAll(b => b.m_Destroyed);
        }

        private static MonoBehaviour[] Live()
        {
            s_Behaviours.RemoveAll(b => b.m_Destroyed);
            return s_Behaviours.ToArray();
        }

        private static bool IsRunning(MonoBehaviour mb) => !mb.m_Destroyed && mb.m_Enabled && mb.m_GameObject != null && mb.m_GameObject.activeInHierarchy;

        private static void Pass(MonoBehaviour[] all, MagicMethod m)
        {
            foreach (MonoBehaviour mb in all)
            {
                if (mb.m_Started && IsRunning(mb))
                {
                    Call(mb, m);
                }
            }
        }

        private static void StepCoroutines(MonoBehaviour[] all)
        {
            foreach (MonoBehaviour mb in all)
            {
                if (mb.m_Destroyed || mb.m_Coroutines.Count == 0 || !mb.m_GameObject.activeInHierarchy)
                {
                    continue;
                }
                foreach (Coroutine c in mb.m_Coroutines.ToArray())
                {
                    if (!c.m_Done && Ready(c))
                    {
                        c.Step();
                    }
                }
            }
        }

        private static bool Ready(Coroutine c)
        {
            object w = c.m_Wait;
            switch (w)
            {
                case Coroutine other:
                    return other.m_Done;
                // Any yielded object other than a Coroutine or an IEnumerator resumes on the next
                // frame here, whatever it is; Unity honours its yield instructions, so
                // WaitForSeconds, for example, waits the given time.
                default:
                    return Time.frameCount > c.m_WaitFrame;
            }
        }

        internal static void Call(Object target, MagicMethod m)
        {
            MethodInfo method = MethodsOf(target.GetType())[(int)m];
            if (method == null)
            {
                return;
            }
            try
            {
                object result = method.Invoke(target, null);
                if (result is IEnumerator routine && target is MonoBehaviour mb)
                {
                    mb.StartCoroutine(routine);
                }
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        private static MethodInfo[] MethodsOf(Type type)
        {
            if (s_Methods.TryGetValue(type, out MethodInfo[] found))
            {
                return found;
            }
            found = new MethodInfo[s_Names.Length];
            for (int i = 0; i < s_Names.Length; i++)
            {
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                {
                    MethodInfo mi = t.GetMethod(s_Names[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (mi != null)
                    {
                        found[i] = mi;
                        break;
                    }
                }
            }
            s_Methods[type] = found;
            return found;
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour m_Owner;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal object m_Wait;
        internal int m_WaitFrame;
        internal bool m_Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Stack.Push(routine);
        }

        // Advances the routine until it yields; nested IEnumerators run inside, a yielded Coroutine is waited for.
        internal void Step()
        {
            m_Wait = null;
            while (!m_Done && m_Stack.Count > 0)
            {
                IEnumerator top = m_Stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    more = false;
                    m_Stack.Clear();
                }
                if (!more)
                {
                    if (m_Stack.Count > 0)
                    {
                        m_Stack.Pop();
                    }
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested)
                {
                    m_Stack.Push(nested);
                    continue;
                }
                m_Wait = y;
                m_WaitFrame = Time.frameCount;
                return;
            }
            m_Done = true;
            m_Owner.m_Coroutines.Remove(this);
        }
    }

    public static class Time
    {
        private static float s_Time;
        private static float s_UnscaledTime;
        private static float s_DeltaTime = EngineLoop.FrameTime;
        private static float s_UnscaledDeltaTime = EngineLoop.FrameTime;
        private static int s_FrameCount;

        public static float time => s_Time;
        public static float unscaledTime => s_UnscaledTime;
        public static float deltaTime => s_DeltaTime;
        public static float unscaledDeltaTime => s_UnscaledDeltaTime;
        public static int frameCount => s_FrameCount;
        /// <summary>
        /// Always one frame's time here, with no setter; Unity's default fixed step is 0.02 seconds
        /// and the property can be assigned.
        /// </summary>
        public static float fixedDeltaTime => EngineLoop.FrameTime;

        // Frames take a fixed time, so runs are repeatable.
        internal static void Advance(float dt)
        {
            s_UnscaledDeltaTime = dt;
            s_DeltaTime = dt;
            s_UnscaledTime += dt;
            s_Time += dt;
            s_FrameCount++;
        }

        internal static void ResetTime()
        {
            s_Time = 0f;
            s_UnscaledTime = 0f;
            s_DeltaTime = EngineLoop.FrameTime;
            s_UnscaledDeltaTime = EngineLoop.FrameTime;
            s_FrameCount = 0;
        }
    }

    public static class Debug
    {
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }
}
