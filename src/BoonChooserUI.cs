using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace EnvReporter;

/// <summary>The boon shrine chooser. A non-modal overlay that shows the
/// current offer as cards with a reroll button.</summary>
internal sealed class BoonChooserUI : MonoBehaviour
{
    private static BoonChooserUI _inst;
    /// <summary>
    /// Creates the one persistent host object. It survives scene loads, so later calls return at
    /// once.
    /// </summary>
    internal static void Ensure()
    {
        if (_inst != null) return;
        var go = new GameObject("PilgrimBoonChooser");
        Object.DontDestroyOnLoad(go);
        _inst = go.AddComponent<BoonChooserUI>();
    }

    // ---- Rarity colors and names --
    private static readonly Color[] RarityCol = {
        new Color(0.85f, 0.82f, 0.72f),   // common      — bone
        new Color(0.42f, 0.62f, 0.96f),   // uncommon    — azure
        new Color(0.96f, 0.86f, 0.32f),   // rare        — gold
        new Color(0.96f, 0.56f, 0.22f),   // unique      — amber
    };
    private static readonly string[] RarityName = { "Common", "Uncommon", "Rare", "Unique" };

    private class BoonBtn
    {
        public Button btn;
        public Image bg, hi, halo;
        public Image[] border;
        public TextMeshProUGUI rarity, name;
        public TextMeshProUGUI[] lines;   // fixed overlay-layout text lines
    }

    // cards are overlaid on the panel (absolute layout); text is drawn in
    // fixed lines instead of TMP auto-fit.
    private const float BW = 244f, BH = 214f, BGAP = 16f;

    private GameObject _root;
    private bool _built;
    private Image _panel;
    private const float PAD = 24f, TITLE_H = 48f, REROLL_H = 46f;
    private TextMeshProUGUI _title;
    private readonly BoonBtn[] _boons = new BoonBtn[3];
    private Button _rerollBtn;
    private TextMeshProUGUI _rerollLabel;
    private float _basePPU = 1f;
    private int _hoverIdx = -1;

