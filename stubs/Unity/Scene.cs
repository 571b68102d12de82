// Stand-in for Unity's physics, rendering, audio and animation types: plain data, with real distance queries.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        /// <summary>
        /// This is always a unit box at the object's position, whereas Unity's bounds follow the
        /// collider's shape, size and scale.
        /// </summary>
        public Bounds bounds { get { return new Bounds(transform.position, Vector3.one); } }
        public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(); } }
        /// <summary>
        /// Returns the object's position whatever point is given; Unity returns the nearest point
        /// on the collider, or the point itself when it lies inside.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 p) { return transform.position; }
    }
    public class BoxCollider : Collider { public Vector3 size = Vector3.one; public Vector3 center; }
    public class SphereCollider : Collider { public float radius = 0.5f; public Vector3 center; }
    public class CapsuleCollider : Collider { public float radius = 0.5f; public float height = 2f; public Vector3 center; }

    public enum ForceMode { Force, Impulse, VelocityChange, Acceleration }
    public enum RigidbodyConstraints { None = 0, FreezeRotation = 112, FreezeAll = 126 }
    public class Rigidbody : Component
    {
        public Vector3 velocity, angularVelocity;
        public float mass = 1f, drag, angularDrag;
        public bool isKinematic, useGravity = true;
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }
        /// <summary>
        /// Every mode but VelocityChange adds f / mass once; Unity scales Force and Acceleration by
        /// the physics time step, and its Acceleration and VelocityChange ignore mass.
        /// </summary>
        public void AddForce(Vector3 f, ForceMode mode = ForceMode.Force) { velocity += mode == ForceMode.VelocityChange ? f : f / mass; }
    }

    public struct LayerMask
    {
        public int value;
        private static readonly List<string> names = new List<string> { "Default" };
        /// <summary>
        /// An unknown name is added here as a new layer, whereas Unity returns -1 for it.
        /// </summary>
        public static int NameToLayer(string name) { int i = names.IndexOf(name); if (i < 0) { names.Add(name); i = names.Count - 1; } return i; }
        public static int GetMask(params string[] layers) { int m = 0; foreach (string l in layers) m |= 1 << NameToLayer(l); return m; }
        public static implicit operator int(LayerMask m) { return m.value; }
        public static implicit operator LayerMask(int v) { return new LayerMask { value = v }; }
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Transform transform { get { return collider?.transform; } }
    }

    // Distance queries over the colliders that exist; there is no geometry beyond their positions.
    public static class Physics
    {
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1)
        {
            return Colliders(layerMask).Where(c => Vector3.Distance(c.transform.position, position) <= radius + Size(c)).ToArray();
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = -1)
        {
            hit = default(RaycastHit);
            float best = maxDistance;
            Vector3 dir = direction.normalized;
            foreach (Collider c in Colliders(layerMask))
            {
                Vector3 to = c.transform.position - origin;
                float along = Vector3.Dot(to, dir);
                if (along < 0f || along > best) continue;
                // A collider is hit when the ray passes within its estimated size of its center,
                // and the normal always points back along the ray; Unity hits the collider's
                // actual surface.
                if ((to - dir * along).magnitude > Size(c)) continue;
                best = along;
                hit = new RaycastHit { point = origin + dir * along, normal = -dir, distance = along, collider = c };
            }
            return hit.collider != null;
        }
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = -1)
        {
            return Raycast(ray.origin, ray.direction, out hit, maxDistance, layerMask);
        }

        private static float Size(Collider c)
        {
            float s = Math.Max(c.transform.lossyScale.x, c.transform.lossyScale.z);
            if (c is SphereCollider sc) return sc.radius * s;
            if (c is CapsuleCollider cc) return cc.radius * s;
            if (c is BoxCollider bc) return Math.Max(bc.size.x, bc.size.z) * 0.5f * s;
            return 0.5f * s;
        }
        private static IEnumerable<Collider> Colliders(int layerMask)
        {
            return GameObject.All.ToList().Where(g => g.activeInHierarchy && (layerMask & (1 << g.layer)) != 0)
                .SelectMany(g => g.GetComponents<Collider>()).Where(c => c.enabled);
        }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Always gives a new shader, even for an unknown name, whereas Unity returns null then.
        /// </summary>
        public static Shader Find(string name) { return new Shader { name = name }; }
    }
    public class Material : Object
    {
        public Shader shader;
        public Color color = Color.white;
        public Texture mainTexture;
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; color = source.color; mainTexture = source.mainTexture; values = new Dictionary<string, object>(source.values); }
        public void SetColor(string property, Color c) { if (property == "_Color") color = c; values[property] = c; }
        public void SetFloat(string property, float v) { values[property] = v; }
        public float GetFloat(string property) { return values.TryGetValue(property, out object v) ? (float)v : 0f; }
        /// <summary>
        /// Always true here; Unity answers false for a property that the material's shader does not
        /// have.
        /// </summary>
        public bool HasProperty(string property) { return true; }
    }
    public class Texture : Object { public int width, height; public FilterMode filterMode; public TextureWrapMode wrapMode; }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public class Texture2D : Texture
    {
        private Color[] pixels;
        public Texture2D(int width, int height) { this.width = width; this.height = height; pixels = new Color[width * height]; }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c; }
        public void Apply() { }
    }
    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) { return new Sprite { texture = texture, rect = rect }; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) { return Create(texture, rect, pivot); }
    }
    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public int[] triangles = new int[0];
        public Vector2[] uv = new Vector2[0];
        public Color[] colors = new Color[0];
        public void Clear() { vertices = new Vector3[0]; triangles = new int[0]; uv = new Vector2[0]; colors = new Color[0]; }
    }
    public class MeshFilter : Component { public Mesh mesh = new Mesh(); public Mesh sharedMesh; }

    public enum ShadowCastingMode { Off, On }
    public class Renderer : Component
    {
        public bool enabled = true;
        public Material material;
        public Material[] materials { get { return material == null ? new Material[0] : new[] { material }; } set { material = value.Length > 0 ? value[0] : null; } }
        public Material[] sharedMaterials { get { return materials; } set { materials = value; } }
        public Bounds bounds { get { return new Bounds(transform.position, Vector3.one); } }
    }
    public class MeshRenderer : Renderer { }
    public class LineRenderer : Renderer
    {
        public int positionCount;
        private Vector3[] positions = new Vector3[0];
        public float startWidth, endWidth, widthMultiplier = 1f;
        public Color startColor = Color.white, endColor = Color.white;
        public bool useWorldSpace = true, loop;
        public void SetPosition(int index, Vector3 p) { if (positions.Length < positionCount) Array.Resize(ref positions, positionCount); positions[index] = p; }
        public Vector3 GetPosition(int index) { return positions[index]; }
        public void SetPositions(Vector3[] ps) { positionCount = ps.Length; positions = (Vector3[])ps.Clone(); }
    }
    public enum LightType { Spot, Directional, Point }
    public class Light : Behaviour { public Color color = Color.white; public float intensity = 1f, range = 10f; public LightType type = LightType.Point; }
    public class Camera : Behaviour
    {
        public static Camera main;
    }
    public class AudioClip : Object
    {
        public float length;
        public int frequency = 44100, channels = 1, samples;
        private float[] data = new float[0];
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, length = (float)lengthSamples / frequency, data = new float[lengthSamples * channels] };
        }
    }
    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f;
        public int priority = 128;
        public bool loop, playOnAwake, isPlaying, mute;
        public UnityEngine.Audio.AudioMixerGroup outputAudioMixerGroup;
        public AudioRolloffMode rolloffMode;
        /// <summary>
        /// Nothing is heard: Play only sets isPlaying, which never clears when a clip would end,
        /// and PlayOneShot and PlayClipAtPoint do nothing.
        /// </summary>
        public void Play() { isPlaying = clip != null; }
        public void Stop() { isPlaying = false; }
        public void Pause() { isPlaying = false; }
        public void PlayOneShot(AudioClip c) { }
        public void PlayOneShot(AudioClip c, float volumeScale) { }
        public static void PlayClipAtPoint(AudioClip c, Vector3 p) { }
        public static void PlayClipAtPoint(AudioClip c, Vector3 p, float volume) { }
    }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioType { UNKNOWN = 0, WAV = 20, OGGVORBIS = 14, MPEG = 13 }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : UnityEngine.Object { }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }
}
