// Stand-in for the game engine's (UnityEngine's) object model: live objects, game objects and
// their components, transforms, scenes, time and the device's abilities. Destroy takes effect at
// once, and no component runs by itself except a MonoBehaviour's own OnEnable.
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        static readonly HashSet<Object> live = [];
        static int nextId;
        readonly int id = ++nextId;
        string objectName = "";

        public Object() => live.Add(this);

        public virtual string name { get => objectName; set => objectName = value; }
        public int GetInstanceID() => id;

        /// <summary>False once destroyed, as for a missing object.</summary>
        public static implicit operator bool(Object o) => o is not null && live.Contains(o);

        public static void Destroy(Object o) { if (o) o.OnDestroy(); }
        private protected virtual void OnDestroy() => live.Remove(this);

        public static void DontDestroyOnLoad(Object o) =>
            SceneManager.MoveGameObjectToScene(o as GameObject ?? ((Component)o).gameObject, SceneManager.DontDestroyOnLoadScene);

        /// <summary>Live objects of type T; without includeInactive, only those whose game object is active.</summary>
        public static Il2CppArrayBase<T> FindObjectsOfType<T>(bool includeInactive = false) where T : Object =>
            new Il2CppReferenceArray<T>(live.OfType<T>().Where(o => includeInactive || o.ActiveInScene).ToArray());

        private protected virtual bool ActiveInScene => true;
    }

    public enum PrimitiveType { Cube }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = [];
        bool active = true;
        Scene ownScene = SceneManager.GetActiveScene();

        public GameObject(string name) { this.name = name; AddComponent<Transform>(); }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject primitive = new(type.ToString());
            primitive.AddComponent<MeshFilter>().sharedMesh = Mesh.Cube();
            primitive.AddComponent<MeshRenderer>();
            primitive.AddComponent<BoxCollider>();
            return primitive;
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        public bool isStatic { get; set; }
        public int layer { get; set; }
        public Scene scene { get => transform.parent is null ? ownScene : transform.root.gameObject.scene; internal set => ownScene = value; }
        private protected override bool ActiveInScene => activeInHierarchy;

        /// <summary>Activating runs OnEnable on every enabled MonoBehaviour that becomes active.</summary>
        public void SetActive(bool value)
        {
            bool was = activeInHierarchy;
            active = value;
            if (!was && activeInHierarchy) EnableTree(this);
        }

        static void EnableTree(GameObject o)
        {
            foreach (MonoBehaviour behaviour in o.components.OfType<MonoBehaviour>().ToList()) if (behaviour.enabled) behaviour.RunOnEnable();
            foreach (Transform child in o.transform.children.ToList()) if (child.gameObject.activeSelf) EnableTree(child.gameObject);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new() { gameObject = this };
            components.Add(component);
            component.Added();
            return component;
        }

        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();
        public Il2CppArrayBase<T> GetComponents<T>() where T : Component => new Il2CppReferenceArray<T>(components.OfType<T>().ToArray());
        /// <summary>The first component whose type has that name.</summary>
        public Component GetComponent(string type) => components.FirstOrDefault(c => c.GetType().Name == type);

        public T GetComponentInParent<T>() where T : class
        {
            for (Transform t = transform; t is not null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T found) return found;
            return null;
        }

        private protected override void OnDestroy()
        {
            foreach (Transform child in transform.children.ToList()) Destroy(child.gameObject);
            transform.SetParent(null, false);
            foreach (Component component in components.ToList()) Destroy(component);
            base.OnDestroy();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        private protected override bool ActiveInScene => gameObject.activeInHierarchy;
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public Il2CppArrayBase<T> GetComponents<T>() where T : Component => gameObject.GetComponents<T>();
        public Component GetComponent(string type) => gameObject.GetComponent(type);
        public T GetComponentInParent<T>() where T : class => gameObject.GetComponentInParent<T>();

        /// <summary>Runs when the component has joined its game object.</summary>
        internal virtual void Added() { }

        private protected override void OnDestroy() { gameObject.components.Remove(this); base.OnDestroy(); }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = [];
        Vector3 localPosition;
        Quaternion localRotation = Quaternion.identity;

        public Transform parent { get; private set; }
        public Transform root => parent is null ? this : parent.root;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Matrix4x4 localToWorldMatrix => (parent is null ? Matrix4x4.identity : parent.localToWorldMatrix) * Matrix4x4.TRS(localPosition, localRotation, localScale);

        public Vector3 position
        {
            get => parent is null ? localPosition : parent.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = parent is null ? value : parent.localToWorldMatrix.inverse.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => parent is null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent is null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        /// <summary>With worldPositionStays, the world position and rotation are kept; else the local ones.</summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position; Quaternion worldRotation = rotation;
            parent?.children.Remove(this);
            if (newParent is null && parent is not null) gameObject.scene = parent.gameObject.scene;
            parent = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) SetPositionAndRotation(worldPosition, worldRotation);
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t is not null; t = t.parent) if (t == other) return true;
            return false;
        }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            set { bool was = isEnabled; isEnabled = value; if (!was && value && gameObject.activeInHierarchy) Enabled(); }
        }

        internal virtual void Enabled() { }
    }

    public class MonoBehaviour : Behaviour
    {
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
        internal override void Added() { if (isActiveAndEnabled) RunOnEnable(); }
        internal override void Enabled() => RunOnEnable();

        /// <summary>Calls the OnEnable that the behaviour's own type declares, if it has one.</summary>
        internal void RunOnEnable()
        {
            for (Type type = GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod("OnEnable", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method is not null) { method.Invoke(this, null); return; }
            }
        }
    }

    /// <summary>Frame times, which the host sets each frame.</summary>
    public static class Time
    {
        public static float unscaledTime { get; set; }
        public static float deltaTime { get; set; }
        public static float realtimeSinceStartup { get; set; }
    }

    /// <summary>What the device can do; the host may set it.</summary>
    public static class SystemInfo
    {
        public static bool supportsAsyncGPUReadback { get; set; } = true;
        /// <summary>With the Null device (no graphics), no shader is supported.</summary>
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Vulkan;
    }
}

