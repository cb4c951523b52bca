using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EnvReporter;

/// <summary>Shared UI building blocks for the boon chooser and the character sheet:
/// images, texts, buttons and the generated sprites they are drawn with.</summary>
internal static class UiKit
{
    internal static readonly Color Gold = new Color(0.92f, 0.80f, 0.44f);
    internal static readonly Color Ink = new Color(0.88f, 0.82f, 0.70f);
    /// <summary>Value colours: a positive roll gives, a negative one takes.</summary>
    internal static readonly Color Give = new Color(0.55f, 0.85f, 0.45f);
    internal static readonly Color Take = new Color(0.90f, 0.40f, 0.32f);
    /// <summary>Flat fill used when a panel's configured sprite can't be found.</summary>
    private static readonly Color PanelFill = new Color(0.11f, 0.09f, 0.06f, 0.96f);

    private static Sprite _solid, _glow, _frame;
    private static Button _proto;
    private static readonly Dictionary<string, Sprite> _sprites = new Dictionary<string, Sprite>();

    /// <summary>Plain white 4x4 sprite; tinted through Image.color.</summary>
    internal static Sprite Solid() => _solid != null ? _solid : _solid = MakeSprite(4, (x, y) => 1f);

    /// <summary>Soft square glow: full alpha in the middle, fading to 0 at the edges.</summary>
    internal static Sprite SoftBoxGlow() => _glow != null ? _glow
        : _glow = MakeSprite(32, (x, y) => Mathf.Clamp01(Mathf.Min(Mathf.Min(x, 31 - x), Mathf.Min(y, 31 - y)) / 10f));

    /// <summary>Feathered frame: opaque along the border, clear inside, for sliced stretching.</summary>
    internal static Sprite SoftFrame() => _frame != null ? _frame
        : _frame = MakeSprite(32, (x, y) => Mathf.Clamp01(1f - Mathf.Min(Mathf.Min(x, 31 - x), Mathf.Min(y, 31 - y)) / 6f));

    private static Sprite MakeSprite(int size, System.Func<int, int, float> alpha)
    {
        var t = new Texture2D(size, size) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++) t.SetPixel(x, y, new Color(1f, 1f, 1f, alpha(x, y)));
        t.Apply();
        return Sprite.Create(t, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
    }

    internal static Image Img(string name, Transform parent, Sprite sprite, Color color, Image.Type type = Image.Type.Simple)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var img = go.AddComponent<Image>();
        img.sprite = sprite; img.color = color; img.type = type;
        return img;
    }

    /// <summary>Fills the parent: anchors at the corners, no offset, sizeDelta 0.</summary>
    internal static void Stretch(RectTransform rt)
    {
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
        rt.sizeDelta = Vector2.zero; rt.anchoredPosition = Vector2.zero;
    }

    /// <summary>Body text wraps; headers stay on one line.</summary>
    internal static TextMeshProUGUI Text(string name, Transform parent, int size, Color color,
        TextAlignmentOptions align, bool body = false)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var t = go.AddComponent<TextMeshProUGUI>();
        t.fontSize = size; t.color = color; t.alignment = align;
        t.enableWordWrapping = body;
        t.raycastTarget = false;
        return t;
    }

    /// <summary>Finds a loaded sprite by name; a ".png" file name matches the sprite of the same
    /// name. Misses are not cached, so art that loads later is still found.</summary>
    internal static Sprite FindSprite(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        if (name.EndsWith(".png", System.StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - 4);
        if (_sprites.TryGetValue(name, out var hit) && hit != null) return hit;
        foreach (var sp in Resources.FindObjectsOfTypeAll<Sprite>())
            if (sp.name == name) return _sprites[name] = sp;
        return null;
    }

    /// <summary>Puts the named sprite on the image as a sliced, untinted panel.
    /// Returns false, leaving the image as it was, when no such sprite is loaded.</summary>
    internal static bool ApplyPanel(Image img, string spriteName)
    {
        var sp = FindSprite(spriteName);
        if (img == null || sp == null) return false;
        img.sprite = sp; img.type = Image.Type.Sliced; img.color = Color.white;
        return true;
    }

    /// <summary>The configured frame art when it is loaded, else a flat dark parchment fill.</summary>
    internal static void StylePanel(Image img, string spriteName)
    {
        if (!ApplyPanel(img, spriteName)) { img.sprite = Solid(); img.color = PanelFill; }
    }

    /// <summary>A copy of the kit's button (image face + one text child) under parent,
    /// its label set to label.</summary>
    internal static Button CloneButton(Transform parent, string label)
    {
        if (_proto == null)
        {
            var face = Img("Button", null, Solid(), new Color(0.3f, 0.25f, 0.16f));
            _proto = face.gameObject.AddComponent<Button>();
            _proto.targetGraphic = face;
            var txt = Text("Text", face.transform, 18, Ink, TextAlignmentOptions.Center);
            Stretch(txt.rectTransform);
            face.gameObject.SetActive(false);
        }
        var btn = Object.Instantiate(_proto, parent);
        btn.gameObject.SetActive(true);
        btn.GetComponentInChildren<TextMeshProUGUI>(true).text = label;
        return btn;
    }
}
