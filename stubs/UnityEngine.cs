// Stand-in for the Unity engine: a plain object tree with components, boxes for physics and no rendering.
// Only the members that the plug-in and the example host call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        public static GameObject Instantiate(GameObject original, Transform parent) =>
            Clone(original, parent, original.transform.localPosition);

        /// <summary>
        /// rotation is ignored, unlike Unity, which applies it to the clone.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation, Transform parent)
        {
            var clone = Clone(original, parent, Vector3.zero);
            clone.transform.position = position;
            return clone;
        }

        // New component instances, so each clone has its own state; public fields are copied, children cloned
        static GameObject Clone(GameObject original, Transform parent, Vector3 localPosition)
        {
            var clone = new GameObject(original.name) { layer = original.layer, tag = original.tag };
            foreach (var c in original.components.Where(c => c is not Transform))
            {
                var copy = clone.Add((Component)Activator.CreateInstance(c.GetType(), true));
                // Public fields are copied by reference, so clones share arrays and lists with the
                // original. References into the original's hierarchy are not redirected to the
                // clone, unlike Unity's Instantiate, and private fields keep their constructor
                // values.
                foreach (var f in c.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                    f.SetValue(copy, f.GetValue(c));
            }
            clone.transform.SetParent(parent, false);
            clone.transform.localPosition = localPosition;
            clone.transform.localScale = original.transform.localScale;
            foreach (var child in original.transform.children.ToList())
                Clone(child.gameObject, clone.transform, child.localPosition);
            return clone;
        }

        /// <summary>
        /// A destroyed object here is only unparented and dropped from Live, and it still compares
        /// unequal to null; in Unity a destroyed object compares equal to null.
        /// </summary>
        public static void DestroyImmediate(Object obj)
        {
            if (obj is Component c) c.gameObject.components.Remove(c);
            if (obj is not GameObject go) return;
            go.transform.SetParent(null);
            foreach (var g in go.GetComponentsInChildren<Transform>(true)) GameObject.Live.Remove(g.gameObject);
        }
    }

    public enum PrimitiveType { Cube }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new();
        internal readonly List<Component> components = new();
        public readonly Transform transform;
        public int layer;
        public string tag = "Untagged";
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Live.Add(this);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var cube = new GameObject(type.ToString());
            cube.AddComponent<MeshRenderer>().sharedMaterials = new Material[1];
            cube.AddComponent<BoxCollider>();
            return cube;
        }

        public void SetActive(bool value) => activeSelf = value;

        internal Component Add(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        /// <summary>
        /// No Awake runs here, unlike Unity's AddComponent; the host calls Awake and Start itself
        /// through SendMessage.
        /// </summary>
        public T AddComponent<T>() where T : Component, new() => (T)Add(new T());
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            (includeInactive || activeInHierarchy ? components.OfType<T>() : Enumerable.Empty<T>())
            .Concat(transform.children.SelectMany(t => t.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();

        // Calls the named method on each component, as the host does for Awake and Start
        public void SendMessage(string methodName)
        {
            // A method that no component has is skipped silently; Unity's default SendMessage logs
            // an error when there is no receiver.
            foreach (var c in components.ToList())
                c.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(c, null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInParent<T>() where T : class => GetComponent<T>() ?? transform.parent?.GetComponentInParent<T>();
    }

    public class MonoBehaviour : Component { }
    public class Camera : MonoBehaviour { }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new();
        public Transform parent { get; private set; }
        /// <summary>
        /// forward is a plain field fixed at (0, 0, 1) here, whereas Unity derives it from the
        /// rotation.
        /// </summary>
        public Vector3 localPosition, localScale = Vector3.one, forward = new(0, 0, 1);

        public Vector3 position
        {
            // Adds parent positions only; Unity also applies the parents' rotation and scale.
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            var world = position;
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
            if (worldPositionStays) position = world;
        }
    }

    public record struct Vector3(float x, float y, float z)
    {
        public static Vector3 zero => default;
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 up => new(0, 1, 0);
        public Vector3 normalized => this * (1 / MathF.Sqrt(Dot(this, this)));
        static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 ProjectOnPlane(Vector3 v, Vector3 normal) => v - normal * (Dot(v, normal) / Dot(normal, normal));
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public override string ToString() => $"({x}, {y}, {z})";
    }

    public struct Quaternion
    {
        public static Quaternion identity => default;
    }

    public record struct Color(float r, float g, float b, float a = 1)
    {
        public static Color grey => new(0.5f, 0.5f, 0.5f);
    }

    public static class Mathf
    {
        public static int Min(int a, int b) => Math.Min(a, b);
    }

    public struct Ray
    {
        public Vector3 origin, direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction.normalized;
        }
    }

    public struct RaycastHit
    {
        public Collider collider;
    }

    public static class Physics
    {
        // The nearest box collider of an active object on a layer in the mask, within the distance
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance, int layerMask)
        {
            hit = default;
            float best = maxDistance;
            foreach (var box in GameObject.Live.Where(g => g.activeInHierarchy && (layerMask & 1 << g.layer) != 0)
                .SelectMany(g => g.components.OfType<BoxCollider>()))
            {
                Vector3 lo = box.transform.position + box.center - box.size * 0.5f, hi = lo + box.size;
                // A ray that starts inside a box hits it here at distance 0; Unity's raycasts
                // don't report colliders that contain the origin.
                float near = 0, far = best;
                if (Slab(ray.origin.x, ray.direction.x, lo.x, hi.x, ref near, ref far)
                    && Slab(ray.origin.y, ray.direction.y, lo.y, hi.y, ref near, ref far)
                    && Slab(ray.origin.z, ray.direction.z, lo.z, hi.z, ref near, ref far))
                {
                    best = near;
                    hit.collider = box;
                }
            }
            return hit.collider != null;
        }

        static bool Slab(float origin, float dir, float lo, float hi, ref float near, ref float far)
        {
            if (dir == 0) return origin >= lo && origin <= hi;
            float t1 = (lo - origin) / dir, t2 = (hi - origin) / dir;
            near = Math.Max(near, Math.Min(t1, t2));
            far = Math.Min(far, Math.Max(t1, t2));
            return near <= far;
        }
    }

    public class Collider : Component
    {
        public bool isTrigger;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
    }

    public enum AudioRolloffMode { Logarithmic, Linear }
    public class AudioClip : Object { }

    public class AudioSource : Component
    {
        public bool playOnAwake = true;
        public float spatialBlend, minDistance, maxDistance;
        public AudioRolloffMode rolloffMode;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        public void PlayOneShot(AudioClip clip) => Console.WriteLine($"[sound] {clip.name}");
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class Mesh : Object { }
    public class Sprite : Object { }

    public class Shader : Object
    {
        /// <summary>
        /// Always returns a shader here, whereas Unity returns null for an unknown name.
        /// </summary>
        public static Shader Find(string name) => new() { name = name };
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> properties = new();
        public readonly Shader shader;
        public Material(Shader shader) => this.shader = shader;
        public Color color => GetColor("_Color");
        public bool HasProperty(string name) => properties.ContainsKey(name);
        public Color GetColor(string name) => (Color)properties[name];
        public void SetColor(string name, Color value) => properties[name] = value;
        public void SetFloat(string name, float value) => properties[name] = value;
    }

    public class MeshRenderer : Component
    {
        public Material[] sharedMaterials = new Material[0];
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            GameObject.Live.SelectMany(g => g.components.OfType<T>()).ToArray();
    }

    // There is no real art: a bundle file gives a bare GameObject of the asked name
    public class AssetBundle : Object
    {
        public static AssetBundle LoadFromFile(string path) => File.Exists(path) ? new AssetBundle { name = path } : null;
        public T LoadAsset<T>(string name) where T : Object => new GameObject(name) as T;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute { }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
