// Stand-in for the game engine, written from the mod's calls; not the real thing.
// Textures (their size; nothing reads pixels back, so none are kept), sprites, materials and the resource finder.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Bilinear }

    public partial class Texture2D : Object
    {
        public int width { get; }
        public int height { get; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public void SetPixel(int x, int y, Color color) { }
        /// <summary>The array must hold width*height colours.</summary>
        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != width * height) throw new ArgumentException("Array size must be width*height.");
        }
        /// <summary>Nothing is drawn, so there is nothing to upload.</summary>
        public void Apply() { }
    }

    public partial class Sprite : Object
    {
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite();
    }

    public partial class Shader : Object
    { }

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