    /// <summary>
    /// This seed can never be a real sprite name, so the first Update always applies the panel
    /// style.
    /// </summary>
    private string _appliedSprite = " "; // force initial apply
    private bool _wasShown;
    // Hide-restore + reopen can flip the reopened chooser's mouse-over flag
    // to false even with the cursor parked over a card (nothing fires an
    // EventSystem enter event, so no highlight).
    // Re-derive from the cursor for the first frames after it appears.
    private int _hoverSettle;
    private void BuildUI()
    {
        // Parent into the game's own UI canvas (taken from InventoryGui's
        // enclosing canvas, falling back to the Hud's), so the cursor and
        // raycasters work as in the game's own panels.
        Canvas parent = null;
        // Prefers the inventory canvas and uses the Hud canvas only if that is missing. Both
        // parent under the game's own raycasters.
        if (InventoryGui.instance != null) parent = InventoryGui.instance.GetComponentInParent<Canvas>();
        if (parent == null && Hud.instance != null) parent = Hud.instance.GetComponentInParent<Canvas>();
        if (parent != null)
        {
            _root = new GameObject("PilgrimBoonChooserRoot", typeof(RectTransform));
            _root.transform.SetParent(parent.transform, false);
            var rootRT = (RectTransform)_root.transform;
            rootRT.anchorMin = Vector2.zero; rootRT.anchorMax = Vector2.one;
            rootRT.offsetMin = Vector2.zero; rootRT.offsetMax = Vector2.zero;
            // Draw above every game panel.
            _root.transform.SetAsLastSibling();
        }
        else
        {
            var cgo = new GameObject("Canvas", typeof(RectTransform));
            cgo.transform.SetParent(transform, false);
            var canvas = cgo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // When the game has no canvas, a separate overlay canvas is used. The high sorting
            // order keeps it above the game's own canvases.
            canvas.sortingOrder = 5100;
            cgo.AddComponent<CanvasScaler>();
            cgo.AddComponent<GraphicRaycaster>();
            _root = cgo;
        }
        Transform cv = _root.transform;

        // Full-screen blocking scrim so clicks don't fall through to the
        // world. Clicking it closes the chooser (cancelling the offer).
        var dim = UiKit.Img("Dim", cv, UiKit.Solid(), new Color(0f, 0f, 0f, 0.6f));
        // Clicks that reach the scrim outside the panel close the chooser. The panel itself is a
        // raycast target, so clicks in its padding don't land here.
        dim.raycastTarget = true; UiKit.Stretch(dim.rectTransform);
        AddTrigger(dim.gameObject.AddComponent<EventTrigger>(),
            EventTriggerType.PointerClick, () => BoonHud.RequestClose());

        // ---- Panel geometry. Every layout value below is hand-computed.
        float pw = 812f;
        float ph = 382f;

        _panel = UiKit.Img("ChooserPanel", cv, UiKit.Solid(), Color.white, Image.Type.Sliced);
        string panelName = string.IsNullOrEmpty(BoonCfg.ChooserPanelSprite)
            ? CharSheetCfg.PanelSprite : BoonCfg.ChooserPanelSprite;
        UiKit.StylePanel(_panel, panelName);
        // Simple sprites render at native pixels; the wide box would crop
        // the square sprite. Sliced sprites stay border-aware.
        _panel.type = Image.Type.Sliced;
        // This is the base for the zoom scaling done in Update, so it is read after the panel has
        // been styled.
        _basePPU = _panel.pixelsPerUnitMultiplier;
        _panel.raycastTarget = true;
        Place(_panel.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(pw, ph), Vector2.zero);

        // Bold header with a black outline.
        _title = UiKit.Text("Header", _panel.transform, 28, UiKit.Gold, TextAlignmentOptions.Center);
        _title.fontStyle = FontStyles.Bold;
        _title.text = "The gods offer a choice";
        _title.outlineColor = Color.black; _title.outlineWidth = 0.2f;
        Place(_title.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(pw - 40f, TITLE_H),
            new Vector2(0f, ph / 2f - PAD - PAD));

        // Three boon cards in one row; explicit pivot so corner-relative
        // anchoredPositions never drift the panel.
        float rowY = ph / 2f - PAD - TITLE_H - 10f - (BH / 2f);
        for (int i = 0; i < 3; i++) _boons[i] = BuildBoon(i, rowY);

        _rerollBtn = UiKit.CloneButton(_panel.transform, "Reroll");
        if (_rerollBtn != null)
        {
            var rt = (RectTransform)_rerollBtn.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(180, REROLL_H);
            // The bottom edge of the button sits PAD above the panel bottom, so its center y is
            // -(191-24-23) = -144.
            rt.anchoredPosition = new Vector2(0f, -(ph / 2f - PAD - REROLL_H / 2f));
            _rerollBtn.onClick.AddListener(() => BoonHud.DoReroll());
            _rerollLabel = _rerollBtn.GetComponentInChildren<TextMeshProUGUI>();
        }

        _built = true;
    }

