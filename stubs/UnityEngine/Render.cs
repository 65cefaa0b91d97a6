// Stand-in for Unity's rendering-side components: Camera (viewport projection from its
// transform), Light, Animator (remembers its parameters), Mesh, MeshFilter, MeshRenderer,
// Material, Shader (the built-in names), textures, layers and the UnityEngine.Rendering enums.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float aspect = 16f / 9f;
        public bool orthographic;
        public float orthographicSize = 5f;
        public int cullingMask = -1;
        public RenderTexture targetTexture;

        public static Camera[] allCameras => FindObjectsOfType<Camera>().Where(c => c.enabled).ToArray();

        /// <summary>x and y in [0, 1] across the view, z the distance in front of the camera.</summary>
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            var d = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float halfH = orthographic ? orthographicSize : MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * d.z;
            if (halfH == 0) return new Vector3(0.5f, 0.5f, d.z);
            return new Vector3(d.x / (halfH * aspect) * 0.5f + 0.5f, d.y / halfH * 0.5f + 0.5f, d.z);
        }
    }

    public class Light : Behaviour
    {
        public float intensity = 1f;
        public Color color = Color.white;
    }

    public class Animator : Behaviour
    {
        [NonSerialized] readonly Dictionary<string, bool> _bools = new Dictionary<string, bool>();
        [NonSerialized] readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        /// <summary>
        /// Any parameter name is stored and read back, while Unity's Animator only holds the
        /// parameters its controller defines and warns about others.
        /// </summary>
        public void SetBool(string name, bool v) => _bools[name] = v;
        public bool GetBool(string name) => _bools.TryGetValue(name, out var v) && v;
        public void SetFloat(string name, float v) => _floats[name] = v;
        public float GetFloat(string name) => _floats.TryGetValue(name, out var v) ? v : 0f;
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public Color[] colors = new Color[0];
        public int[] triangles = new int[0];
        public bool dynamic;
        public Bounds bounds;
        public void MarkDynamic() => dynamic = true;
        public void Clear() { vertices = new Vector3[0]; colors = new Color[0]; triangles = new int[0]; }
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetColors(List<Color> c) => colors = c.ToArray();

        public void SetTriangles(List<int> t, int submesh, bool calculateBounds)
        {
            triangles = t.ToArray();
            if (!calculateBounds || vertices.Length == 0) return;
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;
        public Rendering.LightProbeUsage lightProbeUsage = Rendering.LightProbeUsage.BlendProbes;
        public Rendering.ReflectionProbeUsage reflectionProbeUsage = Rendering.ReflectionProbeUsage.BlendProbes;
        public bool allowOcclusionWhenDynamic = true;
    }

    public class MeshRenderer : Renderer { }

    public class Shader : Object
    {
        internal string[] properties = new string[0];
        public bool isSupported => true;

        static readonly Dictionary<string, string[]> BuiltIn = new Dictionary<string, string[]>
        {
            { "Hidden/Internal-Colored", new[] { "_Color", "_SrcBlend", "_DstBlend", "_ZWrite", "_ZTest", "_Cull", "_ZBias" } },
            { "Sprites/Default", new[] { "_MainTex", "_Color" } },
            { "UI/Default", new[] { "_MainTex", "_Color" } },
        };

        /// <summary>
        /// Only these three names are found, each call builds a new Shader, and isSupported is
        /// always true; Unity looks up any shader in the build.
        /// </summary>
        public static Shader Find(string name) =>
            BuiltIn.TryGetValue(name, out var p) ? new Shader { name = name, properties = p } : null;
    }

    public class Material : Object
    {
        readonly Dictionary<string, int> _ints = new Dictionary<string, int>();
        public Shader shader;
        public int renderQueue = 2000;
        public Material(Shader shader) { this.shader = shader; }
        public bool HasProperty(string name) => shader != null && Array.IndexOf(shader.properties, name) >= 0;
        public void SetInt(string name, int v) => _ints[name] = v;
        public int GetInt(string name) => _ints.TryGetValue(name, out var v) ? v : 0;
    }

    public class Texture : Object
    {
        public int width, height;
    }

    public class Texture2D : Texture
    {
        Color[] _pixels;
        public Texture2D(int width, int height) { this.width = width; this.height = height; _pixels = new Color[width * height]; }
        public void SetPixel(int x, int y, Color c) => _pixels[y * width + x] = c;
        /// <summary>
        /// Unity's GetPixel clamps or repeats coordinates outside the texture by its wrap mode;
        /// here an x outside the width reads a neighbouring row, and an index outside the array
        /// throws.
        /// </summary>
        public Color GetPixel(int x, int y) => _pixels[y * width + x];
        /// <summary>
        /// Does nothing here; Unity uploads the pixels to the texture's GPU copy, which this stub
        /// does not have.
        /// </summary>
        public void Apply() { }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height) { this.width = width; this.height = height; }
    }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };

        /// <summary>The game's layers that are asked for by name.</summary>
        static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "Player", "Water", "UI", "Props", "HelmetVisor", "Room", "InteractableObject", "Foliage", "Colliders", "PhysicsObject", "Triggers", "MapRadar", "NavigationSurface" };
        public static int NameToLayer(string name) => Array.IndexOf(Names, name);
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum CullMode { Off, Front, Back }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, Transparent = 3000, Overlay = 4000 }
}
