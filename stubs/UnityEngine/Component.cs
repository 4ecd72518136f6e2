// Stand-in for UnityEngine.Component, Behaviour and MonoBehaviour (Unity's component model and messages); not Unity's code.
using System;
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

        // Hooks for built-in components (registries such as the collider list).
        internal virtual void StandInOnAdded() { }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);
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
        internal enum Message { Awake, OnEnable, Start, Update, FixedUpdate, LateUpdate, OnDisable, OnDestroy, OnApplicationQuit }

        private static readonly Dictionary<Type, MethodInfo[]> s_Messages = new Dictionary<Type, MethodInfo[]>();
        internal static readonly StandInLiveList<MonoBehaviour> s_All = new StandInLiveList<MonoBehaviour>();

        internal bool m_Awoken;
        internal bool m_OnEnableCalled;
        internal bool m_Started;
        internal bool m_DestroyCalled;
        private MethodInfo[] m_MessageTable;
        private Action m_Update, m_FixedUpdate, m_LateUpdate;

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
                        // A Start declared to return IEnumerator is only invoked here, so the
                        // returned iterator is dropped and none of its body runs; Unity instead
                        // runs such a Start as a coroutine.
                        m.Invoke(this, null);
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
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class DisallowMultipleComponent : Attribute { }
}
