// Stand-in for UnityEngine.Component, Behaviour and MonoBehaviour (Unity's component model, messages, coroutines, Invoke); not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.transform;

        public override string name
        {
            get => !ReferenceEquals(m_GameObject, null) ? m_GameObject.name : base.name;
            set
            {
                if (!ReferenceEquals(m_GameObject, null)) m_GameObject.name = value;
                else base.name = value;
            }
        }

        public string tag
        {
            get => m_GameObject.tag;
            set => m_GameObject.tag = value;
        }

        public bool CompareTag(string tag) => m_GameObject.tag == tag;

        // Hooks for built-in components (registries such as the collider list).
        internal virtual void StandInOnAdded() { }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_GameObject.GetComponents(results);
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_GameObject.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => m_GameObject.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (!ReferenceEquals(m_GameObject, null)) StandInLifecycle.Refresh(this);
            }
        }

        public bool isActiveAndEnabled => m_Enabled && !ReferenceEquals(m_GameObject, null) && m_GameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal enum Message { Awake, OnEnable, Start, Update, FixedUpdate, LateUpdate, OnDisable, OnDestroy, OnApplicationQuit, OnGUI }

        private static readonly Dictionary<Type, MethodInfo[]> s_Messages = new Dictionary<Type, MethodInfo[]>();
        internal static readonly StandInLiveList<MonoBehaviour> s_All = new StandInLiveList<MonoBehaviour>();

        internal bool m_Awoken;
        internal bool m_OnEnableCalled;
        internal bool m_Started;
        internal bool m_DestroyCalled;
        private MethodInfo[] m_MessageTable;
        private Action m_Update, m_FixedUpdate, m_LateUpdate;
        private List<Coroutine> m_Coroutines;
        private List<StandInInvoke> m_Invokes;

        public bool useGUILayout { get; set; } = true;

        internal override void StandInOnAdded() => s_All.Add(this);
        internal override void StandInOnDestroyed() => s_All.MarkRemoved();

        // Message methods are found by name on the class or its bases, whatever their access.
        internal MethodInfo GetMessage(Message message)
        {
            if (m_MessageTable == null)
            {
                Type type = GetType();
                lock (s_Messages)
                {
                    if (!s_Messages.TryGetValue(type, out m_MessageTable))
                    {
                        string[] names = Enum.GetNames(typeof(Message));
                        m_MessageTable = new MethodInfo[names.Length];
                        for (int i = 0; i < names.Length; i++) m_MessageTable[i] = FindMethod(type, names[i]);
                        s_Messages[type] = m_MessageTable;
                    }
                }
            }
            return m_MessageTable[(int)message];
        }

        private static MethodInfo FindMethod(Type type, string name)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (m.Name == name && m.GetParameters().Length == 0 && !m.IsAbstract && !m.ContainsGenericParameters) return m;
                }
            }
            return null;
        }

        internal bool HasMessage(Message message) => GetMessage(message) != null;

        // Runs a message; an exception is logged and the frame goes on, as in Unity.
        internal void StandInSendMessage(Message message)
        {
            MethodInfo m = GetMessage(message);
            if (m == null) return;
            try
            {
                switch (message)
                {
                    case Message.Update:
                        (m_Update ??= (Action)Delegate.CreateDelegate(typeof(Action), this, m))();
                        break;
                    case Message.FixedUpdate:
                        (m_FixedUpdate ??= (Action)Delegate.CreateDelegate(typeof(Action), this, m))();
                        break;
                    case Message.LateUpdate:
                        (m_LateUpdate ??= (Action)Delegate.CreateDelegate(typeof(Action), this, m))();
                        break;
                    default:
                        object result = m.Invoke(this, null);
                        if (result is IEnumerator routine && Object.IsAlive(this)) StartCoroutine(routine);
                        break;
                }
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, this);
            }
            catch (Exception e)
            {
                Debug.LogException(e, this);
            }
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(this, routine);
            (m_Coroutines ??= new List<Coroutine>()).Add(co);
            co.Step();
            return co;
        }

        public Coroutine StartCoroutine(string methodName)
        {
            MethodInfo m = FindNamed(GetType(), methodName);
            return m == null ? null : StartCoroutine((IEnumerator)m.Invoke(this, null));
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.m_Done = true;
            m_Coroutines?.Remove(routine);
        }

        public void StopCoroutine(IEnumerator routine)
        {
            if (m_Coroutines == null) return;
            foreach (Coroutine co in m_Coroutines.ToArray())
            {
                if (co.m_Routine == routine) StopCoroutine(co);
            }
        }

        public void StopAllCoroutines()
        {
            if (m_Coroutines == null) return;
            foreach (Coroutine co in m_Coroutines) co.m_Done = true;
            m_Coroutines.Clear();
        }

        internal void StandInStepCoroutines()
        {
            if (m_Coroutines == null || m_Coroutines.Count == 0) return;
            foreach (Coroutine co in m_Coroutines.ToArray())
            {
                if (!co.m_Done) co.Step();
                if (!Object.IsAlive(this)) return;
            }
            m_Coroutines.RemoveAll(c => c.m_Done);
        }

        private static MethodInfo FindNamed(Type type, string name)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }

        public void Invoke(string methodName, float time) => InvokeRepeating(methodName, time, -1f);

        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            MethodInfo m = FindNamed(GetType(), methodName);
            if (m == null)
            {
                Debug.LogError("Trying to Invoke method: " + GetType().Name + "." + methodName + " couldn't be called.");
                return;
            }
            (m_Invokes ??= new List<StandInInvoke>()).Add(new StandInInvoke { Method = m, Name = methodName, Next = Time.time + time, Repeat = repeatRate });
        }

        public void CancelInvoke() => m_Invokes?.Clear();
        public void CancelInvoke(string methodName) => m_Invokes?.RemoveAll(i => i.Name == methodName);
        public bool IsInvoking() => m_Invokes != null && m_Invokes.Count > 0;
        public bool IsInvoking(string methodName) => m_Invokes != null && m_Invokes.Exists(i => i.Name == methodName);

        internal void StandInRunInvokes(float now)
        {
            if (m_Invokes == null || m_Invokes.Count == 0 || !m_GameObject.activeInHierarchy) return;
            foreach (StandInInvoke inv in m_Invokes.ToArray())
            {
                if (inv.Next > now || !m_Invokes.Contains(inv)) continue;
                if (inv.Repeat > 0f) inv.Next += inv.Repeat;
                else m_Invokes.Remove(inv);
                try
                {
                    inv.Method.Invoke(this, null);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException ?? e, this);
                }
                if (!Object.IsAlive(this)) return;
            }
        }

        public static void print(object message) => Debug.Log(message);

        internal sealed class StandInInvoke
        {
            public MethodInfo Method;
            public string Name;
            public float Next;
            public float Repeat;
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float m_Until;
        public WaitForSecondsRealtime(float time) { m_Until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < m_Until;
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => !m_Predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> m_Predicate;
        public WaitWhile(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => m_Predicate();
    }

    // A running coroutine: resumes once per frame after Update when what it waits for is over.
    public sealed class Coroutine : YieldInstruction
    {
        private readonly MonoBehaviour m_Owner;
        internal readonly IEnumerator m_Routine;
        internal bool m_Done;
        private int m_LastFrame = -1;
        private float m_ResumeTime;
        private Coroutine m_WaitFor;
        private AsyncOperation m_WaitOp;
        private CustomYieldInstruction m_WaitCustom;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Routine = routine;
        }

        internal void Step()
        {
            if (m_Done || m_LastFrame == Time.frameCount) return;
            if (Time.time < m_ResumeTime) return;
            if (m_WaitFor != null && !m_WaitFor.m_Done) return;
            if (m_WaitOp != null && !m_WaitOp.isDone) return;
            if (m_WaitCustom != null && m_WaitCustom.keepWaiting) return;
            m_WaitFor = null;
            m_WaitOp = null;
            m_WaitCustom = null;
            m_LastFrame = Time.frameCount;
            bool more;
            try
            {
                more = m_Routine.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogException(e, m_Owner);
                m_Done = true;
                return;
            }
            if (!more)
            {
                m_Done = true;
                return;
            }
            switch (m_Routine.Current)
            {
                case WaitForSeconds w:
                    m_ResumeTime = Time.time + w.m_Seconds;
                    break;
                case Coroutine c:
                    m_WaitFor = c;
                    break;
                case AsyncOperation op:
                    m_WaitOp = op;
                    break;
                case CustomYieldInstruction custom:
                    m_WaitCustom = custom;
                    break;
                case IEnumerator nested:
                    m_WaitFor = m_Owner.StartCoroutine(nested);
                    break;
            }
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HideInInspector : Attribute { }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class HeaderAttribute : Attribute
    {
        public readonly string header;
        public HeaderAttribute(string header) { this.header = header; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class TooltipAttribute : Attribute
    {
        public readonly string tooltip;
        public TooltipAttribute(string tooltip) { this.tooltip = tooltip; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute
    {
        public readonly float min;
        public readonly float max;
        public RangeAttribute(float min, float max) { this.min = min; this.max = max; }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class DisallowMultipleComponent : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public Type m_Type1;
        public Type m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) : this(requiredComponent) { m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) : this(requiredComponent, requiredComponent2) { m_Type2 = requiredComponent3; }
    }
}