namespace UnityEngine.SceneManagement
{
    public readonly struct Scene
    {
        internal Scene(int handle, string name, int buildIndex) { this.handle = handle; this.name = name; this.buildIndex = buildIndex; }
        public int handle { get; }
        public string name { get; }
        public int buildIndex { get; }
        public bool isLoaded => handle != 0 && SceneManager.loaded.Contains(handle);
        public bool IsValid() => handle != 0;
    }

    public enum LoadSceneMode { Single, Additive }

    /// <summary>
    /// One level scene at a time, which new objects join, beside the DontDestroyOnLoad scene. The
    /// host loads a level scene by name; loading another or unloading it destroys its objects. An
    /// additive load only opens a scene beside it and raises sceneLoaded.
    /// </summary>
    public static class SceneManager
    {
        internal static readonly HashSet<int> loaded = [];
        static int handles;
        static Scene active = Open("Startup");
        internal static readonly Scene DontDestroyOnLoadScene = Open("DontDestroyOnLoad");

        public static event Action<Scene> sceneLoaded;

        public static Scene GetActiveScene() => active;

        public static void MoveGameObjectToScene(GameObject o, Scene scene) { o.transform.SetParent(null, true); o.scene = scene; }

        public static void LoadScene(string name)
        {
            UnloadScene(active);
            active = Open(name);
            sceneLoaded?.Invoke(active);
        }

        public static void LoadScene(string name, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single) LoadScene(name);
            else sceneLoaded?.Invoke(Open(name));
        }

        public static void UnloadScene(Scene scene)
        {
            foreach (GameObject o in Object.FindObjectsOfType<GameObject>(true).Where(o => o && o.scene.handle == scene.handle)) Object.Destroy(o);
            loaded.Remove(scene.handle);
        }

        static Scene Open(string name) { loaded.Add(++handles); return new(handles, name, handles - 1); }
    }
}
