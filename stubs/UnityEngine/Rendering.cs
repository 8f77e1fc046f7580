// Stand-in for Unity's rendering objects. Nothing is drawn: materials keep the properties of the
// shaders Shader.Find knows, textures keep their size (LoadImage reads a PNG or JPEG's size and
// fails on anything else), meshes keep their vertices and triangles, lights keep their intensity.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        internal string mainColor;
        internal string[] colors, textures, floats;

        static readonly Shader[] Known =
        {
            new() { name = "HDRP/Lit", mainColor = "_BaseColor", colors = new[] { "_BaseColor", "_EmissiveColor" },
                textures = new[] { "_BaseColorMap", "_EmissiveColorMap", "_NormalMap" },
                floats = new[] { "_Smoothness", "_Metallic", "_SurfaceType", "_BlendMode", "_ZWrite", "_TransparentZWrite", "_ZTestTransparent", "_ZTestDepthEqualForOpaque", "_RenderQueueType" } },
            new() { name = "HDRP/Unlit", mainColor = "_UnlitColor", colors = new[] { "_UnlitColor", "_EmissiveColor" },
                textures = new[] { "_UnlitColorMap", "_EmissiveColorMap" },
                floats = new[] { "_SurfaceType", "_BlendMode", "_ZWrite", "_TransparentZWrite", "_ZTestTransparent", "_ZTestDepthEqualForOpaque", "_RenderQueueType" } },
            new() { name = "Standard", mainColor = "_Color", colors = new[] { "_Color", "_EmissionColor" }, textures = new[] { "_MainTex" }, floats = new[] { "_Glossiness", "_Metallic" } },
        };

        public static Shader Find(string name) => Known.FirstOrDefault(s => s.name == name);
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> _props = new();
        public Shader shader { get; private set; }
        public int renderQueue { get; set; } = 2000;

        internal static Material Default => new(Shader.Find("HDRP/Lit")) { name = "Lit" };

        public Material(Shader shader)
        {
            this.shader = shader ?? throw new ArgumentNullException(nameof(shader));
            foreach (var c in shader.colors) _props[c] = c == "_EmissiveColor" || c == "_EmissionColor" ? Color.black : Color.white;
            foreach (var t in shader.textures) _props[t] = null;
            foreach (var f in shader.floats) _props[f] = 0f;
        }

        public Material(Material source)
        {
            shader = source.shader;
            foreach (var p in source._props) _props[p.Key] = p.Value;
            renderQueue = source.renderQueue;
            name = source.name;
        }

        public bool HasProperty(string n) => _props.ContainsKey(n);
        public Color color { get => GetColor(shader.mainColor); set => SetColor(shader.mainColor, value); }
        public Color GetColor(string n) => _props.TryGetValue(n, out var v) && v is Color c ? c : default;
        public void SetColor(string n, Color c) { if (HasProperty(n)) _props[n] = c; }
        public Texture GetTexture(string n) => _props.TryGetValue(n, out var v) ? v as Texture : null;
        public void SetTexture(string n, Texture t) { if (HasProperty(n)) _props[n] = t; }
        public float GetFloat(string n) => _props.TryGetValue(n, out var v) && v is float f ? f : 0f;
        public void SetFloat(string n, float f) { if (HasProperty(n)) _props[n] = f; }
        public string[] GetTexturePropertyNames() => shader.textures.ToArray();
        /// <summary>
        /// Keywords are not tracked, so this does nothing here, while Unity turns the keyword off
        /// on the material.
        /// </summary>
        public void DisableKeyword(string k) { }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Clamp = 1 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        static Texture2D _white;
        public static Texture2D whiteTexture => _white ??= new Texture2D(4, 4) { name = "white" };

        /// <summary>
        /// SetPixel and Apply do nothing here, while Unity writes the color into the texture and
        /// Apply uploads it.
        /// </summary>
        public void SetPixel(int x, int y, Color c) { }
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
        internal void Resize(int w, int h) { width = w; height = h; }
    }

    public static class ImageConversion
    {
        // Takes the size of a PNG or JPEG; anything else fails, as a bad file does in the engine.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            if (data == null || data.Length < 24) return false;
            if (data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G' && data[12] == 'I' && data[13] == 'H')
            {
                tex.Resize(BigEndian(data, 16), BigEndian(data, 20));
                return tex.width > 0 && tex.height > 0;
            }
            if (data[0] != 0xFF || data[1] != 0xD8) return false;
            for (int i = 2; i + 9 < data.Length;)
            {
                if (data[i] != 0xFF) return false;
                byte marker = data[i + 1];
                int len = data[i + 2] << 8 | data[i + 3];
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                {
                    tex.Resize(data[i + 7] << 8 | data[i + 8], data[i + 5] << 8 | data[i + 6]);
                    return tex.width > 0 && tex.height > 0;
                }
                i += 2 + len;
            }
            return false;
        }

        static int BigEndian(byte[] d, int o) => d[o] << 24 | d[o + 1] << 16 | d[o + 2] << 8 | d[o + 3];
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        public bool Create() => true;
        public void Release() { }
    }

    public sealed class Sprite : Object
    {
        /// <summary>
        /// The texture, rect and pivot are ignored here, while Unity's sprite shows that rect of
        /// the texture around that pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new();
    }

    public static class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }
    }

    public class Renderer : Component
    {
        Material _material;
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get => _material; set => _material = value; }
        // As in the engine, reading .material makes this renderer its own copy.
        bool _instanced;
        public Material material
        {
            get
            {
                if (!_instanced && _material != null) { _material = new Material(_material) { name = _material.name + " (Instance)" }; _instanced = true; }
                return _material;
            }
        }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public struct CombineInstance
    {
        public Mesh mesh;
        public Matrix4x4 transform;
    }

    public sealed class Mesh : Object
    {
        Vector3[] _vertices = Array.Empty<Vector3>();
        int[] _triangles = Array.Empty<int>();
        public IndexFormat indexFormat { get; set; }
        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = (Vector3[])value.Clone(); }
        public int[] triangles { get => (int[])_triangles.Clone(); set => _triangles = (int[])value.Clone(); }
        public Vector2[] uv { get; set; } = Array.Empty<Vector2>();

        public void SetVertices(List<Vector3> v) => _vertices = v.ToArray();
        /// <summary>
        /// The submesh index is ignored here, and the list replaces the mesh's only triangle list,
        /// while Unity fills the given submesh.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh) => _triangles = t.ToArray();

        /// <summary>
        /// Normals and bounds are not kept, so both calls do nothing here, while Unity computes
        /// them from the vertices and triangles.
        /// </summary>
        public void RecalculateNormals() { }
        public void RecalculateBounds() { }

        /// <summary>
        /// mergeSubMeshes is ignored here, and only vertices and triangles are combined, into one
        /// list, while Unity keeps a submesh per part when it is false and also combines normals
        /// and UVs.
        /// </summary>
        public void CombineMeshes(CombineInstance[] parts, bool mergeSubMeshes = true, bool useMatrices = true)
        {
            var verts = new List<Vector3>();
            var tris = new List<int>();
            foreach (var p in parts)
            {
                int start = verts.Count;
                verts.AddRange(p.mesh._vertices.Select(v => useMatrices ? p.transform.MultiplyPoint3x4(v) : v));
                tris.AddRange(p.mesh._triangles.Select(t => t + start));
            }
            _vertices = verts.ToArray();
            _triangles = tris.ToArray();
        }

        static readonly Dictionary<PrimitiveType, Mesh> Builtin = new();

        // Small stand-in shapes: a unit cube, a unit quad, an octahedron for round shapes.
        internal static Mesh Primitive(PrimitiveType type)
        {
            if (Builtin.TryGetValue(type, out var m)) return m;
            m = new Mesh { name = type.ToString() };
            // Plane gets the same unit quad as Quad here, in the XY plane, while Unity's plane is
            // 10 by 10 units and lies in the XZ plane.
            if (type == PrimitiveType.Quad || type == PrimitiveType.Plane)
            {
                m._vertices = new[] { new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0), new Vector3(-0.5f, 0.5f, 0), new Vector3(0.5f, 0.5f, 0) };
                m._triangles = new[] { 0, 3, 1, 3, 0, 2 };
            }
            else if (type == PrimitiveType.Cube)
            {
                m._vertices = Enumerable.Range(0, 8).Select(i => new Vector3((i & 1) - 0.5f, (i >> 1 & 1) - 0.5f, (i >> 2 & 1) - 0.5f)).ToArray();
                m._triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            }
            else
            {
                // Sphere, capsule and cylinder all get this octahedron, 1 unit across, here, while
                // Unity's capsule and cylinder are 2 units tall.
                m._vertices = new[] { Vector3.right / 2, Vector3.left / 2, Vector3.up / 2, Vector3.down / 2, Vector3.forward / 2, Vector3.back / 2 };
                m._triangles = new[] { 0, 2, 4, 2, 1, 4, 1, 3, 4, 3, 0, 4, 2, 0, 5, 1, 2, 5, 3, 1, 5, 0, 3, 5 };
            }
            Builtin[type] = m;
            return m;
        }
    }

    public enum LightType { Spot, Directional, Point }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
    }

    public class Camera : Behaviour
    {
        public float farClipPlane { get; set; } = 1000f;
        /// <summary>
        /// Takes the first enabled camera whatever its tag, while Unity's Camera.main returns only
        /// a camera tagged MainCamera.
        /// </summary>
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled);
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum CompareFunction { Equal = 3, LessEqual = 4 }
    public enum IndexFormat { UInt32 = 1 }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float priority, blendDistance, weight = 1f;
        public VolumeProfile sharedProfile;
    }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new();
        public T Add<T>(bool overrides = false) where T : VolumeComponent, new()
        {
            var c = ScriptableObject.CreateInstance<T>();
            components.Add(c);
            return c;
        }
    }

    public class VolumeComponent : ScriptableObject { }

    public class VolumeParameter<T>
    {
        /// <summary>
        /// The value is dropped here, while the SRP parameter stores it and marks itself
        /// overridden.
        /// </summary>
        public void Override(T x) { }
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public static class HDMaterial
    {
        public static bool ValidateMaterial(Material material) => true;
    }

    public enum HDLightTypeAndShape { Point, Directional = 4 }
    public enum LightUnit { Lumen, Lux = 2 }
    public enum ExposureMode { Fixed }

    public class HDAdditionalLightData : MonoBehaviour
    {
        public float intensity { get; private set; }

        public void SetIntensity(float value, LightUnit unit)
        {
            intensity = value;
            var l = GetComponent<Light>();
            if (l != null) l.intensity = value;
        }
        public void SetRange(float value) { }
        public void SetColor(Color value, float colorTemperature = -1f) { }
        public void EnableShadows(bool on) { }
    }

    public static class GameObjectExtension
    {
        public static HDAdditionalLightData AddHDLight(this GameObject go, HDLightTypeAndShape shape)
        {
            var light = go.AddComponent<Light>();
            light.type = shape == HDLightTypeAndShape.Directional ? LightType.Directional
                : shape == HDLightTypeAndShape.Point ? LightType.Point : LightType.Spot;
            return go.AddComponent<HDAdditionalLightData>();
        }
    }

    public class Fog : VolumeComponent
    {
        public VolumeParameter<bool> enabled = new(), enableVolumetricFog = new();
    }

    public class Exposure : VolumeComponent
    {
        public VolumeParameter<ExposureMode> mode = new();
        public VolumeParameter<float> fixedExposure = new();
    }

    public class Bloom : VolumeComponent
    {
        public VolumeParameter<float> intensity = new();
    }

    public class IndirectLightingController : VolumeComponent
    {
        public VolumeParameter<float> indirectDiffuseLightingMultiplier = new(), reflectionLightingMultiplier = new();
    }

    public class LocalVolumetricFog : MonoBehaviour { }
}
