/*
 * Shows the player's XP state on its own overlay canvas. Ensure creates one persistent instance,
 * and nothing appears until it has been called. Each frame Update reads BoonHud.State and BoonCfg
 * and decides whether the HUD should show. The first time it should, Build creates the canvas and
 * its children. After that, Update lays them out relative to the food bar, sets the gauge fill
 * from Xp over NeedForNext(Level), and animates the icon while Pending is above zero. Clicking the
 * icon calls BoonHud.ToggleDraw.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace EnvReporter
{
  // XP display on a canvas of its own, placed next to the food bar: a gauge, a clickable
  // level icon that shows the number of pending boons, and an optional ping ring.
  internal sealed class BoonHudUI : MonoBehaviour
  {
    /// <summary>
    /// The single live instance; Ensure checks it so repeated calls do not stack duplicate
    /// canvases.
    /// </summary>
    private static BoonHudUI _inst;

    private Canvas _canvas;
    private TMP_FontAsset _font;
    private Sprite _white, _grad, _diamond;

    private RectTransform _barBg;
    private Image _barFill;
    private RectTransform _iconRt;
    private Image _iconImg;
    private Image _ringImg;
    private RectTransform _ringRt;
    private TextMeshProUGUI _iconTxt, _count;
    /// <summary>
    /// Set only at the end of Build; until then every UI field is null, and Update returns before
    /// using them.
    /// </summary>
    private bool _built;

    private static readonly Color Gold = new Color(0.9f, 0.75f, 0.4f);
    private static readonly Color GoldHi = new Color(1f, 0.92f, 0.6f);
    private static readonly Color Muted = new Color(0.62f, 0.54f, 0.36f);

    internal static void Ensure()
    {
      // Unity's overloaded null check also treats a destroyed instance as null, so a new one would
      // be created in that case.
      if (_inst != null) return;
      var go = new GameObject("PilgrimBoonCanvas");
      DontDestroyOnLoad(go);
      _inst = go.AddComponent<BoonHudUI>();
    }

    private TMP_FontAsset FindFont()
    {
      // Prefer a Norse font, then Averia, then any loaded TMP font.
      var all = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
      // Returns null if no TMP font is loaded at all; NewText then assigns that null as the font.
      return all.FirstOrDefault(f => f.name.Contains("Norse")) ??
             all.FirstOrDefault(f => f.name.Contains("Averia")) ??
             all.FirstOrDefault();
    }

    private static Sprite SolidSprite(Color c)
    {
      // A 2x2 texture of one colour, so a white sprite can be tinted freely through Image.color.
      var t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
      var px = new Color[4];
      for (int i = 0; i < 4; i++) px[i] = c;
      t.SetPixels(px); t.Apply();
      return Sprite.Create(t, new Rect(0, 0, 2, 2), new Vector2(0.5f, 0.5f));
    }

    private static Sprite GradSprite()
    {
      // 64 x 1 gradient, left bright gold -> right dark ochre.
      var t = new Texture2D(64, 1, TextureFormat.RGBA32, false);
      t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Bilinear;
      var dark = new Color(0.52f, 0.38f, 0.14f);   // dark ochre (right)
      var lite = new Color(0.98f, 0.86f, 0.46f);   // bright gold (left)
      // Dividing by 63 makes pixel 0 exactly the bright colour and pixel 63 exactly the dark one.
      for (int x = 0; x < 64; x++) t.SetPixel(x, 0, Color.Lerp(lite, dark, x / 63f));
      t.Apply();
      return Sprite.Create(t, new Rect(0, 0, 64, 1), new Vector2(0.5f, 0.5f));
    }

    private static Sprite DiamondSprite(int size = 48)
    {
      // Diamond with a light rim and a dark centre, transparent outside.
      var t = new Texture2D(size, size, TextureFormat.RGBA32, false);
      t.filterMode = FilterMode.Bilinear; t.wrapMode = TextureWrapMode.Clamp;
      float c = (size - 1) / 2f;
      var fill = new Color(0.96f, 0.84f, 0.46f, 1f);
      var outline = new Color(0.28f, 0.21f, 0.09f, 1f);
      for (int y = 0; y < size; y++)
        for (int x = 0; x < size; x++)
        {
          // d is the Manhattan distance from the centre, scaled so 1 is the diamond's edge. For
          // size 48, c is 23.5 and pixel (0,23) gives 24/23.5, about 1.02, which is transparent.
          // Pixels with d above 0.78 form the rim and take the lighter `fill` colour; inner pixels
          // take `outline`.
          float d = (Mathf.Abs(x - c) + Mathf.Abs(y - c)) / c;
          Color col = d > 1f ? new Color(0f, 0f, 0f, 0f)
                    : (d > 0.78f ? fill : outline);
          t.SetPixel(x, y, col);
        }
      t.Apply();
      return Sprite.Create(t, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
    }

    private Image NewImage(string name, Transform parent, Sprite spr, Color col, bool filled = false)
    {
      var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
      go.transform.SetParent(parent, false);
      var img = go.GetComponent<Image>();
      // Images ignore raycasts by default, so only the icon, which re-enables it, can take clicks.
      img.sprite = spr; img.color = col; img.raycastTarget = false;
      // A vertical fill with origin 0 fills from the bottom upward as fillAmount rises.
      if (filled) { img.type = Image.Type.Filled; img.fillMethod = Image.FillMethod.Vertical; img.fillOrigin = 0; }
      return img;
    }

    private TextMeshProUGUI NewText(string name, Transform parent, int size, Color col)
    {
      var go = new GameObject(name, typeof(RectTransform));
      go.transform.SetParent(parent, false);
      var t = go.AddComponent<TextMeshProUGUI>();
      t.font = _font; t.fontSize = size; t.color = col;
      t.alignment = TextAlignmentOptions.Center;
      t.raycastTarget = false;
      return t;
    }

    private void Build()
    {
      // The font must be found before any NewText call, because NewText reads _font.
      _font = FindFont();
      _white = SolidSprite(Color.white);
      _grad = GradSprite();
      _diamond = DiamondSprite();
      var go = new GameObject("Canvas", typeof(RectTransform));
      go.transform.SetParent(transform, false);
      _canvas = go.AddComponent<Canvas>();
      _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
      // High sorting order so this canvas draws above the game's HUD.
      _canvas.sortingOrder = 5000;
      var scaler = go.AddComponent<CanvasScaler>();
      // Constant pixel size at factor 1 means every size and position set in Update is in raw
      // screen pixels.
      scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
      scaler.scaleFactor = 1f;
      go.AddComponent<GraphicRaycaster>();

      var root = go.transform;

      // Track + fill.
      _barBg = NewImage("XpTrack", root, _white, new Color(0f, 0f, 0f, 0.85f)).rectTransform;
      _barBg.pivot = new Vector2(0f, 0f);
      // With pivot and anchors at bottom-left, anchoredPosition is the track's bottom-left corner
      // measured from the screen's bottom-left.
      _barBg.anchorMin = _barBg.anchorMax = new Vector2(0f, 0f);
      _barFill = NewImage("XpFill", _barBg, _grad, Color.white, filled: true);
      var fr = _barFill.rectTransform;
      fr.anchorMin = Vector2.zero; fr.anchorMax = Vector2.one;
      fr.offsetMin = Vector2.zero; fr.offsetMax = Vector2.zero;

      // Quarter tick marks across the track.
      for (int t = 1; t < 4; t++)
      {
        var tick = NewImage("Tick" + t, _barBg, _white, new Color(0f, 0f, 0f, 0.5f)).rectTransform;
        // Zero-height anchors at 0.25, 0.5 and 0.75 of the track, with sizeDelta giving each a
        // 1-pixel line across the full width.
        tick.anchorMin = new Vector2(0f, t / 4f);
        tick.anchorMax = new Vector2(1f, t / 4f);
        tick.pivot = new Vector2(0.5f, 0.5f);
        tick.sizeDelta = new Vector2(0f, 1f);
        tick.anchoredPosition = Vector2.zero;
      }

      // Ping ring, behind the icon, hidden until needed.
      _ringImg = NewImage("XpRing", root, _diamond, new Color(1, 1, 1, 0f));
      _ringRt = _ringImg.rectTransform;
      _ringRt.pivot = new Vector2(0.5f, 0.5f);
      _ringRt.anchorMin = _ringRt.anchorMax = new Vector2(0f, 0f);
      _ringImg.gameObject.SetActive(false);

      // Level icon; clicking it toggles the boon draw.
      _iconImg = NewImage("XpIcon", root, _diamond, Muted);
      _iconImg.raycastTarget = true;
      var b = _iconImg.gameObject.AddComponent<Button>();
      // No transition, because Update rewrites the icon colour every frame and would override one
      // anyway.
      b.transition = Selectable.Transition.None;
      b.onClick.AddListener(() => BoonHud.ToggleDraw());
      _iconRt = _iconImg.rectTransform;
      _iconRt.pivot = new Vector2(0.5f, 0.5f);
      _iconRt.anchorMin = _iconRt.anchorMax = new Vector2(0f, 0f);
      _iconTxt = NewText("XpLabel", _iconRt, 14, new Color(0.14f, 0.1f, 0.04f));
      _iconTxt.text = "XP"; _iconTxt.fontStyle = FontStyles.Bold;
      var itr = _iconTxt.rectTransform;
      itr.anchorMin = Vector2.zero; itr.anchorMax = Vector2.one;
      itr.offsetMin = Vector2.zero; itr.offsetMax = Vector2.zero;

      // Separate count line.
      _count = NewText("XpCount", root, 12, GoldHi);
      _count.rectTransform.pivot = new Vector2(0f, 0.5f);
      _count.rectTransform.anchorMin = _count.rectTransform.anchorMax = new Vector2(0f, 0f);

      _built = true;
    }

    // Food bar rect in screen space. Corners: 0 = bottom-left, 1 = top-left, so height
    // is c1.y - c0.y.
    private bool FoodRect(out float left, out float bottom, out float h)
    {
      // The outputs are zeroed first so they are defined even when false is returned.
      left = 0f; bottom = 0f; h = 0f;
      var root = Hud.instance?.m_foodBarRoot;
      if (root == null) return false;
      var c = new Vector3[4];
      root.GetWorldCorners(c);
      left = c[0].x; bottom = c[0].y; h = c[1].y - c[0].y;
      // A height of 1 pixel or less counts as not laid out yet, and Update then uses fallback
      // numbers.
      return h > 1f;
    }

    private void Update()
    {
      var st = BoonHud.State;
      var p = Player.m_localPlayer;
      bool hudOn = Hud.instance != null && Hud.instance.m_rootObject != null && Hud.instance.m_rootObject.activeInHierarchy;
      bool show = BoonCfg.Enabled && p != null && st != null && hudOn && !p.IsTeleporting();
      // Build lazily, the first time the HUD is on screen.
      if (!_built)
      {
        if (!show) return;
        Build();
      }
      // The canvas is toggled every frame, so it also hides while the game HUD is off or the
      // player is teleporting.
      _canvas.gameObject.SetActive(show);
      if (!show) return;

      float barW = BoonCfg.XpBarWidth;
      float gap = 6f;
      float fLeft, fBot, fH;
      bool haveFood = FoodRect(out fLeft, out fBot, out fH);
      if (!haveFood) { fH = 120f; fLeft = 80f; fBot = 80f; }
      // Diamond size: 40% larger than the base size.
      float diaSize = Mathf.Clamp(fH * 0.26f * 1.40f, 36f, 56f);

      // The bar sits left of the food bar, `gap + diaSize*0.9` short of it.
      float bx = fLeft - barW - gap - diaSize * 0.9f + BoonCfg.XpBarNudgeX;
      // Example: fLeft 80, barW 10 and diaSize 43.68 with no nudge give bx = 80 - 10 - 6 - 39.31 =
      // 24.69.
      float by = fBot + diaSize * 0.55f + BoonCfg.XpBarNudgeY;

      _barBg.anchoredPosition = new Vector2(bx, by);
      _barBg.sizeDelta = new Vector2(barW, fH);
      // Xp is cast to float so the division is not integer division; Xp 30 with 120 needed fills a
      // quarter of the track.
      _barFill.fillAmount = Mathf.Clamp01((float)st.Xp / BoonCfg.NeedForNext(st.Level));

      // Icon below the bar's centre
      _iconRt.sizeDelta = new Vector2(diaSize, diaSize);
      // The icon is centred horizontally under the track, with its top edge 6 pixels below the
      // track's bottom.
      var basePos = new Vector2(bx + barW / 2f, by - diaSize / 2f - 6f);
      bool pending = st.Pending > 0;
      float now = Time.unscaledTime;
      // A triangle wave from 0 to 1 and back, with a full cycle every 1.25 seconds of unscaled
      // time, so it keeps running while the game is paused.
      float pulse = Mathf.PingPong(now * 1.6f, 1f);
      var col = pending ? Color.Lerp(Gold, GoldHi, pulse) : Gold;
      // Scale and rotation are reset every frame so an earlier animation does not linger after
      // Pending drops to zero or the alert mode changes.
      _iconRt.localScale = Vector3.one;
      _iconRt.localRotation = Quaternion.identity;
      bool ring = false;
      if (pending)
      {
        // An unknown value falls back to pulse rather than to no animation at all.
        string anim = (BoonCfg.BoonAlert ?? "pulse").ToLowerInvariant();
        switch (anim)
        {
          case "throb":
            _iconRt.localScale = Vector3.one * (1f + 0.22f * pulse);
            break;
          case "bob":
            basePos += new Vector2(0f, Mathf.Sin(now * 5f) * 6f);
            _iconRt.localScale = Vector3.one * (1f + 0.07f * pulse);
            break;
          case "spin":
            _iconRt.localRotation = Quaternion.Euler(0f, 0f, Mathf.Sin(now * 4f) * 20f);
            _iconRt.localScale = Vector3.one * (1f + 0.07f * pulse);
            break;
          case "shake":
            basePos += new Vector2(Mathf.Sin(now * 40f) * 2f, 0f);
            break;
          case "ping":
            ring = true;
            _iconRt.localScale = Vector3.one * (1f + 0.05f * pulse);
            break;
          default:
            _iconRt.localScale = Vector3.one * (1f + 0.07f * pulse);
            break;
        }
      }
      _iconRt.anchoredPosition = basePos;
      _iconImg.color = col;

      _iconTxt.color = col;
      _iconTxt.text = pending ? st.Pending.ToString() : "XP";

      // The icon label carries the count; the separate count line stays hidden.
      _count.gameObject.SetActive(false);

      // "ping" alert: an expanding, fading ring around the icon.
      if (ring)
      {
        // k climbs from 0 to 1 about every 0.83 seconds. Over each cycle the ring grows from 1 to
        // 2.2 times the diamond size while its alpha fades from 0.55 to 0.
        float k = (now * 1.2f) % 1f; // 0..1 cycle
        _ringImg.gameObject.SetActive(true);
        _ringRt.anchoredPosition = basePos;
        _ringRt.sizeDelta = Vector2.one * diaSize * (1f + k * 1.2f);
        _ringImg.color = new Color(GoldHi.r, GoldHi.g, GoldHi.b, (1f - k) * 0.55f);
      }
      else if (_ringImg.gameObject.activeSelf)
      {
        _ringImg.gameObject.SetActive(false);
      }
    }
  }
}