    private BoonBtn BuildBoon(int i, float rowY)
    {
        var btn = UiKit.CloneButton(_panel.transform, "");
        var bt = new BoonBtn { btn = btn };
        if (btn == null) return bt;

        // Re-shape the cloned button into a one-third upgrade card.
        var btRT = (RectTransform)btn.transform;
        btRT.anchorMin = btRT.anchorMax = new Vector2(0.5f, 0.5f);
        btRT.pivot = new Vector2(0.5f, 0.5f);
        btRT.sizeDelta = new Vector2(BW, BH);
        // Card centers sit at -260, 0 and 260: the width of 244 plus a 16 gap.
        btRT.anchoredPosition = new Vector2((i - 1) * (BW + BGAP), rowY);

        // Rarity glow halo BEHIND the card, explicit rect center.
        bt.halo = UiKit.Img("Halo" + i, _panel.transform, UiKit.SoftBoxGlow(), UiKit.Gold);
        var haloRT = bt.halo.rectTransform;
        haloRT.anchorMin = haloRT.anchorMax = new Vector2(0.5f, 0.5f);
        haloRT.pivot = new Vector2(0.5f, 0.5f);
        haloRT.sizeDelta = new Vector2(BW + 84f, BH + 84f);
        haloRT.anchoredPosition = new Vector2((i - 1) * (BW + BGAP), rowY);
        bt.halo.raycastTarget = false;
        // Set as first sibling so the halo draws behind every card, the title included.
        bt.halo.transform.SetAsFirstSibling();
        bt.halo.gameObject.SetActive(false);

        // Hide the clone's own label; the card draws its own text.
        var protoText = btn.GetComponentInChildren<TextMeshProUGUI>(true);
        if (protoText != null) protoText.gameObject.SetActive(false);

        // Use the clone's image as the card face, optionally with the
        // configured card sprite, and a fixed tint with no state transition.
        bt.bg = btn.targetGraphic as Image ?? btn.GetComponent<Image>();
        if (bt.bg != null && !string.IsNullOrEmpty(BoonCfg.ChooserCardSprite))
        {
            var sp = UiKit.FindSprite(BoonCfg.ChooserCardSprite);
            if (sp != null) { bt.bg.sprite = sp; bt.bg.material = null; bt.bg.type = Image.Type.Sliced; }
        }
        if (bt.bg != null) bt.bg.color = new Color(0.7f, 0.7f, 0.7f);
        btn.transition = Selectable.Transition.None;

        // Hover wash stretched over the card.
        var hi = UiKit.Img("Hi" + i, btn.transform, UiKit.Solid(), new Color(0f, 0f, 0f, 0.4f));
        UiKit.Stretch(hi.rectTransform);   // Stretch preserves sizeDelta 0
        hi.raycastTarget = false;
        hi.gameObject.SetActive(false);
        bt.hi = hi;

        // Each lambda captures its own index, so every card reports its own slot.
        btn.onClick.AddListener(() => BoonHud.PickIndex(i));

        var et = btn.gameObject.AddComponent<EventTrigger>();
        AddTrigger(et, EventTriggerType.PointerEnter, () => { _hoverIdx = i; });
        // Exit only clears the hover if this card still owns it, so a quick move onto the next
        // card keeps the new index.
        AddTrigger(et, EventTriggerType.PointerExit, () => { if (_hoverIdx == i) _hoverIdx = -1; });

        // Center-anchored text stack: rarity → name → up to 4 value lines
        // (or one keystone flavor block).
        bt.border = MakeBorder(btn.transform, 9f);
        bt.rarity = Child(btn.transform, 20, 62f);
        bt.name = Child(btn.transform, 24, 26f);
        bt.name.enableWordWrapping = true;
        bt.name.fontStyle = FontStyles.Bold;
        bt.name.outlineColor = Color.black; bt.name.outlineWidth = 0.25f;
        bt.lines = new TextMeshProUGUI[4];
        // Line slots at build time sit at -18, -34, -50 and -66. Update places them again.
        for (int li = 0; li < 4; li++) bt.lines[li] = Child(btn.transform, 19, -18f - li * BGAP, true);
        return bt;
    }

    /// <summary>A child text anchored to the card center, 226 wide and
    /// the font size plus 10 tall.</summary>
    private TextMeshProUGUI Child(Transform p, int size, float y, bool body = false)
    {
        var t = UiKit.Text("t", p, size, UiKit.Ink, TextAlignmentOptions.Center, body);
        var trt = t.rectTransform;
        trt.anchorMin = trt.anchorMax = new Vector2(0.5f, 0.5f);
        trt.pivot = new Vector2(0.5f, 0.5f);
        trt.sizeDelta = new Vector2(226f, size + 10);
        trt.anchoredPosition = new Vector2(0f, y);
        return t;
    }

