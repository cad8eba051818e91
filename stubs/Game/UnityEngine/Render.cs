// Stand-in for Unity's rendering, audio, particles, animation and UI: plain holders of what is set on
// them, with bounds worked out from meshes and transforms. Nothing is drawn.
using System;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class Mesh : Object
    {
        /// <summary>
        /// A new mesh here has a 1 by 1 by 0 box around the origin; in Unity a new Mesh starts with
        /// empty bounds.
        /// </summary>
        public Bounds bounds = new(Vector3.zero, new Vector3(1, 1, 0));
    }

    public class MeshFilter : Component { public Mesh sharedMesh; public Mesh mesh { get => sharedMesh; set => sharedMesh = value; } }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader in this stub; Unity's Shader.Find returns null for a shader
        /// it can't find.
        /// </summary>
        public static Shader Find(string name) => new() { name = name };
    }

    public class Texture : Object { public int width, height; }
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }
        public void ReadPixels(Rect source, int destX, int destY) { }
        public void Apply() { }
        /// <summary>
        /// Gives an empty array here instead of the PNG-encoded pixels Unity returns.
        /// </summary>
        public byte[] EncodeToPNG() => Array.Empty<byte>();
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
    }

    public class Material : Object
    {
        public Shader shader;
        public Color color = Color.white;
        public Texture mainTexture;
        readonly System.Collections.Generic.Dictionary<string, object> values = new();
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source) { shader = source.shader; color = source.color; mainTexture = source.mainTexture; name = source.name; }
        /// <summary>
        /// Only the three fixed names and properties set here count; in Unity the answer depends on
        /// the shader's own properties.
        /// </summary>
        public bool HasProperty(string property) => property is "_Color" or "_BaseColor" or "_MainTex" || values.ContainsKey(property);
        public void SetColor(string property, Color value) => values[property] = value;
        public void SetFloat(string property, float value) => values[property] = value;
    }

    public class Renderer : Component
    {
        [SerializeField] internal bool enabledField = true;
        public bool enabled { get => enabledField; set => enabledField = value; }
        public Material sharedMaterial;
        /// <summary>
        /// Returns the shared material itself; Unity's material getter makes and returns a copy for
        /// this renderer.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] sharedMaterials { get => new[] { sharedMaterial }; set => sharedMaterial = value?.FirstOrDefault(); }
        protected virtual Mesh Shape => GetComponent<MeshFilter>()?.sharedMesh;

        /// <summary>The mesh's box in the world, or a point where there is no mesh.</summary>
        public Bounds bounds
        {
            get
            {
                var m = Shape?.bounds ?? new Bounds(Vector3.zero, Vector3.zero);
                var box = new Bounds(transform.TransformPoint(m.center), Vector3.zero);
                foreach (var x in new[] { -1, 1 }) foreach (var y in new[] { -1, 1 }) foreach (var z in new[] { -1, 1 })
                    box.Encapsulate(new Bounds(transform.TransformPoint(m.center + Vector3.Scale(m.extents, new Vector3(x, y, z))), Vector3.zero));
                return box;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones;
        protected override Mesh Shape => sharedMesh;
    }

    public class Camera : Behaviour
    {
        public RenderTexture targetTexture;
        public float fieldOfView = 60, nearClipPlane = 0.3f, farClipPlane = 1000;
        public void CopyFrom(Camera other) { fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane; }
    }

    public class Light : Behaviour { public float range = 10, spotAngle = 30, intensity = 1; }

    public static class ScreenCapture
    {
        /// <summary>
        /// Writes an empty file at once; Unity writes a PNG of the screen at the end of the frame.
        /// </summary>
        public static void CaptureScreenshot(string path) => File.WriteAllBytes(path, Array.Empty<byte>());
    }

    public enum ParticleSystemShapeType { Sphere = 0, Box = 5, Mesh = 6, MeshRenderer = 13, SkinnedMeshRenderer = 14 }

    public class ParticleSystem : Component
    {
        [SerializeField] internal ParticleSystemShapeType shapeTypeField = ParticleSystemShapeType.Sphere;
        [SerializeField] internal SkinnedMeshRenderer shapeSkinField;
        public bool playOnAwake = true;
        bool played, stopped;
        public bool isPlaying => !stopped && (played || playOnAwake && gameObject.activeInHierarchy);
        public void Play() { played = true; stopped = false; }
        public void Stop() => stopped = true;
        public ShapeModule shape => new(this);

        public struct ShapeModule
        {
            readonly ParticleSystem system;
            internal ShapeModule(ParticleSystem system) { this.system = system; }
            public ParticleSystemShapeType shapeType { get => system.shapeTypeField; set => system.shapeTypeField = value; }
            public SkinnedMeshRenderer skinnedMeshRenderer { get => system.shapeSkinField; set => system.shapeSkinField = value; }
        }
    }

    public class AudioClip : Object { }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioSource : Behaviour
    {
        public bool playOnAwake = true, isPlaying;
        public float spatialBlend, maxDistance = 500, pitch = 1, volume = 1;
        public AudioRolloffMode rolloffMode;
        public AudioClip clip;
        public void Play() => isPlaying = true;
    }

    public struct AnimatorStateInfo
    {
        public bool loop;
        public float normalizedTime;
    }

    /// <summary>One state that a trigger starts, as long as its clip.</summary>
    public class Animator : Behaviour
    {
        public float clipLength = 1;
        float startedAt = float.NegativeInfinity;
        public void SetTrigger(string name) => startedAt = Time.time;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) =>
            new() { normalizedTime = float.IsNegativeInfinity(startedAt) ? 1 : (Time.time - startedAt) / clipLength };
        public bool IsInTransition(int layer) => false;
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, sizeDelta, offsetMin, offsetMax;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => gameObject.UseRectTransform();
    }

    public class Image : Graphic { }

    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution;
        public float matchWidthOrHeight;
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>Scenes are built in code by the host, which registers a builder for each name.</summary>
    public static class SceneManager
    {
        public static readonly System.Collections.Generic.Dictionary<string, System.Action> Scenes = new();
        public static void LoadScene(string sceneName) => Scenes[sceneName]();
    }
}

namespace UnityEngine
{
    public class Sprite : Object { }
}
