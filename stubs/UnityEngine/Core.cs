// Stand-in for UnityEngine's object model (Object, GameObject, Component, Transform, RectTransform,
// MonoBehaviour with its messages and coroutines), Time, Input, Cursor, Screen and Debug.
// Not the engine: a plain scene graph that lets the plug-in's code run. EngineLoop is the
// stand-in's own frame driver (the engine's player loop); hosts and tests call EngineLoop.Step.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Only these four flags exist in this stub; Unity's HideFlags also has HideInInspector,
    /// NotEditable and the separate save and unload flags that DontSave and HideAndDontSave
    /// combine.
    /// </summary>
    public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52, HideAndDontSave = 61 }
    public enum CursorLockMode { None, Locked, Confined }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    /// <summary>
    /// Only one required type per attribute is taken here, through m_Type0; Unity's
    /// RequireComponent also has constructors for two and three types.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type m_Type0;
        public RequireComponent(Type type) { m_Type0 = type; }
    }

    public class Object
    {
        internal bool destroyed;
        string ownName = "";
        /// <summary>A component shares its game object's name, as in the engine.</summary>
        public string name
        {
            get => this is Component c && c.gameObject is not null ? c.gameObject.name : ownName;
            set { if (this is Component c && c.gameObject is not null) c.gameObject.name = value; else ownName = value; }
        }
        public HideFlags hideFlags { get; set; }

        internal virtual bool IsAlive => !destroyed;
        internal Object ShallowCopy() => (Object)MemberwiseClone();

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || !a.IsAlive, bNull = b is null || !b.IsAlive;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !IsAlive;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        public static void Destroy(Object obj) { if (obj) EngineLoop.PendingDestroy.Add(obj); }
        /// <summary>
        /// The delay is ignored: the object is queued like Destroy(obj) and goes at the end of the
        /// current Step, whereas Unity waits the given seconds first.
        /// </summary>
        public static void Destroy(Object obj, float delay) => Destroy(obj);
        public static void DestroyImmediate(Object obj) { if (obj) obj.DestroyNow(); }
        /// <summary>
        /// allowDestroyingAssets is ignored in this stub; Unity refuses to destroy an asset unless
        /// it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => DestroyImmediate(obj);
        internal virtual void DestroyNow() { destroyed = true; }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go) go.transform.root.gameObject.sceneHandle = Scene.DontDestroyOnLoadHandle;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneObject(original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var clone = CloneObject(original, null);
            var t = (clone as GameObject)?.transform ?? (clone as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return (T)clone;
        }

        static Object CloneObject(Object original, Transform parent)
        {
            if (original is GameObject go) return GameObject.Clone(go, parent);
            if (original is Component c) return GameObject.Clone(c.gameObject, parent).GetComponent(c.GetType());
            var copy = original.ShallowCopy();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (var o in EngineLoop.AllObjects<T>())
                if (o is Component c ? c.gameObject.activeInHierarchy : !(o is GameObject g) || g.activeInHierarchy)
                    return o;
            return null;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal int sceneHandle;
        bool _activeSelf = true;
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag in this stub, unlike Unity, which throws when the tag is
        /// not defined in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            sceneHandle = SceneManager.GetActiveScene().handle;
            EngineLoop.Register(this);
            bool rect = components.Any(t => typeof(RectTransform).IsAssignableFrom(t));
            Attach(rect ? new RectTransform() : new Transform());
            foreach (var t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public GameObject gameObject => this;
        public Transform transform => (Transform)components[0];
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => IsAlive && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Scene scene => new Scene(transform.root.gameObject.sceneHandle);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            var before = Snapshot();
            _activeSelf = value;
            foreach (var (b, was) in before)
                if (b.IsAlive) b.NotifyActivation(was);
        }

        List<(MonoBehaviour, bool)> Snapshot()
        {
            var list = new List<(MonoBehaviour, bool)>();
            foreach (var mb in GetComponentsInChildren<MonoBehaviour>(true)) list.Add((mb, mb.isActiveAndEnabled));
            return list;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (typeof(RectTransform).IsAssignableFrom(req.m_Type0) && !(transform is RectTransform))
                    SwapToRect();
                else if (GetComponent(req.m_Type0) == null && !typeof(Transform).IsAssignableFrom(req.m_Type0))
                    AddComponent(req.m_Type0);
            }
            if (type == typeof(RectTransform)) { if (!(transform is RectTransform)) SwapToRect(); return transform; }
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is MonoBehaviour mb) mb.OnAdded();
            return c;
        }

        void SwapToRect()
        {
            var old = transform;
            var rt = new RectTransform();
            rt.gameObject = this;
            rt.CopyFrom(old);
            components[0] = rt;
            old.destroyed = true;
        }

        internal void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            EngineLoop.Register(c);
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => c.IsAlive && type.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => components.Where(c => c.IsAlive && c is T).Cast<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(transform, includeInactive, list);
            return list.ToArray();
        }
        static void Collect<T>(Transform t, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            list.AddRange(t.gameObject.GetComponents<T>());
            foreach (var child in t.children.ToArray()) Collect(child, includeInactive, list);
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) list.AddRange(t.gameObject.GetComponents<T>());
            return list.ToArray();
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            var activeBehaviours = Snapshot();
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyNow();
            foreach (var (b, was) in activeBehaviours)
                if (b.gameObject == this && b.IsAlive) b.DestroyBehaviour(was);
            destroyed = true;
            foreach (var c in components) c.destroyed = true;
            transform.SetParent(null);
        }

        internal static GameObject Clone(GameObject original, Transform parent)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var root = CloneTree(original, map);
            foreach (var pair in map.ToArray())
                if (pair.Value is Component c) RemapFields(c, map);
            root.name = original.name + "(Clone)";
            root.transform.SetParent(parent, false);
            root.transform.localPosition = original.transform.localPosition;
            foreach (var mb in root.GetComponentsInChildren<MonoBehaviour>(true)) mb.OnAdded();
            return root;
        }

        static GameObject CloneTree(GameObject src, Dictionary<object, object> map)
        {
            var go = (GameObject)src.ShallowCopy();
            typeof(GameObject).GetField(nameof(components), BindingFlags.Instance | BindingFlags.NonPublic).SetValue(go, new List<Component>());
            go.sceneHandle = SceneManager.GetActiveScene().handle;
            EngineLoop.Register(go);
            map[src] = go;
            foreach (var c in src.components)
            {
                var copy = (Component)c.ShallowCopy();
                copy.ResetClone();
                go.Attach(copy);
                map[c] = copy;
            }
            foreach (var child in src.transform.children)
            {
                var childCopy = CloneTree(child.gameObject, map);
                childCopy.transform.parentField = null;
                childCopy.transform.SetParent(go.transform, false);
            }
            return go;
        }

        static void RemapFields(Component c, Dictionary<object, object> map)
        {
            for (var type = c.GetType(); type != null && type != typeof(Component); type = type.BaseType)
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.FieldType.IsValueType || f.Name == nameof(Transform.children)) continue;
                    var v = f.GetValue(c);
                    if (v != null && map.TryGetValue(v, out var mapped)) f.SetValue(c, mapped);
                }
        }

        /// <summary>
        /// Only an exact name match on an active object is found here; Unity's GameObject.Find also
        /// takes a '/'-separated path and walks the hierarchy along it.
        /// </summary>
        public static GameObject Find(string name) =>
            EngineLoop.AllObjects<GameObject>().FirstOrDefault(g => g.activeInHierarchy && g.name == name);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        /// <summary>
        /// Read-only in this stub; Unity's Component.tag can also be set, which changes the game
        /// object's tag.
        /// </summary>
        public string tag => gameObject.tag;
        internal override bool IsAlive => !destroyed && gameObject != null && !gameObject.destroyed;
        internal virtual void ResetClone() { }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => gameObject.GetComponentsInParent<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (this is Transform) { gameObject.DestroyNow(); return; }
            if (this is MonoBehaviour mb && mb.IsAlive) mb.DestroyBehaviour(mb.isActiveAndEnabled);
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                bool was = isActiveAndEnabled;
                _enabled = value;
                if (this is MonoBehaviour mb) mb.NotifyActivation(was);
            }
        }
        public bool isActiveAndEnabled => IsAlive && _enabled && gameObject.activeInHierarchy;
    }

    public class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waiting;
        internal bool done;
        internal MonoBehaviour owner;
    }

    public class YieldInstruction { }
    public class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float until;
        /// <summary>
        /// The end time is fixed when the object is built, so a cached instance yielded again later
        /// ends at once; Unity counts the seconds from each yield.
        /// </summary>
        public WaitForSeconds(float seconds) { until = Time.time + seconds; }
    }
    /// <summary>
    /// A plain class here that counts from construction; Unity's WaitForSecondsRealtime is a
    /// CustomYieldInstruction that starts its clock when first checked and can be reset and reused.
    /// </summary>
    public class WaitForSecondsRealtime
    {
        internal readonly float until;
        public WaitForSecondsRealtime(float time) { until = Time.realtimeSinceStartup + time; }
    }

    public class MonoBehaviour : Behaviour
    {
        bool awoken, started, disabledOnce;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        internal override void ResetClone()
        {
            awoken = started = false;
            typeof(MonoBehaviour).GetField(nameof(coroutines), BindingFlags.Instance | BindingFlags.NonPublic).SetValue(this, new List<Coroutine>());
        }

        internal void OnAdded()
        {
            if (gameObject.activeInHierarchy) EnsureAwake();
            if (isActiveAndEnabled) Send("OnEnable");
        }

        void EnsureAwake()
        {
            if (awoken) return;
            awoken = true;
            Send("Awake");
        }

        /// <summary>
        /// Setting enabled to false also stops the behaviour's coroutines here; in Unity, disabling
        /// a behaviour leaves its coroutines running, and only deactivating or destroying the game
        /// object stops them.
        /// </summary>
        internal void NotifyActivation(bool wasActive)
        {
            if (gameObject.activeInHierarchy) EnsureAwake();
            bool now = isActiveAndEnabled;
            if (now == wasActive) return;
            if (now) Send("OnEnable");
            else { StopAllCoroutines(); Send("OnDisable"); }
        }

        internal void DestroyBehaviour(bool wasActive)
        {
            StopAllCoroutines();
            if (wasActive) Send("OnDisable");
            if (awoken) Send("OnDestroy");
            destroyed = true;
        }

        internal void TryStart()
        {
            if (started || !isActiveAndEnabled) return;
            started = true;
            var m = FindMessage("Start");
            if (m == null) return;
            var result = Invoke(m);
            if (result is IEnumerator routine) StartCoroutine(routine);
        }

        internal object Send(string message)
        {
            var m = FindMessage(message);
            return m == null ? null : Invoke(m);
        }

        object Invoke(MethodInfo m)
        {
            try { return m.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return null; }
        }

        static readonly Dictionary<(Type, string), MethodInfo> messageCache = new Dictionary<(Type, string), MethodInfo>();
        MethodInfo FindMessage(string name)
        {
            var key = (GetType(), name);
            if (messageCache.TryGetValue(key, out var cached)) return cached;
            MethodInfo found = null;
            for (var t = GetType(); t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
                found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return messageCache[key] = found;
        }

        /// <summary>
        /// Starts even when the behaviour is disabled or its game object inactive, running up to
        /// the first yield; Unity refuses to start a coroutine on an inactive game object and logs
        /// an error.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { owner = this };
            co.stack.Push(routine);
            coroutines.Add(co);
            EngineLoop.Advance(co);
            return co;
        }

        public void StopAllCoroutines()
        {
            foreach (var co in coroutines) co.done = true;
            coroutines.Clear();
        }

    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentField;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 _localPosition;
        Quaternion _localRotation = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        internal override void ResetClone()
        {
            typeof(Transform).GetField(nameof(children), BindingFlags.Instance | BindingFlags.NonPublic).SetValue(this, new List<Transform>());
        }

        internal virtual void CopyFrom(Transform other)
        {
            parentField = other.parentField;
            if (parentField != null) parentField.children[parentField.children.IndexOf(other)] = this;
            children.AddRange(other.children);
            foreach (var c in children) c.parentField = this;
            _localPosition = other._localPosition;
            _localRotation = other._localRotation;
            localScale = other.localScale;
        }

        public Transform parent { get => parentField; set => SetParent(value); }
        public Transform root { get { var t = this; while (t.parentField != null) t = t.parentField; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform p) => SetParent(p, true);
        /// <summary>
        /// With worldPositionStays only the world position is kept; Unity also keeps world rotation
        /// and scale by adjusting the local ones.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this) return;
            var world = position;
            var wasActive = gameObject.activeInHierarchy;
            parentField?.children.Remove(this);
            parentField = p;
            p?.children.Add(this);
            if (worldPositionStays) position = world;
            if (wasActive != gameObject.activeInHierarchy)
                foreach (var mb in gameObject.GetComponentsInChildren<MonoBehaviour>(true))
                    mb.NotifyActivation(mb.IsAlive && mb.enabled && wasActive && mb.gameObject.activeSelf);
        }

        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.IsAlive && c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t.parentField) if (t == p) return true;
            return false;
        }

        public int GetSiblingIndex() => parentField?.children.IndexOf(this) ?? 0;
        public void SetSiblingIndex(int index)
        {
            if (parentField == null) return;
            parentField.children.Remove(this);
            parentField.children.Insert(Math.Max(0, Math.Min(index, parentField.children.Count)), this);
        }

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
        public Vector3 position
        {
            get => parentField == null ? _localPosition : parentField.TransformPoint(_localPosition);
            set => _localPosition = parentField == null ? value : parentField.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentField == null ? _localRotation : parentField.rotation * _localRotation;
            set => _localRotation = parentField == null ? value : Quaternion.Inverse(parentField.rotation) * value;
        }
        public Vector3 lossyScale => parentField == null ? localScale : Vector3.Scale(parentField.lossyScale, localScale);

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var local = Quaternion.Inverse(rotation) * (p - position);
            var s = lossyScale;
            return new Vector3(s.x == 0 ? 0 : local.x / s.x, s.y == 0 ? 0 : local.y / s.y, s.z == 0 ? 0 : local.z / s.z);
        }


        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
        public Vector2 anchoredPosition { get; set; }

        internal override void CopyFrom(Transform other)
        {
            base.CopyFrom(other);
            localPosition = Vector3.zero;
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var delta = value - offsetMin;
                sizeDelta -= delta;
                anchoredPosition += Vector2.Scale(delta, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var delta = value - offsetMax;
                sizeDelta += delta;
                anchoredPosition += Vector2.Scale(delta, pivot);
            }
        }

        Vector2 ParentSize()
        {
            if (parent is RectTransform p) return p.rect.size;
            var scaler = gameObject.GetComponent<UI.CanvasScaler>();
            float factor = scaler != null && scaler.referenceResolution.x > 0 ? Screen.width / scaler.referenceResolution.x : 1f;
            return new Vector2(Screen.width / factor, Screen.height / factor);
        }

        public Rect rect
        {
            get
            {
                Vector2 size;
                if (parent is RectTransform || gameObject.GetComponent<Canvas>() != null)
                {
                    var ps = ParentSize();
                    size = Vector2.Scale(anchorMax - anchorMin, ps) + sizeDelta;
                    if (!(parent is RectTransform)) size = ps;
                }
                else size = sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
    }

    /// <summary>The stand-in's frame driver: what the engine's player loop does each frame.</summary>
    public static class EngineLoop
    {
        static readonly List<WeakReference<Object>> objects = new List<WeakReference<Object>>();
        // The scene graph is held strongly until destroyed, as the engine does; other objects
        // (textures, sprites) may be collected once unreferenced.
        static readonly HashSet<GameObject> live = new HashSet<GameObject>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();

        internal static void Register(Object o)
        {
            objects.Add(new WeakReference<Object>(o));
            if (o is GameObject go) live.Add(go);
        }

        internal static IEnumerable<T> AllObjects<T>(bool includeDestroyed = false) where T : class
        {
            foreach (var w in objects.ToArray())
                if (w.TryGetTarget(out var o) && o is T t && (includeDestroyed || o.IsAlive)) yield return t;
        }

        internal static void Advance(Coroutine co)
        {
            while (!co.done && co.stack.Count > 0)
            {
                if (co.waiting != null && !Ready(co.waiting)) return;
                co.waiting = null;
                var top = co.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); co.done = true; break; }
                if (!moved) { co.stack.Pop(); continue; }
                var y = top.Current;
                if (y is IEnumerator nested) { co.stack.Push(nested); continue; }
                co.waiting = y ?? NextFrame;
                return;
            }
            co.done = true;
            co.owner?.coroutines.Remove(co);
        }

        static readonly object NextFrame = new object();
        static object frameMarker;

        static bool Ready(object waiting)
        {
            switch (waiting)
            {
                case WaitForSecondsRealtime w: return Time.realtimeSinceStartup >= w.until;
                case WaitForSeconds w: return Time.time >= w.until;
                case Coroutine c: return c.done;
                case WaitForEndOfFrame _: return frameMarker == EndOfFrame;
                // Any other yielded value, including a CustomYieldInstruction, resumes on the next
                // frame here; Unity keeps a CustomYieldInstruction waiting while its keepWaiting
                // is true.
                default: return frameMarker != null && frameMarker != EndOfFrame;
            }
        }
        static readonly object EndOfFrame = new object();

        /// <summary>Runs one frame: scene loads, Start, Update, coroutines, LateUpdate, OnGUI, destroys.</summary>
        public static void Step(float deltaTime = 1f / 60f)
        {
            Time.Advance(deltaTime);
            SceneManager.ProcessPendingLoad();
            var behaviours = AllObjects<MonoBehaviour>().ToList();
            foreach (var b in behaviours) if (b.IsAlive) b.TryStart();
            foreach (var b in behaviours) if (b.isActiveAndEnabled) b.Send("Update");
            frameMarker = NextFrame;
            foreach (var b in behaviours) RunCoroutines(b, c => !(c.waiting is WaitForEndOfFrame));
            foreach (var b in behaviours) if (b.isActiveAndEnabled) b.Send("LateUpdate");
            foreach (var b in behaviours) if (b.isActiveAndEnabled) b.Send("OnGUI");
            frameMarker = EndOfFrame;
            foreach (var b in behaviours) RunCoroutines(b, c => c.waiting is WaitForEndOfFrame);
            frameMarker = null;
            foreach (var o in PendingDestroy.ToArray()) Object.DestroyImmediate(o);
            PendingDestroy.Clear();
            Input.EndFrame();
            objects.RemoveAll(w => !w.TryGetTarget(out var o) || o.destroyed);
            live.RemoveWhere(go => go.destroyed);
        }

        static void RunCoroutines(MonoBehaviour b, Func<Coroutine, bool> filter)
        {
            if (!b.isActiveAndEnabled) return;
            foreach (var co in b.coroutines.ToArray()) if (co.waiting != null && filter(co)) Advance(co);
        }

        public static void Step(int frames, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < frames; i++) Step(deltaTime);
        }

        /// <summary>Destroys every object and resets time, input and scenes (a fresh player).</summary>
        public static void Reset()
        {
            foreach (var go in AllObjects<GameObject>().ToArray()) if (go.transform.parent == null) go.DestroyNow();
            objects.Clear();
            live.Clear();
            PendingDestroy.Clear();
            Time.Reset();
            Input.Reset();
            Debug.Logged.Clear();
            SceneManager.Reset();
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        /// <summary>
        /// Advances only by the deltaTime passed to EngineLoop.Step, like the other clocks here;
        /// Unity's realtimeSinceStartup follows the real clock.
        /// </summary>
        public static float realtimeSinceStartup { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            deltaTime = dt * timeScale;
            unscaledTime += dt;
            realtimeSinceStartup += dt;
            time += deltaTime;
        }

        internal static void Reset()
        {
            time = unscaledTime = realtimeSinceStartup = deltaTime = unscaledDeltaTime = 0;
            timeScale = 1f;
            frameCount = 0;
        }
    }

    /// <summary>Mouse state; SetMouseButton and mousePosition are the stand-in's way to feed input.</summary>
    public static class Input
    {
        static readonly bool[] held = new bool[3], down = new bool[3], up = new bool[3];
        public static Vector3 mousePosition { get; set; }

        public static bool GetMouseButton(int button) => held[button];
        public static bool GetMouseButtonDown(int button) => down[button];
        public static bool GetMouseButtonUp(int button) => up[button];
        /// <summary>No raw mouse motion is fed; the cursor follows mousePosition.</summary>
        public static float GetAxisRaw(string axisName) => 0f;

        public static void SetMouseButton(int button, bool pressed)
        {
            if (held[button] == pressed) return;
            held[button] = pressed;
            if (pressed) down[button] = true; else up[button] = true;
        }

        internal static void EndFrame()
        {
            Array.Clear(down, 0, 3);
            Array.Clear(up, 0, 3);
        }
        internal static void Reset()
        {
            Array.Clear(held, 0, 3);
            EndFrame();
            mousePosition = Vector3.zero;
        }
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 unless code sets it; Unity's Screen.width and Screen.height are
        /// read-only and report the real window size.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Debug
    {
        /// <summary>Everything logged, for the stand-in's users to read.</summary>
        public static readonly List<string> Logged = new List<string>();
        /// <summary>
        /// Messages are only stored in Logged, and warnings and errors are kept no differently from
        /// plain logs; Unity writes each to its console with its log type.
        /// </summary>
        public static void Log(object message) => Logged.Add(message?.ToString());
        public static void LogWarning(object message) => Logged.Add(message?.ToString());
        public static void LogError(object message) => Logged.Add(message?.ToString());
        public static void LogException(Exception exception) => Logged.Add("Exception: " + exception);
    }
}
