// Stand-in for Unity's UI graphics (UnityEngine.UI.Graphic, MaskableGraphic, Image, RawImage, VertexHelper) and TextMesh Pro's font asset: they hold their values, nothing is drawn.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        private readonly VertexHelper _mesh = new VertexHelper();

        public virtual Color color { get; set; } = Color.white;

        public bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform => transform as RectTransform;

        public Canvas canvas => GetComponentInParent<Canvas>(true);

        /// <summary>Builds the mesh again at once (nothing is drawn; the vertices are only kept).</summary>
        public virtual void SetVerticesDirty() => OnPopulateMesh(_mesh);

        /// <summary>Stand-in only: the vertex count of the mesh built last.</summary>
        public int builtVertexCount => _mesh.currentVertCount;

        protected virtual void OnPopulateMesh(VertexHelper vh) => vh.Clear();
    }

    public class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }

        public Sprite sprite { get; set; }

        public Type type { get; set; }

        public FillMethod fillMethod { get; set; }

        public float fillAmount { get; set; } = 1f;

        public bool preserveAspect { get; set; }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }

    /// <summary>The vertices and triangles a graphic builds.</summary>
    public class VertexHelper
    {
        private readonly List<Vector3> _positions = new List<Vector3>();
        private readonly List<Color32> _colors = new List<Color32>();
        private readonly List<int> _indices = new List<int>();

        public int currentVertCount => _positions.Count;

        public int currentIndexCount => _indices.Count;

        public void Clear()
        {
            _positions.Clear();
            _colors.Clear();
            _indices.Clear();
        }

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
        {
            _positions.Add(position);
            _colors.Add(color);
        }

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            _indices.Add(idx0);
            _indices.Add(idx1);
            _indices.Add(idx2);
        }
    }
}

namespace TMPro
{
    public class TMP_FontAsset : Object
    {
    }
}
