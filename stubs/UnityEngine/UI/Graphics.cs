// Stand-in for Unity's UI graphics (UnityEngine.UI.Graphic, Image) and TextMesh Pro's font asset: they hold their values, nothing is drawn.
using UnityEngine;

namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        public virtual Color color { get; set; } = Color.white;

        public bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }

        public Sprite sprite { get; set; }

        public Type type { get; set; }

        public FillMethod fillMethod { get; set; }

        public float fillAmount { get; set; } = 1f;

        public bool preserveAspect { get; set; }
    }
}

namespace TMPro
{
    public class TMP_FontAsset : Object
    {
    }
}