    /// <summary>Single feathered frame stretched over the card.</summary>
    private Image[] MakeBorder(Transform p, float t)
    {
        var frame = UiKit.Img("frame", p, UiKit.SoftFrame(), UiKit.Gold, Image.Type.Sliced);
        // Halving the multiplier doubles the drawn size of the frame's border slices.
        frame.pixelsPerUnitMultiplier = 0.5f; // larger seamless repeat, same art
        UiKit.Stretch(frame.rectTransform);
        frame.raycastTarget = false;
        return new[] { frame };
    }

    private static void Place(RectTransform rt, Vector2 anchor, Vector2 size, Vector2 pos)
    {
        rt.anchorMin = rt.anchorMax = anchor;
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = size;
        rt.anchoredPosition = pos;
    }

    /// <summary>Screen-space scan for the card under the cursor; invisible
    /// cards are excluded.</summary>
    private void RecomputeHover()
    {
        _hoverIdx = -1;
        // The camera is null on an overlay canvas, and that is what RectangleContainsScreenPoint
        // expects there.
        Canvas canvas = _root != null ? _root.GetComponentInParent<Canvas>() : null;
        Camera cam = canvas != null ? canvas.worldCamera : null;
        for (int i = 0; i < 3; i++)
        {
            var bt = _boons[i];
            if (bt == null || bt.btn == null || !bt.btn.gameObject.activeInHierarchy) continue;
            if (RectTransformUtility.RectangleContainsScreenPoint(
                    (RectTransform)bt.btn.transform, Input.mousePosition, cam))
            { _hoverIdx = i; break; }
        }
    }

    private static void AddTrigger(EventTrigger et, EventTriggerType type, System.Action act)
    {
        var entry = new EventTrigger.Entry { eventID = type };
        entry.callback.AddListener(_ => act());
        et.triggers.Add(entry);
    }

