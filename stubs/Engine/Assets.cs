// Stand-in for the game engine, written from the mod's calls; not the real thing.
// Textures (pixels kept, SetPixel/GetPixel real), sprites, materials and the resource finder.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public partial class Texture2D : Object
    {
        private readonly Color[] _pixels;
        public int width { get; }
        public int height { get; }
        public TextureFormat format { get; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            _pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) _pixels[y * width + x] = color;
        }
        /// <summary>Outside the texture the wrap mode applies: clamp to the edge or repeat.</summary>
        public Color GetPixel(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Clamp) { x = Mathf.Clamp(x, 0, width - 1); y = Mathf.Clamp(y, 0, height - 1); }
            else { x = ((x % width) + width) % width; y = ((y % height) + height) % height; }
            return _pixels[y * width + x];
        }
        /// <summary>Row by row from the bottom-left; the array must hold width*height colours.</summary>
        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != _pixels.Length) throw new ArgumentException("Array size must be width*height.");
            Array.Copy(colors, _pixels, _pixels.Length);
        }
        public Color[] GetPixels() => (Color[])_pixels.Clone();
        /// <summary>Uploads to the graphics card in the engine; nothing to do here.</summary>
        public void Apply() { }
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
            => new Sprite { texture = texture, rect = rect, pivot = pivot, name = "" };
    }

    public partial class Shader : Object
    {
        /// <summary>A shader by name (the stand-in has any shader asked for).</summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public partial class Material : Object
    {
        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            color = source.color;
        }
    }

    public static partial class Resources
    {
        /// <summary>Every object of type T, inactive ones and assets (fonts, sprites...) included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
            => GameObject.Live.Cast<Object>()
                .Concat(GameObject.Live.SelectMany(g => g.ComponentList))
                .Concat(Object.Assets)
                .OfType<T>().ToArray();
    }
}
