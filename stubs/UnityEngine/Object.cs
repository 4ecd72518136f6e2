// Stand-in for UnityEngine.Object (Unity's base object: identity, destroyed-equals-null, Destroy, Instantiate); not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        private static int s_NextInstanceID;

        private int m_InstanceID;
        private string m_Name;
        internal bool m_Destroyed;
        internal bool m_DestroyScheduled;

        public Object()
        {
            m_InstanceID = Interlocked.Increment(ref s_NextInstanceID);
        }

        public virtual string name
        {
            get => m_Name ?? string.Empty;
            set => m_Name = value;
        }

        public int GetInstanceID() => m_InstanceID;

        // Alive: a real reference that has not been destroyed.
        internal static bool IsAlive(Object o) => !ReferenceEquals(o, null) && !o.m_Destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = ReferenceEquals(x, null), yNull = ReferenceEquals(y, null);
            if (xNull && yNull) return true;
            if (yNull) return x.m_Destroyed;
            if (xNull) return y.m_Destroyed;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => IsAlive(exists);

        public override bool Equals(object other)
        {
            if (other == null) return m_Destroyed;
            return other is Object o && this == o;
        }

        public override int GetHashCode() => m_InstanceID;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        // Asset-like objects (Mesh, Material, ...) clone themselves; GameObjects and Components go through the cloner.
        internal virtual Object StandInCloneAsset()
        {
            Object copy = (Object)MemberwiseClone();
            copy.m_InstanceID = Interlocked.Increment(ref s_NextInstanceID);
            copy.m_Destroyed = false;
            copy.m_DestroyScheduled = false;
            return copy;
        }

        // Called once when the object is destroyed (after OnDisable/OnDestroy of behaviours).
        internal virtual void StandInOnDestroyed() { }

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        // As in Unity, destruction during a frame happens at the end of that frame (or after t seconds);
        // outside a frame (host start-up and shut-down) it happens at once.
        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj) || obj.m_DestroyScheduled) return;
            if (t <= 0f && !StandInLoop.InFrame)
            {
                StandInLifecycle.DestroyNow(obj);
                return;
            }
            obj.m_DestroyScheduled = true;
            StandInLifecycle.ScheduleDestroy(obj, Time.time + Math.Max(0f, t));
        }

        public static void DestroyImmediate(Object obj) => StandInLifecycle.DestroyNow(obj);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)StandInCloner.Clone(original, null, false, position, rotation);

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        // Components (and GameObjects) of loaded objects; inactive ones only when asked.
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var result = new List<T>();
            foreach (GameObject go in GameObject.s_All.Snapshot())
            {
                if (!IsAlive(go) || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T g) result.Add(g);
                foreach (Component c in go.m_Components)
                {
                    if (c is T t && IsAlive(c)) result.Add(t);
                }
            }
            return result.ToArray();
        }
    }

    // List of live objects that tolerates changes while it is walked: walkers take a snapshot,
    // destroyed entries are dropped when enough of them pile up.
    internal sealed class StandInLiveList<T> where T : Object
    {
        private readonly List<T> m_Items = new List<T>();
        private T[] m_Snapshot = Array.Empty<T>();
        private bool m_Dirty;
        private int m_Removed;

        public void Add(T item)
        {
            m_Items.Add(item);
            m_Dirty = true;
        }

        public void MarkRemoved()
        {
            if (++m_Removed > 64 && m_Removed > m_Items.Count / 4)
            {
                m_Items.RemoveAll(o => o.m_Destroyed);
                m_Removed = 0;
            }
            m_Dirty = true;
        }

        public T[] Snapshot()
        {
            if (m_Dirty)
            {
                m_Snapshot = m_Items.ToArray();
                m_Dirty = false;
            }
            return m_Snapshot;
        }
    }

    // Awake/OnEnable/OnDisable/OnDestroy bookkeeping and destruction, as the contract describes.
    internal static class StandInLifecycle
    {
        private static readonly List<KeyValuePair<Object, float>> s_Scheduled = new List<KeyValuePair<Object, float>>();

        internal static void ScheduleDestroy(Object obj, float when) => s_Scheduled.Add(new KeyValuePair<Object, float>(obj, when));

        // Runs the destructions that are due; called at the end of each frame.
        internal static void FlushScheduled(float now)
        {
            if (s_Scheduled.Count == 0) return;
            var due = new List<Object>();
            for (int i = s_Scheduled.Count - 1; i >= 0; i--)
            {
                if (s_Scheduled[i].Value <= now)
                {
                    due.Add(s_Scheduled[i].Key);
                    s_Scheduled.RemoveAt(i);
                }
            }
            for (int i = due.Count - 1; i >= 0; i--)
            {
                due[i].m_DestroyScheduled = false;
                DestroyNow(due[i]);
            }
        }

        // Brings every component of the GameObject's subtree in line with its active/enabled state.
        internal static void RefreshHierarchy(GameObject root)
        {
            var objects = new List<GameObject>();
            Collect(root, objects);
            foreach (GameObject go in objects)
            {
                if (!Object.IsAlive(go)) continue;
                foreach (Component c in go.m_Components.ToArray()) Refresh(c);
            }
        }

        private static void Collect(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (Transform child in go.transform.m_Children.ToArray()) Collect(child.gameObject, into);
        }

        internal static void Refresh(Component c)
        {
            if (!Object.IsAlive(c) || !(c is MonoBehaviour mb)) return;
            GameObject go = c.gameObject;
            if (go.activeInHierarchy && !mb.m_Awoken)
            {
                mb.m_Awoken = true;
                mb.StandInSendMessage(MonoBehaviour.Message.Awake);
                if (!Object.IsAlive(mb)) return;
            }
            bool on = Object.IsAlive(mb) && go.activeInHierarchy && mb.enabled;
            if (on && !mb.m_OnEnableCalled)
            {
                mb.m_OnEnableCalled = true;
                mb.StandInSendMessage(MonoBehaviour.Message.OnEnable);
            }
            else if (!on && mb.m_OnEnableCalled)
            {
                mb.m_OnEnableCalled = false;
                mb.StandInSendMessage(MonoBehaviour.Message.OnDisable);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (!Object.IsAlive(obj)) return;
            switch (obj)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                case Transform t:
                    Debug.LogError("Can't destroy Transform component of '" + t.gameObject.name + "'. Destroy the GameObject instead.");
                    break;
                case Component c:
                    DestroyComponent(c, true);
                    break;
                default:
                    obj.m_Destroyed = true;
                    obj.StandInOnDestroyed();
                    break;
            }
        }

        private static void DestroyGameObject(GameObject root)
        {
            var objects = new List<GameObject>();
            Collect(root, objects);
            // OnDisable on every enabled behaviour, then OnDestroy on every awoken one.
            foreach (GameObject go in objects)
            {
                foreach (Component c in go.m_Components.ToArray())
                {
                    if (c is MonoBehaviour mb && mb.m_OnEnableCalled && !mb.m_Destroyed)
                    {
                        mb.m_OnEnableCalled = false;
                        mb.StandInSendMessage(MonoBehaviour.Message.OnDisable);
                    }
                }
            }
            foreach (GameObject go in objects)
            {
                foreach (Component c in go.m_Components.ToArray())
                {
                    if (c is MonoBehaviour mb && mb.m_Awoken && !mb.m_Destroyed && !mb.m_DestroyCalled)
                    {
                        mb.m_DestroyCalled = true;
                        mb.StandInSendMessage(MonoBehaviour.Message.OnDestroy);
                    }
                }
            }
            Transform parent = root.transform.m_Parent;
            if (!ReferenceEquals(parent, null))
            {
                parent.m_Children.Remove(root.transform);
                root.transform.m_Parent = null;
            }
            foreach (GameObject go in objects)
            {
                if (go.m_Destroyed) continue;
                foreach (Component c in go.m_Components.ToArray()) DestroyComponent(c, false);
                go.m_Destroyed = true;
                go.StandInOnDestroyed();
            }
        }

        private static void DestroyComponent(Component c, bool sendMessages)
        {
            if (c.m_Destroyed) return;
            if (sendMessages && c is MonoBehaviour mb)
            {
                if (mb.m_OnEnableCalled)
                {
                    mb.m_OnEnableCalled = false;
                    mb.StandInSendMessage(MonoBehaviour.Message.OnDisable);
                }
                if (mb.m_Awoken && !mb.m_DestroyCalled)
                {
                    mb.m_DestroyCalled = true;
                    mb.StandInSendMessage(MonoBehaviour.Message.OnDestroy);
                }
            }
            c.m_Destroyed = true;
            if (!(c is Transform)) c.gameObject?.m_Components.Remove(c);
            c.StandInOnDestroyed();
        }
    }

    // Instantiate: clones a GameObject hierarchy the way Unity's serializer does (see the contract).
    internal static class StandInCloner
    {
        private const int MaxDepth = 10;

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (!Object.IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (!(original is GameObject) && !(original is Component))
            {
                Object asset = original.StandInCloneAsset();
                asset.name = original.name + "(Clone)";
                return asset;
            }
            GameObject source = original is Component comp ? comp.gameObject : (GameObject)original;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<KeyValuePair<Component, Component>>();
            GameObject clone = CreateShell(source, map, pairs);
            foreach (var pair in pairs) CopyComponent(pair.Key, pair.Value, map);
            clone.name = source.name + "(Clone)";

            Transform ct = clone.transform, st = source.transform;
            if (Object.IsAlive(parent))
            {
                if (worldPositionStays)
                {
                    ct.m_LocalPosition = st.position;
                    ct.m_LocalRotation = st.rotation;
                    ct.m_LocalScale = st.lossyScale;
                    ct.StandInAttach(parent, true);
                }
                else
                {
                    ct.StandInAttach(parent, false);
                }
            }
            if (position.HasValue) ct.position = position.Value;
            if (rotation.HasValue) ct.rotation = rotation.Value;

            StandInLifecycle.RefreshHierarchy(clone);
            return original is Component ? (Object)map[original] : clone;
        }

        private static GameObject CreateShell(GameObject source, Dictionary<object, object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            var clone = new GameObject(source.name, source.activeSelf);
            clone.layer = source.layer;
            clone.tag = source.tag;
            map[source] = clone;
            Transform st = source.transform, ct = clone.transform;
            map[st] = ct;
            ct.m_LocalPosition = st.m_LocalPosition;
            ct.m_LocalRotation = st.m_LocalRotation;
            ct.m_LocalScale = st.m_LocalScale;
            foreach (Component c in source.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                map[c] = cc;
                pairs.Add(new KeyValuePair<Component, Component>(c, cc));
                clone.StandInAttach(cc, false);
            }
            foreach (Transform child in st.m_Children)
            {
                if (child.gameObject.m_Destroyed) continue;
                GameObject childClone = CreateShell(child.gameObject, map, pairs);
                childClone.transform.StandInAttach(ct, false);
            }
            return clone;
        }

        private static bool IsBuiltIn(Type t) =>
            t.Assembly == typeof(Object).Assembly && t.Namespace != null && t.Namespace.StartsWith("UnityEngine", StringComparison.Ordinal);

        private static void CopyComponent(Component source, Component clone, Dictionary<object, object> map)
        {
            if (source is Behaviour sb) ((Behaviour)clone).m_Enabled = sb.m_Enabled;
            for (Type t = source.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            {
                bool builtIn = IsBuiltIn(t);
                foreach (FieldInfo f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (builtIn)
                    {
                        object v = f.GetValue(source);
                        f.SetValue(clone, f.IsDefined(typeof(NonSerializedAttribute)) ? v : CloneValue(v, map, 0, true));
                    }
                    else if (IsSerializedField(f))
                    {
                        f.SetValue(clone, CloneValue(f.GetValue(source), map, 0, false));
                    }
                }
            }
        }

        // Unity's rule: public or [SerializeField], not [NonSerialized], not readonly, of a type it can copy.
        private static bool IsSerializedField(FieldInfo f)
        {
            if (f.IsDefined(typeof(NonSerializedAttribute)) || f.IsInitOnly || f.IsLiteral) return false;
            if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) return false;
            return IsCopyableType(f.FieldType);
        }

        /// <summary>
        /// Any class or struct outside the System and Microsoft namespaces counts as copyable
        /// without a check for [Serializable]. Nested containers such as int[][] or
        /// List&lt;List&lt;int&gt;&gt; also pass, because the element test recurses. Unity
        /// serializes custom types only when they carry [Serializable] and skips nested containers,
        /// so this stub copies fields that Unity's Instantiate would not copy.
        /// </summary>
        private static bool IsCopyableType(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && IsCopyableType(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsCopyableType(t.GetGenericArguments()[0]);
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsPointer || t.IsInterface || t == typeof(object)) return false;
            string ns = t.Namespace ?? string.Empty;
            return !(ns == "System" || ns.StartsWith("System.", StringComparison.Ordinal) || ns.StartsWith("Microsoft", StringComparison.Ordinal));
        }

        private static bool IsPlainValue(Type t) =>
            t.IsPrimitive || t.IsEnum || t == typeof(decimal) || (t.IsValueType && IsBuiltIn(t));

        private static object CloneValue(object value, Dictionary<object, object> map, int depth, bool builtIn)
        {
            if (value == null) return null;
            Type t = value.GetType();
            if (IsPlainValue(t) || value is string) return value;
            if (value is Object uo) return map.TryGetValue(uo, out object mapped) ? mapped : uo;
            if (value is Delegate || depth > MaxDepth) return value;
            if (value is Array array)
            {
                Type element = t.GetElementType();
                if (array.Rank != 1 || IsPlainValue(element) || element == typeof(string)) return array.Clone();
                Array copy = Array.CreateInstance(element, array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(CloneValue(array.GetValue(i), map, depth + 1, builtIn), i);
                return copy;
            }
            if (value is IList list && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(t, list.Count);
                foreach (object item in list) copy.Add(CloneValue(item, map, depth + 1, builtIn));
                return copy;
            }
            string ns = t.Namespace ?? string.Empty;
            if (ns == "System" || ns.StartsWith("System.", StringComparison.Ordinal))
            {
                // Other system collections: built-in components keep their own copy; user fields never reach here.
                if (value is IEnumerable && t.GetConstructor(new[] { t }) != null) return Activator.CreateInstance(t, value);
                if (t.IsGenericType && value is IEnumerable)
                {
                    foreach (ConstructorInfo ctor in t.GetConstructors())
                    {
                        ParameterInfo[] ps = ctor.GetParameters();
                        if (ps.Length == 1 && ps[0].ParameterType.IsGenericType && ps[0].ParameterType.IsAssignableFrom(t))
                            return ctor.Invoke(new[] { value });
                    }
                }
                return value;
            }
            // A plain object reached twice maps to a single copy, and a null field stays null (see
            // the first check above), so shared references survive the clone here. Unity's
            // serializer stores custom serializable classes inline instead: each field gets its
            // own copy, and a null field comes back as a new instance.
            if (!t.IsValueType && map.TryGetValue(value, out object done)) return done;
            object result = t.IsValueType ? RuntimeHelpers.GetObjectValue(value) : CreatePlain(t);
            if (!t.IsValueType) map[value] = result;
            for (Type bt = t; bt != null && bt != typeof(object) && bt != typeof(ValueType); bt = bt.BaseType)
            {
                foreach (FieldInfo f in bt.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (f.IsLiteral) continue;
                    if (builtIn || t.IsValueType || IsSerializedField(f))
                        f.SetValue(result, CloneValue(f.GetValue(value), map, depth + 1, builtIn));
                }
            }
            return result;
        }

        private static object CreatePlain(Type t)
        {
            ConstructorInfo ctor = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return ctor != null ? ctor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(t);
        }
    }
}