    private void Update()
    {
        bool show = BoonCfg.Enabled && BoonHud.Choosing && BoonHud.Offer != null;
        // A Unity object destroyed with the scene compares equal to null, so this sees the lost
        // root and rebuilds it on the next shown frame.
        if (_built && _root == null) _built = false; // a scene change destroyed it

        // Nothing is built until the chooser is first needed, so the game canvases can be looked
        // up at that point.
        if (!_built) { if (!show) return; BuildUI(); }

        _root.SetActive(show);

        // On reappearance PointerEnter doesn't fire for a cursor already
        // over a card, so re-derive the hover for a few frames.
        if (show && !_wasShown) _hoverSettle = 4;
        _wasShown = show;
        if (!show) return;
        // Hover is taken from the cursor position here and not from events, since no enter event
        // fires for a cursor that is already resting on a card.
        if (_hoverSettle > 0) { _hoverSettle--; RecomputeHover(); }

        string panelName = string.IsNullOrEmpty(BoonCfg.ChooserPanelSprite)
            ? CharSheetCfg.PanelSprite : BoonCfg.ChooserPanelSprite;
        // The first check always differs from the single-space seed, so the panel style runs once.
        // After that it runs only when the configured name changes.
        if (_appliedSprite != panelName)
        {
            _appliedSprite = panelName;
            // The base multiplier is only taken again when the new style applied, so a failed
            // apply keeps the old base.
            if (UiKit.ApplyPanel(_panel, panelName)) _basePPU = _panel.pixelsPerUnitMultiplier;
        }
        // Dividing by the zoom scales the sliced border; a zoom of 2 with a base of 1 gives 0.5.
        // The 0.01 floor keeps a zero or negative zoom from dividing by zero.
        _panel.pixelsPerUnitMultiplier = _basePPU / Mathf.Max(0.01f, BoonCfg.ChooserPanelZoom);

        var offer = BoonHud.Offer;
        for (int i = 0; i < 3; i++)
        {
            var bt = _boons[i];
            if (bt == null || bt.btn == null) continue;
            // An offer of fewer than three boons hides the extra cards. RecomputeHover skips those
            // hidden cards.
            bool has = i < offer.Count;
            bt.btn.gameObject.SetActive(has);
            if (!has) continue;

            var b = offer[i];
            // Out-of-range rarities are clamped into the color table, so 7 shows as Unique and -1
            // as Common.
            int rar = Mathf.Clamp(b.Rarity, 0, RarityCol.Length - 1);
            Color rc = RarityCol[rar];
            bt.rarity.text = RarityName[rar].ToUpper();
            bt.rarity.color = rc;
            bt.name.text = b.Name;
            bt.name.color = Color.white;

            // Normal card = one value line per roll under the name;
            // keystone = one wrapped flavor block in line slot 0's space.
            // Active lines get an explicit pivot/size/anchored position.
            var l0 = bt.lines[0];
            var l0RT = l0.rectTransform;
            // Keystone layout changes slot 0's pivot, size and alignment. The normal branch sets
            // all of these again, so a card that switches from keystone back to normal draws
            // correctly.
            if (b.IsKeystone)
            {
                l0.gameObject.SetActive(true);
                l0.text = b.Desc;
                l0.color = rc;
                l0.enableWordWrapping = true;
                l0.alignment = TextAlignmentOptions.Top;
                l0.outlineWidth = 0f;
                l0RT.pivot = new Vector2(0.5f, 1f);
                l0RT.sizeDelta = new Vector2(220f, 72f);
                l0RT.anchoredPosition = new Vector2(0f, -4f);
                // Only slot 0 is used for the keystone text, so lines left over from an earlier
                // normal card are hidden.
                for (int li = 1; li < bt.lines.Length; li++) bt.lines[li].gameObject.SetActive(false);
            }
            else
            {
                float lineY = -18f;
                // Only as many lines as rolls, up to the available slots.
                int n = b.Rolls.Count;
                for (int li = 0; li < bt.lines.Length; li++)
                {
                    var line = bt.lines[li];
                    // Rolls beyond the four line slots are never shown.
                    if (li >= n) { line.gameObject.SetActive(false); continue; }
                    var lRT = line.rectTransform;
                    line.enableWordWrapping = false;  // single line per roll
                    line.alignment = TextAlignmentOptions.Center;
                    line.outlineWidth = 0f;           // no halo on small text
                    lRT.pivot = new Vector2(0.5f, 0.5f);
                    lRT.sizeDelta = new Vector2(226f, 23f);
                    line.gameObject.SetActive(true);
                    line.text = Boon.Line(b.Rolls[li]);
                    // A net of zero counts as a take and gets the take color.
                    line.color = b.Rolls[li].Net > 0 ? UiKit.Give : UiKit.Take;
                    lRT.anchoredPosition = new Vector2(0f, lineY);
                    // The step is 22, so the rows fall at -18, -40, -62 and -84. This replaces the
                    // build-time spacing of BGAP, which is 16.
                    lineY -= 22f;
                }
            }

            bool over = _hoverIdx == i;
            // The face tint is set again every frame because the button transition is off, so a
            // fixed grey stays in place.
            if (bt.bg != null) bt.bg.color = new Color(0.7f, 0.7f, 0.7f);
            if (bt.hi != null) bt.hi.gameObject.SetActive(over); // wash on top of stock face
            // Keep the border frame in the live rarity color.
            if (bt.border != null)
                foreach (var edge in bt.border) if (edge != null) edge.color = rc;
            // Card glows on hover only: a pulsing halo behind it in the
            // rarity color.
            if (bt.halo != null)
            {
                bt.halo.gameObject.SetActive(over);
                if (over) bt.halo.color = new Color(rc.r, rc.g, rc.b,
                    0.78f + 0.22f * (0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 4f)));
            }
        }

        if (_rerollLabel != null) _rerollLabel.text = "Reroll (" + BoonHud.RerollsLeft + ")";
        // The button is disabled at zero rerolls, but the label still shows the count.
        if (_rerollBtn != null) _rerollBtn.interactable = BoonHud.RerollsLeft > 0;
    }
}
