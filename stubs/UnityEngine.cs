// Stand-in for the Unity engine (UnityEngine, UnityEngine.Rendering), which can't be had here:
// objects, components and transforms with Unity's null rule, a few assets, and Frame.Run for the player loop.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }

        static bool Alive(Object o) => (object)o != null && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        /// <summary>
        /// Unity's Equals, like ==, finds a destroyed object equal to null; here Equals compares
        /// references only.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        /// <summary>
        /// Unity destroys at the end of the frame and calls OnDestroy; this stub marks objects
        /// destroyed, and detaches a GameObject, at once.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
                component.destroyed = true;
            }
            else if (obj is GameObject gameObject)
            {
                gameObject.transform.parent = null;
                foreach (var c in gameObject.GetComponentsInChildren<Component>(true)) c.destroyed = c.gameObject.destroyed = true;
            }
        }

        // Copies a prefab's hierarchy under parent. Prefabs here are blank, so components past the transform are not copied.
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            // Unity appends "(Clone)" to the copy's name; this stub keeps the original name.
            var copy = new GameObject(original.name);
            copy.transform.parent = parent;
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localScale = original.transform.localScale;
            foreach (var child in original.transform.children) Instantiate(child.gameObject, copy.transform);
            return copy;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public readonly Transform transform;
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject() : this("GameObject") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        /// <summary>
        /// Unity also sends OnEnable or OnDisable to the behaviours; this stub only sets the flag.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour) MonoBehaviour.all.Add(behaviour);
            // Unity runs Awake only on an active GameObject; this stub calls it regardless.
            Frame.Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return new T[0];
            return components.OfType<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> all = new List<MonoBehaviour>();
        internal bool started;
    }

    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;

        public Transform parent
        {
            get => _parent;
            // Unity keeps the world position when the parent changes; this stub leaves
            // localPosition and localScale untouched.
            set
            {
                _parent?.children.Remove(this);
                _parent = value;
                value?.children.Add(this);
            }
        }

        // Finds a descendant by a '/' separated path of child names.
        public Transform Find(string path) => path.Split('/').Aggregate(this, (t, part) => t?.children.FirstOrDefault(c => c.name == part));
    }

    public class Renderer : Component
    {
        public Material sharedMaterial;
        public Rendering.ShadowCastingMode shadowCastingMode;
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        private readonly Dictionary<int, float> weights = new Dictionary<int, float>();
        public Transform[] bones = new Transform[0];
        public Mesh sharedMesh;
        public float GetBlendShapeWeight(int index) => weights.TryGetValue(index, out var weight) ? weight : 0f;
        public void SetBlendShapeWeight(int index, float value) => weights[index] = value;
    }

    public class Light : Behaviour { }

    public class Material : Object
    {
        public Shader shader;
    }

    public class Shader : Object { }
    public class Sprite : Object { }

    public class Mesh : Object
    {
        public string[] blendShapeNames = new string[0];
        public int GetBlendShapeIndex(string blendShapeName) => Array.IndexOf(blendShapeNames, blendShapeName);
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Unity calls Awake and OnEnable on the new instance; this stub only constructs it.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    // Reads the placeholder bundle: one asset path a line; a mesh's line goes on with its blend shape names.
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, string[]> lines = new Dictionary<string, string[]>();
        private readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        public static AssetBundle LoadFromStream(Stream stream)
        {
            var bundle = new AssetBundle();
            foreach (var line in new StreamReader(stream).ReadToEnd().Split('\n').Select(l => l.Trim().Split(' ')).Where(l => l[0] != ""))
            {
                var path = line[0].ToLowerInvariant();
                bundle.lines[path] = line;
                bundle.lines[Path.GetFileName(path)] = line;
            }
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            if (!lines.TryGetValue(name.Replace('\\', '/').ToLowerInvariant(), out var line)) return null;
            if (!loaded.TryGetValue(line[0], out var asset))
            {
                asset = loaded[line[0]] = (Object)Activator.CreateInstance(typeof(T));
                asset.name = Path.GetFileNameWithoutExtension(line[0]);
                if (asset is Mesh mesh) mesh.blendShapeNames = line.Skip(1).ToArray();
            }
            return asset as T;
        }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z = 0f) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 operator *(Vector3 v, float f) => new Vector3(v.x * f, v.y * f, v.z * f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8 }

    public class AnimationCurve
    {
        public Keyframe[] keys;
        public WrapMode preWrapMode, postWrapMode;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    // Stand-in only: runs one frame as Unity's player loop does.
    public static class Frame
    {
        public static void Run(float seconds)
        {
            Time.deltaTime = seconds;
            Time.time += seconds;
            MonoBehaviour.all.RemoveAll(b => !b);
            // Unity starts and updates only behaviours on active GameObjects; this stub calls
            // Start and Update on every live one, active or not.
            foreach (var behaviour in MonoBehaviour.all.ToArray().Where(b => b && !b.started))
            {
                behaviour.started = true;
                Call(behaviour, "Start");
            }
            foreach (var behaviour in MonoBehaviour.all.ToArray().Where(b => b && b.started)) Call(behaviour, "Update");
        }

        internal static void Call(Component component, string method) =>
            component.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
