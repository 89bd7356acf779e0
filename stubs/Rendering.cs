// Stand-in for the Unity engine's meshes, textures, shaders, materials, renderers and animator: each keeps
// what is set on it; nothing is drawn.
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 = 4 }
    public enum SkinQuality { Auto = 0, Bone4 = 4 }
    public enum AnimatorCullingMode { AlwaysAnimate }

    public sealed class Mesh : Object
    {
        public IndexFormat indexFormat { get; set; }
        public Il2CppStructArray<Vector3> vertices { get; set; }
        public Il2CppStructArray<Vector3> normals { get; set; }
        public Il2CppStructArray<Vector2> uv { get; set; }
        public Il2CppStructArray<int> triangles { get; set; }
        public Il2CppStructArray<BoneWeight> boneWeights { get; set; }
        public Il2CppStructArray<Matrix4x4> bindposes { get; set; }
        public Bounds bounds { get; private set; }

        public void RecalculateBounds()
        {
            if (vertices == null || vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public sealed class Texture2D(int width, int height, TextureFormat format, bool mipChain) : Object
    {
        byte[] pixels = new byte[width * height * 4];

        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }

        /// <summary>
        /// Data of any length is taken as the pixels. Unity throws when the data is too short for
        /// the texture's size and format.
        /// </summary>
        public void LoadRawTextureData(Il2CppStructArray<byte> data) => pixels = data.ToArray();
        public void SetPixels32(Il2CppStructArray<Color32> colors) =>
            pixels = colors.SelectMany(c => new[] { c.r, c.g, c.b, c.a }).ToArray();
        // Uploading to the graphics card: there is none.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public sealed class Shader : Object
    {
        // The game's shaders are loaded by the host program.
        public Shader(string name) => this.name = name;
        /// <summary>
        /// This is always true here. Unity reports whether the shader can run on the current
        /// graphics hardware.
        /// </summary>
        public bool isSupported => true;
    }

    public sealed class Material(Shader shader) : Object
    {
        readonly Dictionary<string, float> floats = new();
        public Shader shader { get; set; } = shader;
        public Texture2D mainTexture { get; set; }
        public Color color { get; set; } = Color.white;
        public void SetFloat(string property, float value) => floats[property] = value;
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public Material sharedMaterial { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public Bounds localBounds { get; set; }
        /// <summary>
        /// Unity sets isVisible from whether some camera renders the object. This stub derives it
        /// only from the two flags and the active state.
        /// </summary>
        public bool isVisible => enabled && !forceRenderingOff && gameObject.activeInHierarchy;

        // localBounds in world space: the box around its eight transformed corners.
        public Bounds bounds
        {
            get
            {
                var lb = localBounds;
                var b = new Bounds(transform.TransformPoint(lb.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    var half = Vector3.Scale(lb.size * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    b.Encapsulate(transform.TransformPoint(lb.center + half));
                }
                return b;
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Il2CppReferenceArray<Transform> bones { get; set; }
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public SkinQuality quality { get; set; }
    }

    public sealed class Animator : Behaviour
    {
        public AnimatorCullingMode cullingMode { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.AI
{
    public sealed class NavMeshAgent : Behaviour
    {
        public float speed { get; set; } = 3.5f;
    }
}
