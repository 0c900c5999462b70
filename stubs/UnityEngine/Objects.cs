// Stand-in for the Unity engine (UnityEngine): Object, GameObject, components, Transform, coroutines, scenes and
// Animator; the player loop itself is in EngineHost.cs; no renderer, only what the game calls.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public class Object
    {
        private string _name;
        // Destroy() only queues; the object is destroyed (and compares equal to null) at the end of the frame.
        internal bool destroyed, destroyPending;

        public string name
        {
            get => this is Component c ? c.gameObject._name : _name;
            set { if (this is Component c) c.gameObject._name = value; else _name = value; }
        }

        public HideFlags hideFlags { get; set; }

        private static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xa = Alive(x), ya = Alive(y);
            return xa && ya ? ReferenceEquals(x, y) : xa == ya;
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => Alive(exists);

        public override bool Equals(object other) => (other == null || other is Object) && this == (Object)other;

        public override int GetHashCode() => base.GetHashCode();

        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static void Destroy(Object obj)
        {
            // A Transform is ignored here without any message, unlike Unity, which refuses to
            // destroy a Transform and logs an error.
            if (!Alive(obj) || obj.destroyPending || obj is Transform) return;
            obj.destroyPending = true;
            EngineHost.QueueDestroy(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            while (go.transform.parent != null) go = go.transform.parent.gameObject;
            go.dontDestroyOnLoad = true;
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return (T)(Object)GameObject.CloneTree(go, parent, worldPositionStays);
            if (original is Component c)
            {
                GameObject copy = GameObject.CloneTree(c.gameObject, parent, worldPositionStays);
                return (T)(Object)copy.components[c.gameObject.components.IndexOf(c)];
            }
            // Other assets are copied field by field, so their arrays, lists and nested objects
            // stay shared with the original, unlike Unity, which gives the clone its own copy of
            // serialized data.
            var clone = (Object)original.MemberwiseClone();
            clone.destroyPending = false;
            clone._name = original._name + "(Clone)";
            return (T)clone;
        }

        internal Object ShallowCopy() => (Object)MemberwiseClone();

        public static T FindAnyObjectByType<T>() where T : Object
        {
            foreach (GameObject go in EngineHost.gameObjects)
            {
                if (!go.activeInHierarchy) continue;
                // Only components are searched, so asking for GameObject gives null in this stub,
                // unlike Unity, which can also return an active GameObject.
                foreach (Component c in go.components)
                    if (c is T t && !c.destroyed) return t;
            }
            return null;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool dontDestroyOnLoad;
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            EngineHost.gameObjects.Add(this);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_active == value) return;
            _active = value;
            EngineHost.RefreshTree(this);
        }

        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            Attach(c);
            if (c is MonoBehaviour b) EngineHost.Refresh(b);
            return c;
        }

        private void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour b) EngineHost.behaviours.Add(b);
            else if (c is Camera cam) Camera.cameras.Add(cam);
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
                if (c is T t && !c.destroyed) return t;
            return default;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            GetComponents(list);
            return list.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component c in components)
                if (c is T t && !c.destroyed) results.Add(t);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] found = GetComponentsInChildren<T>(includeInactive);
            return found.Length > 0 ? found[0] : default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            if (includeInactive || activeInHierarchy) Collect(this, list, includeInactive);
            return list.ToArray();
        }

        private static void Collect<T>(GameObject go, List<T> list, bool includeInactive)
        {
            foreach (Component c in go.components)
                if (c is T t && !c.destroyed) list.Add(t);
            foreach (Transform child in go.transform.children)
                if (includeInactive || child.gameObject._active) Collect(child.gameObject, list, includeInactive);
        }

        // Instantiate: copies the hierarchy (components copied field by field), then wakes it like Unity.
        internal static GameObject CloneTree(GameObject original, Transform parent, bool worldPositionStays)
        {
            GameObject copy = CopyTree(original, null);
            copy.name = original.name + "(Clone)";
            // Without a parent, the clone keeps the original's local position and rotation as its
            // world ones, so a copy of a child object can land elsewhere, unlike Unity, which
            // places the clone at the original's world position.
            if (parent != null)
            {
                if (worldPositionStays)
                {
                    copy.transform.position = original.transform.position;
                    copy.transform.rotation = original.transform.rotation;
                }
                copy.transform.SetParent(parent, worldPositionStays);
            }
            EngineHost.RefreshTree(copy);
            return copy;
        }

        private static GameObject CopyTree(GameObject original, Transform parent)
        {
            var copy = new GameObject(original.name) { layer = original.layer, tag = original.tag, hideFlags = original.hideFlags, _active = original._active };
            Transform t = copy.transform, o = original.transform;
            t.localPosition = o.localPosition;
            t.localRotation = o.localRotation;
            t.localScale = o.localScale;
            if (parent != null) t.AttachTo(parent);
            foreach (Component c in original.components)
            {
                if (c is Transform || c.destroyed) continue;
                // References held by a copied component still point at the original objects,
                // including objects inside the copied tree, unlike Unity, which redirects
                // references within the hierarchy to their clones.
                var clone = (Component)c.ShallowCopy();
                clone.destroyPending = false;
                if (clone is MonoBehaviour b) b.awoken = b.started = b.isOn = false;
                copy.Attach(clone);
            }
            foreach (Transform child in original.transform.children.ToArray())
                CopyTree(child.gameObject, t);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => gameObject.GetComponents(results);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour b) EngineHost.Refresh(b);
            }
        }

        internal bool isActiveAndEnabled => _enabled && !destroyed && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        // awoken: Awake sent; isOn: OnEnable sent and not yet OnDisable; started: Start sent.
        internal bool awoken, started, isOn;

        public Coroutine StartCoroutine(IEnumerator routine) => EngineHost.StartCoroutine(this, routine);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform _parent;
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;

        internal Transform() { }

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(_localPosition, _localRotation, _localScale);
                return _parent is null ? local : _parent.localToWorldMatrix * local;
            }
        }

        public Vector3 position
        {
            get => _parent is null ? _localPosition : _parent.localToWorldMatrix.MultiplyPoint3x4(_localPosition);
            set => _localPosition = _parent is null ? value : _parent.localToWorldMatrix.inverse.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => _parent is null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        internal Vector3 lossyScale => _parent is null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);

        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public void LookAt(Vector3 worldPosition) => rotation = Quaternion.LookRotation(worldPosition - position);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, _parent)) return;
            bool wasActive = gameObject.activeInHierarchy;
            Vector3 p = position, s = lossyScale;
            Quaternion r = rotation;
            AttachTo(parent);
            if (worldPositionStays)
            {
                position = p;
                rotation = r;
                Vector3 ps = parent is null ? Vector3.one : parent.lossyScale;
                localScale = new Vector3(ps.x != 0f ? s.x / ps.x : 0f, ps.y != 0f ? s.y / ps.y : 0f, ps.z != 0f ? s.z / ps.z : 0f);
            }
            if (wasActive != gameObject.activeInHierarchy) EngineHost.RefreshTree(gameObject);
        }

        internal void AttachTo(Transform parent)
        {
            _parent?.children.Remove(this);
            _parent = parent;
            parent?.children.Add(this);
        }

        // A child by name, or a path of names separated by '/'.
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in t.children)
                    if (child.name == part) { next = child; break; }
                if (next is null) return null;
                t = next;
            }
            return t;
        }
    }

    public class Collider : Component { }

    public class YieldInstruction { }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waitingFor;
        internal int yieldFrame;
        internal bool done;
    }

    // isDone is read by the coroutine scheduler each frame; subclasses say when they are done.
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone => IsDoneCore;
        protected internal virtual bool IsDoneCore => true;
    }

    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }

    public class RuntimeAnimatorController : Object { }

    public class Animator : Behaviour
    {
        private readonly Dictionary<int, int> _integers = new Dictionary<int, int>();

        public AnimatorCullingMode cullingMode { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;

        public static int StringToHash(string name)
        {
            uint h = 2166136261;
            foreach (char ch in name) h = (h ^ ch) * 16777619;
            return (int)h;
        }

        /// <summary>
        /// Parameters are only stored and drive nothing, and an unknown id is accepted without
        /// notice, unlike Unity, where they feed the controller's transitions and a missing
        /// parameter gives a warning.
        /// </summary>
        public void SetInteger(int id, int value) => _integers[id] = value;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string menuName { get; set; }
    }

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
    public sealed class SerializeField : Attribute { }

    public enum RuntimeInitializeLoadType
    {
        AfterSceneLoad = 0, BeforeSceneLoad = 1, AfterAssembliesLoaded = 2, BeforeSplashScreen = 3, SubsystemRegistration = 4
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute() { }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
        public RuntimeInitializeLoadType loadType { get; set; }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        /// <summary>
        /// Fixed at 0 for every scene, unlike Unity, which gives the scene's place in the build
        /// list.
        /// </summary>
        public int buildIndex => 0;
    }

    public class SceneManager
    {
        /// <summary>
        /// Always a default Scene, and LoadScene below ignores the index it is given, whereas Unity
        /// opens the scene chosen by that index.
        /// </summary>
        public static Scene GetActiveScene() => default;

        // Only records the request: EngineHost reloads at the end of the frame.
        public static void LoadScene(int sceneBuildIndex) => EngineHost.sceneLoadRequested = true;
    }
}
