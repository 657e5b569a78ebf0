// Stand-in for the Unity engine's object model: objects that equal null once destroyed, game objects with
// their components and transforms, copying (Instantiate), activation (OnEnable), and the frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32, HideAndDontSave = 61 }

    public class Object : Il2CppObjectBase
    {
        /// <summary>Every object not destroyed yet, in the order they were made.</summary>
        internal static readonly List<Object> Live = new();
        internal bool _destroyed;
        private string _name = "";

        public Object() => Live.Add(this);
        public Object(IntPtr pointer) : base(pointer) => Live.Add(this);

        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => (int)Pointer;

        private static bool Alive(Object o) => o is not null && !o._destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object x, Object y) => Alive(x) || Alive(y) ? ReferenceEquals(x, y) : true;
        public static bool operator !=(Object x, Object y) => !(x == y);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => Pointer.GetHashCode();

        // ---- destroying ----
        private static readonly List<(Object Target, float At)> Due = new();
        public static void Destroy(Object obj, float t = 0f) { if (Alive(obj)) Due.Add((obj, Time.time + t)); }
        public static void DestroyImmediate(Object obj) { if (Alive(obj)) obj.Dispose(); }

        /// <summary>
        /// Destroying here only marks the object and drops it from Live, whereas Unity also calls
        /// OnDisable and OnDestroy on the behaviours; this stub never calls either.
        /// </summary>
        internal virtual void Dispose()
        {
            _destroyed = true;
            Live.Remove(this);
        }

        /// <summary>Carries out the destroys that are due: at the frame's end, or later when a delay was given.</summary>
        internal static void DestroyDue()
        {
            var due = Due.Where(d => d.At <= Time.time).ToList();
            Due.RemoveAll(d => d.At <= Time.time);
            foreach (var (target, _) in due) DestroyImmediate(target);
        }

        /// <summary>The live objects of the type in the world; components only on active game objects.</summary>
        public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object =>
            new(Live.OfType<T>().Where(o => o is not Component c || c.gameObject.activeInHierarchy && c.gameObject.scene.IsValid()).ToArray());

        /// <summary>
        /// A target that is not a root keeps its whole root here, whereas Unity accepts only root
        /// game objects and components on them.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject._kept = true;
        }

        // ---- copying ----
        /// <summary>A game object is copied with its children and components; anything else member by member.</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject go) return (T)(Object)Instantiate(go, null);
            // Copying a component copies only that component, with no game object of its own,
            // whereas Unity copies the component's whole game object and returns the component on
            // the copy.
            var copy = (Object)original.MemberwiseClone();
            copy.Pointer = Il2CppInterop.Runtime.IL2CPP.NewObject();
            copy.name = original.name + "(Clone)";
            Live.Add(copy);
            return (T)copy;
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var copy = Copy(original, null);
            copy.transform.localPosition = position;
            copy.transform.localRotation = rotation;
            return Woken(copy);
        }

        public static GameObject Instantiate(GameObject original, Transform parent) => Woken(Copy(original, parent));

        /// <summary>
        /// Only OnEnable is called on a new copy, whereas Unity calls Awake first and Start before
        /// the first Update; this stub never calls either of those.
        /// </summary>
        private static GameObject Woken(GameObject copy)
        {
            if (copy.activeInHierarchy) GameObject.Enabled(copy);
            return copy;
        }

        /// <summary>The copy of a hierarchy. A field or list element that points into the original hierarchy points
        /// into the copy; other references stay.</summary>
        private static GameObject Copy(GameObject original, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            var root = CopyTree(original, parent, map);
            root.name = original.name + "(Clone)";
            root.transform.localPosition = parent == null ? original.transform.position : original.transform.localPosition;
            // Every field is copied, private and unserialized ones included, whereas Unity copies
            // only serialized fields.
            foreach (var component in map.Values.OfType<Component>().Where(c => c is not Transform))
                for (var type = component.GetType(); type != typeof(Component); type = type.BaseType)
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        field.SetValue(component, Remap(field.GetValue(component), map));
            return root;
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return map.TryGetValue(o, out var copy) ? copy : o;
            var type = value?.GetType();
            if (type == null || !type.IsGenericType || type.GetGenericTypeDefinition() != typeof(Il2CppSystem.Collections.Generic.List<>)) return value;
            var list = Activator.CreateInstance(type);
            var add = type.GetMethod("Add");
            foreach (var item in (IEnumerable)value) add.Invoke(list, new[] { Remap(item, map) });
            return list;
        }

        private static GameObject CopyTree(GameObject original, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(original.name) { layer = original.layer, hideFlags = original.hideFlags, _activeSelf = original.activeSelf };
            map[original] = copy;
            var t = copy.transform;
            t._parent = parent;
            parent?._children.Add(t);
            (t.localPosition, t.localRotation, t.localScale) = (original.transform.localPosition, original.transform.localRotation, original.transform.localScale);
            map[original.transform] = t;
            foreach (var component in original._components.Where(c => c is not Transform))
            {
                var clone = (Component)component.MemberwiseClone();
                clone.Pointer = Il2CppInterop.Runtime.IL2CPP.NewObject();
                clone._gameObject = copy;
                Live.Add(clone);
                copy._components.Add(clone);
                map[component] = clone;
            }
            foreach (var child in original.transform._children) CopyTree(child.gameObject, t, map);
            return copy;
        }
    }

    public struct Scene
    {
        private readonly bool _valid;
        internal Scene(bool valid) => _valid = valid;
        /// <summary>False for assets (prefabs), which lie in no scene.</summary>
        public bool IsValid() => _valid;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new();
        internal bool _activeSelf = true, _asset, _kept;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            _asset = EngineLoop.MakingAssets;
            transform = new Transform { _gameObject = this };
            _components.Add(transform);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform._parent == null || transform._parent.gameObject.activeInHierarchy);
        public Scene scene => new(!transform.root.gameObject._asset);

        /// <summary>
        /// Deactivating calls nothing here, whereas Unity calls OnDisable on behaviours that leave
        /// the active hierarchy; the same holds for the enabled setter below.
        /// </summary>
        public void SetActive(bool value)
        {
            var was = activeInHierarchy;
            _activeSelf = value;
            if (!was && activeInHierarchy) Enabled(this);
        }

        /// <summary>Calls OnEnable of the behaviours that just became active in the hierarchy.</summary>
        internal static void Enabled(GameObject go)
        {
            if (!go.scene.IsValid()) return;
            foreach (var behaviour in go.GetComponentsInChildren<Behaviour>())
                if (behaviour.enabled) EngineLoop.Call(behaviour, "OnEnable");
        }

        public T AddComponent<T>() where T : Component
        {
            var type = typeof(T);
            T component;
            if (type.GetConstructor(Type.EmptyTypes) != null) component = (T)Activator.CreateInstance(type);
            else if (ClassInjector.IsTypeRegisteredInIl2Cpp(type)) component = (T)Activator.CreateInstance(type, Il2CppInterop.Runtime.IL2CPP.NewObject());
            else throw new InvalidOperationException($"AddComponent: {type.Name} is not registered in IL2CPP");
            component._gameObject = this;
            _components.Add(component);
            if (component is Behaviour behaviour && activeInHierarchy && scene.IsValid()) EngineLoop.Call(behaviour, "OnEnable");
            return component;
        }

        public T GetComponent<T>() where T : class => _components.OfType<T>().FirstOrDefault();

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            var found = new List<T>();
            void Walk(GameObject go)
            {
                if (!includeInactive && !go.activeInHierarchy) return;
                found.AddRange(go._components.OfType<T>());
                foreach (var child in go.transform._children) Walk(child.gameObject);
            }
            Walk(this);
            return new Il2CppArrayBase<T>(found.ToArray());
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T GetComponentInParent<T>(bool includeInactive = false) where T : class
        {
            for (var t = transform; t != null; t = t._parent)
                if ((includeInactive || t.gameObject.activeInHierarchy) && t.gameObject.GetComponent<T>() is T found) return found;
            return null;
        }

        internal override void Dispose()
        {
            foreach (var child in transform._children.ToList()) child.gameObject.Dispose();
            foreach (var component in _components.ToList()) component.Dispose();
            transform._parent?._children.Remove(transform);
            base.Dispose();
        }
    }

    public class Component : Object
    {
        internal GameObject _gameObject;
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject.transform;
        public override string name { get => _gameObject.name; set => _gameObject.name = value; }
        public T GetComponent<T>() where T : class => _gameObject.GetComponent<T>();
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false) where T : class => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) where T : class => _gameObject.GetComponentInParent<T>(includeInactive);

        internal override void Dispose()
        {
            _gameObject._components.Remove(this);
            base.Dispose();
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }

        public bool enabled
        {
            get => _enabled;
            set
            {
                var was = _enabled;
                _enabled = value;
                if (!was && value && gameObject.activeInHierarchy && gameObject.scene.IsValid()) EngineLoop.Call(this, "OnEnable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public class ScriptableObject : Object { }

    /// <summary>Positions compose with the parent's position and scale; rotations are kept but not applied.</summary>
    public class Transform : Component
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 localEulerAngles => localRotation.eulerAngles;

        public Transform parent { get => _parent; set => SetParent(value); }
        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];
        /// <summary>
        /// Only a direct child's name matches here, whereas Unity's Find also follows paths
        /// separated by '/'.
        /// </summary>
        public Transform Find(string n) => _children.FirstOrDefault(c => c.name == n);

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Vector3 TransformPoint(Vector3 local) => position + Vector3.Scale(lossyScale, local);
        public Vector3 InverseTransformPoint(Vector3 world)
        {
            var (d, s) = (world - position, lossyScale);
            return new Vector3(d.x / s.x, d.y / s.y, d.z / s.z);
        }

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            var was = gameObject.activeInHierarchy;
            var world = position;
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
            // Only the position is kept here, whereas Unity also keeps the world rotation and
            // scale by adjusting localRotation and localScale.
            if (worldPositionStays) position = world;
            if (!was && gameObject.activeInHierarchy) GameObject.Enabled(gameObject);
        }
    }

    public static class Resources
    {
        /// <summary>Every live object of the type: assets and inactive ones included.</summary>
        public static Il2CppArrayBase<T> FindObjectsOfTypeAll<T>() where T : Object => new(Object.Live.OfType<T>().ToArray());
    }

    public static class Time
    {
        public static float time { get; internal set; }
        /// <summary>
        /// Every frame lasts exactly 1/30 s here, whereas Unity's deltaTime follows the real frame
        /// time.
        /// </summary>
        public static float deltaTime => EngineLoop.FrameSeconds;
    }

    /// <summary>The engine's side that the host program drives: the frame loop, scenes and assets (stand-in only).</summary>
    public static class EngineLoop
    {
        public const float FrameSeconds = 1f / 30f;

        /// <summary>While true, new game objects are assets (prefabs): in no scene, never updated or enabled.</summary>
        public static bool MakingAssets { get; set; }

        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new();

        /// <summary>One frame: the clock moves on, active behaviours get Update, then due destroys happen.</summary>
        public static void Step()
        {
            Time.time += FrameSeconds;
            foreach (var behaviour in Object.Live.OfType<MonoBehaviour>().ToList())
                if (behaviour && behaviour.enabled && behaviour.gameObject.activeInHierarchy && behaviour.gameObject.scene.IsValid())
                    Call(behaviour, "Update");
            Object.DestroyDue();
        }

        /// <summary>Leaves the world: every scene root not kept by DontDestroyOnLoad is destroyed.</summary>
        public static void UnloadScene()
        {
            foreach (var go in Object.Live.OfType<GameObject>().ToList())
                if (go && go.transform._parent == null && !go._asset && !go._kept) Object.DestroyImmediate(go);
        }

        /// <summary>Calls a behaviour's message method (Update, OnEnable) as the engine does; an exception is logged.</summary>
        internal static void Call(Behaviour behaviour, string message)
        {
            var type = behaviour.GetType();
            if (!Methods.TryGetValue((type, message), out var method))
            {
                for (var t = type; method == null && t != null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                Methods[(type, message)] = method;
            }
            try { method?.Invoke(behaviour, null); }
            catch (TargetInvocationException e) { Console.WriteLine($"[Exception] {type.Name}.{message}: {e.InnerException}"); }
        }
    }
}

namespace UnityEngine.Events
{
    /// <summary>The engine's delegate, made from a managed one.</summary>
    public class UnityAction<T> : Il2CppObjectBase
    {
        private readonly Action<T> _action;
        public UnityAction(Action<T> action) => _action = action;
        public void Invoke(T arg) => _action(arg);
        public static implicit operator UnityAction<T>(Action<T> action) => new(action);
    }
}
