// Stand-in for Unity's textures, sprites and materials, its UI (Image, pointer events) and
// TextMeshPro. Graphics keep what is set on them; nothing is drawn, so the calls that would
// rebuild a mesh do nothing.
using System;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public class Material : Object { }

    public class Texture2D : Object
    {
        public int width { get; private set; }
        public int height { get; private set; }
        public Texture2D(int width, int height) { this.width = width; this.height = height; }

        // Reads the size from the PNG header (signature, then the IHDR chunk); false for anything else.
        public bool LoadImage(byte[] data)
        {
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (data == null || data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(signature)) return false;
            width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return true;
        }
    }

    public class Sprite : Object
    {
        public Rect rect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { rect = rect };
    }
}

namespace UnityEngine.Sprites
{
    public static class DataUtility
    {
        // A sprite made from a whole texture has no packing padding.
        public static Vector4 GetPadding(Sprite sprite) => new Vector4(0f, 0f, 0f, 0f);
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData { }
    public interface IPointerEnterHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler { void OnPointerExit(PointerEventData eventData); }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public Material material { get; set; }
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public void SetVerticesDirty() { }
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public int fillOrigin { get; set; }
        public float fillAmount { get => fill; set => fill = Mathf.Clamp01(value); }
        private float fill = 1f;
        public bool preserveAspect { get; set; }
    }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.UI;

    public class TMP_FontAsset : Object
    {
        public Material material;
    }

    public class TMP_Text : Graphic
    {
        // A new text starts with the default font, as TextMeshPro's settings give it.
        internal static readonly TMP_FontAsset DefaultFont =
            new TMP_FontAsset { name = "LiberationSans SDF", material = new Material { name = "LiberationSans SDF Material" } };

        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; } = DefaultFont;
        public Material fontSharedMaterial { get; set; } = DefaultFont.material;
        public void UpdateMeshPadding() { }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
