// Stand-in for Unity's textures, sprites, renderers and UI (UnityEngine, UnityEngine.UI, TMPro):
// a texture holds real pixels and encodes to a real PNG; renderers only have bounds; a button's
// onClick runs its listeners when clicked.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture2D : Object
    {
        readonly Color[] m_pixels;
        public int width { get; }
        public int height { get; }
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;

        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = false)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color[width * height];
        }

        /// <summary>Row 0 is the bottom row, as in Unity.</summary>
        public void SetPixels(Color[] colors) => Array.Copy(colors, m_pixels, Math.Min(colors.Length, m_pixels.Length));
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && x < width && y >= 0 && y < height) m_pixels[y * width + x] = c; }
        /// <summary>
        /// Unity clamps or repeats out-of-range coordinates by the wrap mode. Here they are not
        /// checked, so they read a neighbouring row or throw.
        /// </summary>
        public Color GetPixel(int x, int y) => m_pixels[y * width + x];
        /// <summary>
        /// Empty, unlike Unity's upload to the GPU; since pixels are read straight from m_pixels,
        /// changes show at once.
        /// </summary>
        public void Apply() { }
    }

    public static class ImageConversion
    {
        /// <summary>An 8-bit RGBA PNG, top row first.</summary>
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            var raw = new MemoryStream();
            for (int y = tex.height - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < tex.width; x++)
                {
                    Color c = tex.GetPixel(x, y);
                    foreach (float f in new[] { c.r, c.g, c.b, c.a }) raw.WriteByte((byte)Math.Round(Mathf.Clamp01(f) * 255f));
                }
            }
            var packed = new MemoryStream();
            using (var z = new ZLibStream(packed, CompressionLevel.Optimal, true)) raw.WriteTo(z);

            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var header = new MemoryStream();
            header.Write(BigEndian(tex.width));
            header.Write(BigEndian(tex.height));
            header.Write(new byte[] { 8, 6, 0, 0, 0 });
            Chunk(png, "IHDR", header.ToArray());
            Chunk(png, "IDAT", packed.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static byte[] BigEndian(int v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };

        static void Chunk(Stream s, string type, byte[] data)
        {
            s.Write(BigEndian(data.Length));
            byte[] body = new byte[4 + data.Length];
            for (int i = 0; i < 4; i++) body[i] = (byte)type[i];
            data.CopyTo(body, 4);
            s.Write(body);
            uint crc = 0xFFFFFFFF;
            foreach (byte b in body)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            s.Write(BigEndian((int)~crc));
        }
    }

    public class Sprite : Object
    {
        /// <summary>
        /// This ignores every argument and returns a blank sprite, where Unity builds one from the
        /// texture's rect.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) => new Sprite();
    }

    /// <summary>A renderer only has bounds here: a box of the given local size around its transform.</summary>
    public class Renderer : Component
    {
        public bool enabled = true;
        public Vector3 m_localCenter = Vector3.zero;
        public Vector3 m_localSize = Vector3.one;
        public Bounds bounds => Shapes.WorldBox(transform, m_localCenter, m_localSize);
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer { }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot = new Vector2(0.5f, 0.5f), anchoredPosition, sizeDelta = new Vector2(100f, 30f);
        /// <summary>
        /// The size is always sizeDelta here. Unity adds the parent's size scaled by the anchor
        /// spread when anchorMin and anchorMax differ.
        /// </summary>
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
    }
}

namespace UnityEngine.Events
{
    [Serializable]
    public class UnityEvent
    {
        readonly List<Action> m_calls = new List<Action>();
        public void AddListener(Action call) => m_calls.Add(call);
        public void Invoke() { foreach (Action a in m_calls.ToArray()) a(); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public bool raycastTarget = true;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public bool preserveAspect;
    }

    public class Button : MonoBehaviour
    {
        [Serializable]
        public class ButtonClickedEvent : Events.UnityEvent { }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        /// <summary>What a click does: the listeners run if the button is shown and enabled.</summary>
        public bool Click()
        {
            if (!gameObject.activeInHierarchy || !enabled) return false;
            onClick.Invoke();
            return true;
        }
    }
}

namespace TMPro
{
    public class TMP_Text : MonoBehaviour
    {
        public string text = "";
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_SpriteAsset : UnityEngine.Object
    {
        public List<TMP_SpriteAsset> fallbackSpriteAssets = new List<TMP_SpriteAsset>();
        public List<string> m_spriteNames = new List<string>();
        public int GetSpriteIndexFromName(string name) => m_spriteNames.IndexOf(name);
    }

    public static class TMP_Settings
    {
        public static TMP_SpriteAsset defaultSpriteAsset;
    }
}
