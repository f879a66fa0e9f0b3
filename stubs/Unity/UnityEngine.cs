// Stand-in for the Unity engine's object model (UnityEngine): objects, components, hierarchy and lifecycle, no renderer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public partial class Object
    {
        internal static int nextId;
        internal int instanceId = ++nextId;
        private string objectName = "";
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }

        public int GetInstanceID() => instanceId;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        public override bool Equals(object other) => other is Object o ? this == o : other == null && !IsAlive(this);

        public override int GetHashCode() => instanceId;

        private static bool IsAlive(Object o) => (object)o != null && !o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aliveA = IsAlive(a), aliveB = IsAlive(b);
            if (!aliveA || !aliveB)
            {
                return !aliveA && !aliveB;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => IsAlive(o);

        public static void Destroy(Object obj, float t = 0f)
        {
            if (IsAlive(obj))
            {
                StandInLoop.ScheduleDestroy(obj, Time.time + t);
            }
        }

        /// <summary>
        /// A non-root target is recorded here without a warning and protects the object only if it
        /// is a root when UnloadScene runs, while Unity warns and ignores such a target.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) => StandInLoop.KeepOnLoad(target);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)StandInLoop.Clone(original, parent, worldPositionStays, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)StandInLoop.Clone(original, null, true, position, rotation);

        public static T[] FindObjectsOfType<T>() where T : Object
            => StandInLoop.LiveObjects().Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
    }

    public partial class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject?.transform;

        public override string name { get => gameObject != null ? gameObject.name : base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
    }

    public partial class Behaviour : Component
    {
        private bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value)
                {
                    return;
                }
                bool wasRunning = isActiveAndEnabled;
                isEnabled = value;
                if (this is MonoBehaviour mb && mb.awoken && wasRunning != isActiveAndEnabled)
                {
                    StandInLoop.Call(mb, isActiveAndEnabled ? "OnEnable" : "OnDisable");
                }
            }
        }

        internal bool isActiveAndEnabled => isEnabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool started;

        public void Invoke(string methodName, float time) => StandInLoop.AddInvoke(this, methodName, time);

        public void CancelInvoke(string methodName) => StandInLoop.CancelInvoke(this, methodName);
    }

    public partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool selfActive = true;
        public Transform transform { get; internal set; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components.Any(t => typeof(RectTransform).IsAssignableFrom(t));
            transform = rect ? new RectTransform() : new Transform();
            transform.gameObject = this;
            this.components.Add(transform);
            StandInLoop.Register(this);
            foreach (Type t in components)
            {
                if (!typeof(Transform).IsAssignableFrom(t))
                {
                    AddComponent(t);
                }
            }
        }

        public bool activeSelf => selfActive;

        public bool activeInHierarchy => selfActive && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (selfActive == value || destroyed)
            {
                return;
            }
            bool was = activeInHierarchy;
            selfActive = value;
            if (was != activeInHierarchy)
            {
                StandInLoop.ActiveChanged(this, activeInHierarchy);
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour mb)
            {
                StandInLoop.Added(mb);
            }
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            CollectChildren(this, includeInactive, result);
            return result.ToArray();
        }

        private static void CollectChildren<T>(GameObject go, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !go.activeInHierarchy)
            {
                return;
            }
            result.AddRange(go.components.OfType<T>());
            foreach (Transform child in go.transform.children)
            {
                CollectChildren(child.gameObject, includeInactive, result);
            }
        }

        public T GetComponentInParent<T>(bool includeInactive = false) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();

        internal T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var result = new List<T>();
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    result.AddRange(t.gameObject.components.OfType<T>());
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Only a whole name is matched here, so a name containing '/' is not read as a hierarchy
        /// path, as Unity's GameObject.Find reads it.
        /// </summary>
        public static GameObject Find(string name) => StandInLoop.LiveObjects().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
    }

    public partial class Transform : Component, IEnumerable
    {
        internal List<Transform> children = new List<Transform>();
        internal Transform parentTransform;
        internal Vector3 localPositionValue;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Vector3 localPosition { get => GetLocalPosition(); set => SetLocalPosition(value); }

        internal virtual Vector3 GetLocalPosition() => localPositionValue;

        internal virtual void SetLocalPosition(Vector3 value) => localPositionValue = value;

        public Transform parent => parentTransform;

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentTransform)
            {
                return;
            }
            Vector3 pos = position;
            Quaternion rot = rotation;
            bool wasActive = gameObject.activeInHierarchy;
            parentTransform?.children.Remove(this);
            parentTransform = p;
            p?.children.Add(this);
            // Only position and rotation are kept here, while Unity's SetParent with
            // worldPositionStays also adjusts localScale so that the world scale stays the same.
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
            }
            if (wasActive != gameObject.activeInHierarchy)
            {
                StandInLoop.ActiveChanged(gameObject, gameObject.activeInHierarchy);
            }
        }

        public Transform root => parentTransform == null ? this : parentTransform.root;

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public int GetSiblingIndex() => parentTransform == null ? 0 : parentTransform.children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (parentTransform == null)
            {
                return;
            }
            List<Transform> list = parentTransform.children;
            list.Remove(this);
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.parentTransform)
            {
                if (t == p)
                {
                    return true;
                }
            }
            return false;
        }

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null)
                {
                    return null;
                }
            }
            return t;
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 right => rotation * Vector3.right;

        /// <summary>
        /// Scale is applied as lossyScale before the rotation, which matches Unity's matrix only
        /// when no nonuniform scale sits above a rotated transform; in that case Unity's result can
        /// include skew.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 s = lossyScale;
            Vector3 v = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(s.x == 0 ? 0 : v.x / s.x, s.y == 0 ? 0 : v.y / s.y, s.z == 0 ? 0 : v.z / s.z);
        }
    }

    public partial class Sprite : Object { }

    public partial class Font : Object { }

    /// The frame loop the host runs: Start, Update, Invoke, LateUpdate, deferred destroys.
    public static partial class StandInLoop
    {
        private class PendingInvoke
        {
            public MonoBehaviour target;
            public string method;
            public float due;
        }

        private static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<PendingInvoke> invokes = new List<PendingInvoke>();
        private static readonly List<KeyValuePair<Object, float>> destroys = new List<KeyValuePair<Object, float>>();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>
        /// This loop never sends FixedUpdate or OnGUI, unlike Unity's player loop, and it runs no
        /// coroutines.
        /// </summary>
        public static void RunFrame(float deltaTime)
        {
            Time.Advance(deltaTime);
            foreach (MonoBehaviour mb in behaviours.ToList())
            {
                if (Running(mb))
                {
                    StartIfNeeded(mb);
                }
            }
            foreach (MonoBehaviour mb in behaviours.ToList())
            {
                if (Running(mb) && mb.started)
                {
                    Call(mb, "Update");
                }
            }
            foreach (PendingInvoke inv in invokes.ToList())
            {
                if (inv.due > Time.time || !invokes.Contains(inv))
                {
                    continue;
                }
                invokes.Remove(inv);
                if (inv.target)
                {
                    Call(inv.target, inv.method);
                }
            }
            foreach (MonoBehaviour mb in behaviours.ToList())
            {
                if (Running(mb) && mb.started)
                {
                    Call(mb, "LateUpdate");
                }
            }
            foreach (KeyValuePair<Object, float> d in destroys.ToList())
            {
                if (d.Value <= Time.time)
                {
                    destroys.Remove(d);
                    if (d.Key)
                    {
                        DestroyNow(d.Key);
                    }
                }
            }
        }

        /// <summary>
        /// OnApplicationQuit is not sent before these destroys, while Unity sends it on quit.
        /// </summary>
        public static void Shutdown()
        {
            foreach (GameObject go in objects.Where(g => g.transform.parent == null).ToList())
            {
                if (go)
                {
                    DestroyNow(go);
                }
            }
            invokes.Clear();
            destroys.Clear();
        }

        private static readonly HashSet<Object> keptOnLoad = new HashSet<Object>();

        internal static void KeepOnLoad(Object target) => keptOnLoad.Add(target is Component c ? c.gameObject : target);

        /// A scene change: every root object not kept by DontDestroyOnLoad is destroyed.
        public static void UnloadScene()
        {
            foreach (GameObject go in objects.Where(g => g.transform.parent == null && !keptOnLoad.Contains(g)).ToList())
            {
                if (go)
                {
                    DestroyNow(go);
                }
            }
        }

        internal static IEnumerable<GameObject> LiveObjects() => objects.ToList();

        internal static bool Call(object target, string method)
        {
            MethodInfo m = Find(target.GetType(), method);
            if (m == null)
            {
                return false;
            }
            try
            {
                // A method that returns IEnumerator only builds its iterator here, so a coroutine
                // Start never runs its body, while Unity runs such a Start as a coroutine.
                m.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
            return true;
        }

        private static MethodInfo Find(Type type, string name)
        {
            if (!methods.TryGetValue((type, name), out MethodInfo m))
            {
                for (Type t = type; t != null && m == null; t = t.BaseType)
                {
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                methods[(type, name)] = m;
            }
            return m;
        }

        private static bool Running(MonoBehaviour mb) => !mb.destroyed && mb.awoken && mb.isActiveAndEnabled;

        private static void StartIfNeeded(MonoBehaviour mb)
        {
            if (!mb.started)
            {
                mb.started = true;
                Call(mb, "Start");
            }
        }

        internal static void Register(GameObject go) => objects.Add(go);

        internal static void Added(MonoBehaviour mb)
        {
            behaviours.Add(mb);
            if (mb.gameObject.activeInHierarchy)
            {
                Wake(mb);
            }
        }

        private static void Wake(MonoBehaviour mb)
        {
            if (!mb.awoken)
            {
                mb.awoken = true;
                Call(mb, "Awake");
            }
            if (!mb.destroyed && mb.isActiveAndEnabled)
            {
                Call(mb, "OnEnable");
            }
        }

        internal static void ActiveChanged(GameObject go, bool active)
        {
            foreach (Component c in go.components.ToList())
            {
                if (c is MonoBehaviour mb && !mb.destroyed && mb.enabled)
                {
                    if (active)
                    {
                        Wake(mb);
                    }
                    else if (mb.awoken)
                    {
                        Call(mb, "OnDisable");
                    }
                }
            }
            foreach (Transform child in go.transform.children.ToList())
            {
                if (child.gameObject.activeSelf)
                {
                    ActiveChanged(child.gameObject, active);
                }
            }
        }

        internal static void AddInvoke(MonoBehaviour target, string method, float time)
            => invokes.Add(new PendingInvoke { target = target, method = method, due = Time.time + time });

        internal static void CancelInvoke(MonoBehaviour target, string method)
            => invokes.RemoveAll(i => (object)i.target == target && i.method == method);

        internal static void ScheduleDestroy(Object obj, float due) => destroys.Add(new KeyValuePair<Object, float>(obj, due));

        internal static void DestroyNow(Object obj)
        {
            // A Transform passed in is ignored silently here, while Unity logs an error saying the
            // transform component cannot be destroyed.
            if (obj is GameObject go)
            {
                DestroyGameObject(go);
            }
            else if (obj is Component c && !(c is Transform))
            {
                DestroyComponent(c);
                c.gameObject?.components.Remove(c);
            }
            else if (!(obj is Transform))
            {
                obj.destroyed = true;
            }
        }

        private static void DestroyGameObject(GameObject go)
        {
            if (go.destroyed)
            {
                return;
            }
            bool active = go.activeInHierarchy;
            foreach (Transform child in go.transform.children.ToList())
            {
                DestroyGameObject(child.gameObject);
            }
            if (active)
            {
                foreach (MonoBehaviour mb in go.components.OfType<MonoBehaviour>().Where(m => m.enabled && m.awoken).ToList())
                {
                    Call(mb, "OnDisable");
                }
            }
            foreach (Component c in go.components.ToList())
            {
                DestroyComponent(c, false);
            }
            go.transform.parent?.children.Remove(go.transform);
            go.destroyed = true;
            objects.Remove(go);
        }

        private static void DestroyComponent(Component c, bool disable = true)
        {
            if (c.destroyed)
            {
                return;
            }
            if (c is MonoBehaviour mb)
            {
                if (disable && mb.awoken && mb.isActiveAndEnabled)
                {
                    Call(mb, "OnDisable");
                }
                if (mb.awoken)
                {
                    Call(mb, "OnDestroy");
                }
                behaviours.Remove(mb);
                invokes.RemoveAll(i => (object)i.target == mb);
            }
            c.destroyed = true;
        }

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (!(original is GameObject) && !(original is Component))
            {
                // Only a fresh instance with constructor defaults is made here, with none of the
                // original's fields copied, while Unity's Instantiate copies the serialized data
                // of such an object.
                Object copy = (Object)Activator.CreateInstance(original.GetType(), true);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            GameObject source = original is Component oc ? oc.gameObject : (GameObject)original;
            var map = new Dictionary<Object, Object>();
            GameObject clone = CopyTree(source, map);
            clone.name = source.name + "(Clone)";
            foreach (Object o in map.Values.ToList())
            {
                Remap(o, map);
            }
            if (parent != null)
            {
                clone.transform.SetParent(parent, worldPositionStays);
            }
            if (position.HasValue)
            {
                clone.transform.position = position.Value;
            }
            if (rotation.HasValue)
            {
                clone.transform.rotation = rotation.Value;
            }
            var added = new List<MonoBehaviour>();
            Collect(clone, added);
            foreach (MonoBehaviour mb in added)
            {
                behaviours.Add(mb);
            }
            if (clone.activeInHierarchy)
            {
                ActiveChanged(clone, true);
            }
            return map[original];
        }

        private static void Collect(GameObject go, List<MonoBehaviour> list)
        {
            list.AddRange(go.components.OfType<MonoBehaviour>());
            foreach (Transform child in go.transform.children)
            {
                Collect(child.gameObject, list);
            }
        }

        private static readonly MethodInfo memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name);
            go.components.Clear();
            map[source] = go;
            foreach (Component c in source.components)
            {
                // MemberwiseClone copies every field, serialized or not, and a Dictionary, HashSet
                // or other reference that Remap does not handle stays shared with the original;
                // Unity's Instantiate copies only serialized fields and leaves the rest at their
                // initial values.
                var copy = (Component)memberwiseClone.Invoke(c, null);
                copy.instanceId = ++Object.nextId;
                copy.gameObject = go;
                if (copy is Transform t)
                {
                    t.parentTransform = null;
                    t.children = new List<Transform>();
                    go.transform = t;
                }
                if (copy is MonoBehaviour mb)
                {
                    mb.awoken = false;
                    mb.started = false;
                }
                go.components.Add(copy);
                map[c] = copy;
            }
            foreach (Transform child in source.transform.children)
            {
                GameObject childCopy = CopyTree(child.gameObject, map);
                childCopy.transform.SetParent(go.transform, false);
            }
            if (!source.activeSelf)
            {
                go.SetActive(false);
            }
            return go;
        }

        /// What Unity's serializer would do: references into the copied tree point at the copies,
        /// lists and arrays are the clone's own, runtime listeners are not copied.
        private static void Remap(Object o, Dictionary<Object, Object> map)
        {
            if (!(o is Component) || o is Transform)
            {
                return;
            }
            object Map(object v) => v is Object u && map.TryGetValue(u, out Object mapped) ? mapped : v;
            for (Type t = o.GetType(); t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(o);
                    if (v is Object)
                    {
                        f.SetValue(o, Map(v));
                    }
                    else if (v is Events.UnityEvent)
                    {
                        f.SetValue(o, Activator.CreateInstance(f.FieldType));
                    }
                    else if (v is Array array)
                    {
                        var copy = (Array)array.Clone();
                        for (int i = 0; i < copy.Length; i++)
                        {
                            copy.SetValue(Map(copy.GetValue(i)), i);
                        }
                        f.SetValue(o, copy);
                    }
                    else if (v is IList list && f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(List<>))
                    {
                        var copy = (IList)Activator.CreateInstance(f.FieldType);
                        foreach (object item in list)
                        {
                            copy.Add(Map(item));
                        }
                        f.SetValue(o, copy);
                    }
                }
            }
        }
    }
}
