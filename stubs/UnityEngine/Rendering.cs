// Stand-in for Unity's rendering classes (Camera, Renderer, ParticleSystem, LineRenderer, Mesh, Material, Shader, RenderTexture): they hold their values; a camera projects points with a plain pinhole and only clears its target.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, Default = 7 }

    public struct Ray
    {
        public Vector3 origin;
        public Vector3 direction;

        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }

        public Vector3 GetPoint(float distance) => origin + direction * distance;
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>The first enabled camera on an active object.</summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled);

        public float fieldOfView { get; set; } = 60f;

        public float nearClipPlane { get; set; } = 0.3f;

        public float farClipPlane { get; set; } = 1000f;

        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;

        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);

        public RenderTexture targetTexture { get; set; }

        public int cullingMask { get; set; } = -1;

        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;

        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        /// <summary>Nothing is drawn: a solid-colour camera clears its target to its background colour.</summary>
        public void Render()
        {
            if (targetTexture != null && clearFlags == CameraClearFlags.SolidColor) targetTexture.Fill(backgroundColor);
        }

        private float Focal => pixelHeight * 0.5f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        /// <summary>Pixels from the bottom left, and z the distance in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 d = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float z = Mathf.Abs(d.z) < 1e-6f ? 1e-6f : d.z;
            return new Vector3(pixelWidth * 0.5f + Focal * d.x / z, pixelHeight * 0.5f + Focal * d.y / z, d.z);
        }

        public Ray ScreenPointToRay(Vector3 position)
        {
            var local = new Vector3((position.x - pixelWidth * 0.5f) / Focal, (position.y - pixelHeight * 0.5f) / Focal, 1f);
            // The ray starts at the camera position; Unity starts it on the near clip plane.
            return new Ray(transform.position, transform.rotation * local);
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();

        public static Shader Find(string name)
        {
            // An unknown name makes and keeps a new shader, so this never gives null; Unity
            // returns null for a shader it cannot find.
            if (!Known.TryGetValue(name, out Shader shader)) Known[name] = shader = new Shader { name = name };
            return shader;
        }
    }

    public class Material : Object
    {
        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader?.name ?? "";
        }

        /// <summary>
        /// Only the shader, colour and render queue are copied; Unity copies every property of the
        /// source material.
        /// </summary>
        public Material(Material source) : this(source.shader)
        {
            color = source.color;
            renderQueue = source.renderQueue;
        }

        public Shader shader { get; set; }

        public Color color { get; set; } = Color.white;

        public int renderQueue { get; set; } = 2000;
    }

    public class Renderer : Component
    {
        private Material _material;

        public bool enabled { get; set; } = true;

        /// <summary>
        /// True whenever the renderer is enabled on an active object; Unity's is true only while
        /// some camera actually draws it.
        /// </summary>
        public bool isVisible => enabled && gameObject != null && gameObject.activeInHierarchy;

        public Material sharedMaterial { get; set; }

        /// <summary>Unity's per-renderer copy of the shared material, made on first use.</summary>
        public Material material
        {
            get => _material ??= sharedMaterial == null ? null : new Material(sharedMaterial);
            set => _material = sharedMaterial = value;
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class ParticleSystemRenderer : Renderer
    {
    }

    public sealed class ParticleSystem : Component
    {
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[0];

        public bool loop { get; set; }

        public bool useWorldSpace { get; set; } = true;

        public float widthMultiplier { get; set; } = 1f;

        public Color startColor { get; set; } = Color.white;

        public Color endColor { get; set; } = Color.white;

        public int numCapVertices { get; set; }

        public int positionCount
        {
            get => _positions.Length;
            set => Array.Resize(ref _positions, Mathf.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position) => _positions[index] = position;

        public Vector3 GetPosition(int index) => _positions[index];

        public void SetPositions(Vector3[] positions)
        {
            for (int i = 0; i < Mathf.Min(positions.Length, _positions.Length); i++) _positions[i] = positions[i];
        }
    }

    public sealed class Mesh : Object
    {
        private readonly List<Vector3> _vertices = new List<Vector3>();
        private readonly List<Color> _colors = new List<Color>();
        private readonly List<int> _triangles = new List<int>();

        public Rendering.IndexFormat indexFormat { get; set; }

        public Bounds bounds { get; set; }

        public int vertexCount => _vertices.Count;

        public Vector3[] vertices
        {
            get => _vertices.ToArray();
            set => SetVertices(value.ToList());
        }

        public Color[] colors
        {
            get => _colors.ToArray();
            set => SetColors(value.ToList());
        }

        public int[] triangles
        {
            get => _triangles.ToArray();
            set => SetTriangles(value.ToList(), 0);
        }

        public void Clear()
        {
            _vertices.Clear();
            _colors.Clear();
            _triangles.Clear();
        }

        public void SetVertices(List<Vector3> inVertices)
        {
            if (indexFormat == Rendering.IndexFormat.UInt16 && inVertices.Count > 65535)
            {
                throw new ArgumentException("Mesh.vertices is too large: a 16-bit index format holds 65535 vertices.");
            }
            _vertices.Clear();
            _vertices.AddRange(inVertices);
        }

        public void SetColors(List<Color> inColors)
        {
            _colors.Clear();
            _colors.AddRange(inColors);
        }

        public void SetTriangles(List<int> inTriangles, int submesh)
        {
            if (inTriangles.Count % 3 != 0 || inTriangles.Any(i => i < 0 || i >= _vertices.Count))
            {
                throw new ArgumentException("Mesh.SetTriangles: the indices must come in threes and name existing vertices.");
            }
            _triangles.Clear();
            _triangles.AddRange(inTriangles);
        }

        public void RecalculateBounds()
        {
            if (_vertices.Count == 0)
            {
                bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (Vector3 v in _vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }

        public Mesh mesh
        {
            // Returns the shared mesh itself, creating one if there is none; Unity's getter hands
            // back a per-filter copy of a shared mesh.
            get => sharedMesh ??= new Mesh();
            set => sharedMesh = value;
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        internal Color[] Pixels;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            this.format = format;
            Pixels = new Color[width * height];
        }

        public int depth { get; set; }

        public RenderTextureFormat format { get; }

        /// <summary>
        /// Empty: the pixel array stays allocated, where Unity frees the texture's memory.
        /// </summary>
        public void Release() { }

        internal void Fill(Color color)
        {
            for (int i = 0; i < Pixels.Length; i++) Pixels[i] = color;
        }
    }
}
