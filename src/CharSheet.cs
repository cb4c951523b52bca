using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace EnvReporter
{
    // Character sheet panel: player name, level / experience and every non-zero
    // boon axis total, plus a sidecar listing the equipped keystones. Opens with
    // the inventory or with CharSheetCfg.ToggleKey.
    internal sealed class CharSheet : MonoBehaviour
    {
        // 24 rows = 2 header + up to 22 scrollable stats. The always-visible
        // header (level + experience) keeps its own slots and only the stat
        // body scrolls.
        private const int MAXROWS = 24, HEADER = 2, MAXVIS = 12;
        private const float PAD = 16f, ROWH = 27f, TITLEH = 36f, GAP = 28f, XPOS = 150f, SBW = 6f;

        private static CharSheet _inst;
        private bool _open;
        private bool _built;
        private float _anim;        // 0 = closed .. 1 = open; eased
        private int _scroll;        // first visible stat row, counted from the sorted list start
        private int _maxScroll;

        private Canvas _canvas;
        private GameObject _root;
        private RectTransform _panel;
        private Image _panelImg;
        private TextMeshProUGUI _title;
        private TextMeshProUGUI[] _keys = new TextMeshProUGUI[MAXROWS];
        private TextMeshProUGUI[] _vals = new TextMeshProUGUI[MAXROWS];
        private Image _scrollTrack, _scrollThumb;
        private Image _divider;
        private float _lastH = 200f;
        private float _basePPU = 1f; // resting panelPPU, snapshotted when the frame is applied

        // --------- legendaries sidecar (a frame to the character sheet's right,
        // with its own rows + scroll) ---------
        private const int LMAXROWS = 24, LVIS = 6;
        private const float LGAPX = 8f;
        private Image _legPanel, _legTrack, _legThumb;
        private TextMeshProUGUI[] _legRows = new TextMeshProUGUI[LMAXROWS];
        private TextMeshProUGUI[] _legVals = new TextMeshProUGUI[LMAXROWS];
        private int _legScroll, _legMaxScroll;
        private string _legApplied = " ";
        private float _minContentW;

        private string _appliedSprite = "\0"; // sentinel: forces a frame apply on first Update

        // gap between the header rows and the stat rows, plus the divider's
        // footprint inside it.
        private const float DIVGAP = 10f, DIVH = 2f;
        private bool _invWasOpen;

        internal static void Ensure()
        {
            CharSheetCfg.EnsureBound();
            if (_inst != null) return;
            var go = new GameObject("PilgrimCharSheet");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _inst = go.AddComponent<CharSheet>();
        }

        private void Update()
        {
            var p = Player.m_localPlayer;

            // The UI was destroyed together with its parent canvas; rebuild on demand.
            if (_built && _root == null) _built = false;

            bool invOpen = RealInventoryOpen();
            // Only edges of the inventory state act here. A hotkey toggle stays in effect until
            // the bag is next opened or closed.
            if (invOpen && !_invWasOpen) _open = true;                      // opening the bag opens us
            else if (!invOpen && _invWasOpen) _open = false;                // closing the bag closes us too
            _invWasOpen = invOpen;

            // The hotkey is ignored while text is being typed into the console, the menu, text
            // input or chat, so typed letters do not toggle the sheet.
            if (Input.GetKeyDown(CharSheetCfg.ToggleKey) && !Typing())
            {
                _open = !_open;
                BoonFx.PlayUi(_open);
            }

            bool show = p != null && _open;
            // The UI is built only the first time the sheet has to show. The canvas it needs may
            // not exist earlier.
            if (!_built)
            {
                if (!show) return;
                BuildUI();
            }

            // ---------------- animation ----------------
            float target = show ? 1f : 0f;
            // The open and close animation takes 0.18 s of unscaled time, so it still runs while
            // the game is paused.
            _anim = Mathf.MoveTowards(_anim, target, Time.unscaledDeltaTime / 0.18f);
            bool visible = _anim > 0.001f;
            // The root stays active until the close animation reaches 0, so the slide-down is
            // visible.
            _root.SetActive(visible);
            if (!visible) return;

            // ---------------- live config apply ----------------
            if (_appliedSprite != CharSheetCfg.PanelSprite)
            {
                _appliedSprite = CharSheetCfg.PanelSprite;
                // _basePPU is re-snapshotted only when the apply succeeds. On failure the previous
                // base is kept.
                if (UiKit.ApplyPanel(_panelImg, _appliedSprite)) _basePPU = _panelImg.pixelsPerUnitMultiplier;
            }
            // Legendaries sidecar frame.
            if (_legApplied != CharSheetCfg.SidecarSprite)
            {
                _legApplied = CharSheetCfg.SidecarSprite;
                UiKit.ApplyPanel(_legPanel, _legApplied);
                // Sliced is forced again after the apply, which could change the image type.
                _legPanel.type = Image.Type.Sliced;
            }
            // Scale the 9-slice PPU together with the panel so the bevel keeps
            // its look when Scale / Zoom shrink-or-grow the quad. Both panels share
            // the same multiplier so the four corners visually match.
            float ppu = _basePPU / Mathf.Max(0.01f, CharSheetCfg.PanelZoom);
            _panelImg.pixelsPerUnitMultiplier = ppu;
            _legPanel.pixelsPerUnitMultiplier = ppu;
            _panel.localScale = Vector3.one * Mathf.Max(0.1f, CharSheetCfg.Scale);

            // ---------------- scrolling ----------------
            float scroll = Input.mouseScrollDelta.y;
            var cam = _canvas != null ? _canvas.worldCamera : null;
            if (Mathf.Abs(scroll) > 0.01f)
            {
                // One notch moves one row whatever the wheel delta's size is. Scrolling up
                // (positive) lowers the offset.
                int dir = (int)Mathf.Sign(scroll);
                // The cursor over the sidecar scrolls its own list; the character
                // sheet's list scrolls over everything else inside the character panel.
                if (_legPanel.gameObject.activeSelf &&
                    RectTransformUtility.RectangleContainsScreenPoint(_legPanel.rectTransform, Input.mousePosition, cam))
                    _legScroll = Mathf.Clamp(_legScroll - dir, 0, _legMaxScroll);
                else if (RectTransformUtility.RectangleContainsScreenPoint(_panel, Input.mousePosition, cam))
                    _scroll = Mathf.Clamp(_scroll - dir, 0, _maxScroll);
            }

            // ---------------- content ----------------
            if (p != null) Refresh(p);

            // ---------------- position ----------------
            // The panel lives in the canvas's own local units, so the off-screen /
            // final positions are divided by the canvas's scale factor to keep the
            // same visual offset regardless of the UI scale.
            float canvasScale = _canvas != null && _canvas.scaleFactor > 0.01f ? _canvas.scaleFactor : 1f;
            float xPos = XPOS / canvasScale;
            float peek = 24f / canvasScale;
            // Quadratic ease-out: t = 1 - (1 - a)^2.
            float t = 1f - (1f - _anim) * (1f - _anim);                     // ease-out
            _panel.anchoredPosition = new Vector2(xPos,
                Mathf.Lerp(-(_lastH + peek), peek, t));
        }

        private static bool RealInventoryOpen()
        {
            var gui = InventoryGui.instance;
            if (gui == null) return false;
            // The inventory's animator "visible" flag is read through reflection. That flag is
            // what opens and closes the sheet.
            var animator = Traverse.Create(gui).Field("m_animator").GetValue<Animator>();
            return animator != null && animator.GetBool("visible");
        }

        private static bool Typing()
        {
            return Console.IsVisible() || Menu.IsVisible() || TextInput.IsVisible() ||
                   (Chat.instance != null && Chat.instance.HasFocus());
        }

        // -------------------- ui construction --------------------
        private void BuildUI()
        {
            // Parent the sheet under the game's own canvas (the inventory's), so we
            // share its EventSystem and its UI scale. Falls back to our own canvas
            // if the game's isn't available yet.
            Canvas gameCanvas = InventoryGui.instance != null
                ? InventoryGui.instance.GetComponentInParent<Canvas>()
                : null;
            if (gameCanvas == null && Hud.instance != null)
                gameCanvas = Hud.instance.GetComponentInParent<Canvas>();

            Transform parent;
            if (gameCanvas != null)
            {
                _canvas = gameCanvas;
                _root = new GameObject("PilgrimCharSheet", typeof(RectTransform));
                _root.transform.SetParent(gameCanvas.transform, false);
                var rrt = (RectTransform)_root.transform;
                rrt.anchorMin = Vector2.zero; rrt.anchorMax = Vector2.one;
                rrt.offsetMin = Vector2.zero; rrt.offsetMax = Vector2.zero;
                // Last sibling, so the sheet draws above the game's other UI on that canvas.
                _root.transform.SetAsLastSibling();
                parent = _root.transform;
                Plugin.Log?.LogInfo("[Pilgrim] char sheet parented under game canvas '" + gameCanvas.name + "'");
            }
            else
            {
                var cgo = new GameObject("Canvas", typeof(RectTransform));
                cgo.transform.SetParent(transform, false);
                // Fallback overlay canvas
                _canvas = cgo.AddComponent<Canvas>();
                _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // The fallback canvas is drawn as a screen overlay with a high sorting order, so
                // it sits above most other overlays.
                _canvas.sortingOrder = 4900;
                var scaler = cgo.AddComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
                scaler.scaleFactor = 1f;
                cgo.AddComponent<GraphicRaycaster>();
                _root = cgo;
                parent = cgo.transform;
            }

            // The panel starts from a flat sprite; UiKit.StylePanel applies the
            // configured frame art on top of it.
            Image bg = UiKit.Img("Panel", parent, UiKit.Solid(),
                                 Color.white, Image.Type.Sliced);
            _panelImg = bg;
            _panel = bg.rectTransform;
            _panel.anchorMax = _panel.anchorMin = new Vector2(0f, 0f);
            _panel.pivot = new Vector2(0f, 0f);
            UiKit.StylePanel(_panelImg, CharSheetCfg.PanelSprite);
            // Sliced is set again after styling, which keeps the 9-slice border as the panel
            // resizes.
            _panelImg.type = Image.Type.Sliced;
            // Snapshot the configured 9-slice PPU so the Scale / Zoom multiplier can
            // be applied relative to it.
            _basePPU = _panelImg.pixelsPerUnitMultiplier;

            _title = UiKit.Text("Title", _panel, 22, UiKit.Gold, TextAlignmentOptions.Center, false);
            _title.fontStyle = FontStyles.Bold;
            _title.outlineColor = Color.black;
            _title.outlineWidth = 0.2f;
            _title.text = "Character Sheet";
            var trt = _title.rectTransform;
            trt.anchorMax = trt.anchorMin = new Vector2(0.5f, 1f);
            trt.pivot = new Vector2(0.5f, 1f);
            // Nudged down so the frame above it has room above the title text.
            trt.anchoredPosition = new Vector2(0f, -16f);
            trt.sizeDelta = new Vector2(280f, TITLEH);

            // Every row slot is created up front. Refresh only toggles and fills them, so there
            // are no per-frame allocations of objects.
            for (int r = 0; r < MAXROWS; r++)
            {
                _keys[r] = UiKit.Text("k" + r, _panel, 17, UiKit.Ink, TextAlignmentOptions.Left, true);
                _vals[r] = UiKit.Text("v" + r, _panel, 17, UiKit.Gold, TextAlignmentOptions.Right, true);
                var krt = _keys[r].rectTransform;
                krt.anchorMax = krt.anchorMin = new Vector2(0f, 1f);
                krt.pivot = new Vector2(0f, 1f);
                krt.sizeDelta = new Vector2(200f, ROWH);
                var vrt = _vals[r].rectTransform;
                vrt.anchorMax = vrt.anchorMin = new Vector2(0f, 1f);
                vrt.pivot = new Vector2(1f, 1f);
                vrt.sizeDelta = new Vector2(120f, ROWH);
            }

            // Minimal scrollbar, only shown when the list overflows
            _scrollTrack = UiKit.Img("ScrollTrack", _panel, UiKit.Solid(),
                                     new Color(0f, 0f, 0f, 0.35f), Image.Type.Simple);
            _scrollThumb = UiKit.Img("ScrollThumb", _panel, UiKit.Solid(),
                                     new Color(UiKit.Gold.r, UiKit.Gold.g, UiKit.Gold.b, 0.6f), Image.Type.Simple);
            foreach (var sb in new[] { _scrollTrack, _scrollThumb })
            {
                var srt = sb.rectTransform;
                srt.anchorMax = srt.anchorMin = new Vector2(0f, 1f);
                srt.pivot = new Vector2(1f, 1f);
            }
            _scrollTrack.gameObject.SetActive(false);
            _scrollThumb.gameObject.SetActive(false);

            // Thin rule separating the header rows from the stat rows.
            _divider = UiKit.Img("Divider", _panel, UiKit.Solid(),
                                 new Color(0.08f, 0.07f, 0.05f, 0.5f), Image.Type.Simple);
            var drt = _divider.rectTransform;
            drt.anchorMax = drt.anchorMin = new Vector2(0f, 1f);
            drt.pivot = new Vector2(0f, 1f);
            _divider.gameObject.SetActive(false);

            // -------- legendaries sidecar --------
            // A frame parented under `_panel` so it shares the same scale and slide
            // motion (riding _panel's transform means we don't need to reposition it
            // per frame), with rows + a minimal scroll track underneath.
            _legPanel = UiKit.Img("LegPanel", _panel, UiKit.Solid(),
                                  Color.white, Image.Type.Sliced);
            UiKit.ApplyPanel(_legPanel, CharSheetCfg.SidecarSprite);
            _legPanel.type = Image.Type.Sliced;
            // Anchored to the sheet's bottom-right corner, growing upward and to the right.
            var lrt = _legPanel.rectTransform;
            lrt.anchorMax = lrt.anchorMin = new Vector2(1f, 0f);
            lrt.pivot = new Vector2(0f, 0f);
            for (int i = 0; i < LMAXROWS; i++)
            {
                _legRows[i] = UiKit.Text("legN" + i, _legPanel.transform, 16, new Color(0.96f, 0.56f, 0.22f),
                                         TextAlignmentOptions.Left, true);
                _legRows[i].fontStyle = FontStyles.Bold;
                var lkrt = _legRows[i].rectTransform;
                lkrt.anchorMax = lkrt.anchorMin = new Vector2(0f, 1f);
                lkrt.pivot = new Vector2(0f, 1f);
                _legVals[i] = UiKit.Text("legV" + i, _legPanel.transform, 16, new Color(0.79f, 0.75f, 0.66f),
                                         TextAlignmentOptions.Right, true);
                var lvrt = _legVals[i].rectTransform;
                lvrt.anchorMax = lvrt.anchorMin = new Vector2(0f, 1f);
                lvrt.pivot = new Vector2(1f, 1f);
            }
            _legTrack = UiKit.Img("LegTrack", _legPanel.transform, UiKit.Solid(),
                                  new Color(0f, 0f, 0f, 0.35f), Image.Type.Simple);
            _legThumb = UiKit.Img("LegThumb", _legPanel.transform, UiKit.Solid(),
                                  new Color(UiKit.Gold.r, UiKit.Gold.g, UiKit.Gold.b, 0.6f), Image.Type.Simple);
            foreach (var lsb in new[] { _legTrack, _legThumb })
            {
                var lsrt = lsb.rectTransform;
                lsrt.anchorMax = lsrt.anchorMin = new Vector2(0f, 1f);
                lsrt.pivot = new Vector2(1f, 1f);
            }
            // The sidecar stays hidden until RefreshLegendaries finds an equipped keystone.
            _legPanel.gameObject.SetActive(false);

            _built = true;
        }

        /// <summary>
        /// Rebuilds the rows, scroll limits and layout every visible frame from live player state.
        /// </summary>
        private void Refresh(Player p)
        {
            var rows = Collect(p);
            int grants = Mathf.Max(0, rows.Count - HEADER);
            // The header is always drawn over HEADER slots above the grants, so
            // any grant past the viewport needs to be reachable by scrolling.
            int vis = Mathf.Min(grants, MAXVIS - HEADER);
            // With 15 stat rows and MAXVIS 12, vis is 10, so _maxScroll is 5 and the last five
            // stats are reached by scrolling. With 10 or fewer stats, _maxScroll stays 0 and no
            // scrollbar is shown.
            _maxScroll = Mathf.Max(0, grants - vis);
            // The list can shrink between frames, for example when a bonus expires, so the saved
            // offset is clamped again on every refresh before it is used as an index.
            _scroll = Mathf.Clamp(_scroll, 0, _maxScroll);
            // The count is capped at MAXVIS rows, 2 header plus 10 stats, even though MAXROWS
            // slots exist. Slots past this count are hidden.
            int shown = Mathf.Min(rows.Count, HEADER + vis);
            bool overflow = _maxScroll > 0;

            float nameW = 0f, valW = 0f;
            for (int i = 0; i < rows.Count; i++)
            {
                // Slot 0 is used only as a text measurer. All key labels share one font and size,
                // so any slot gives the same widths.
                nameW = Mathf.Max(nameW, _keys[0].GetPreferredValues(rows[i].K).x);
                valW = Mathf.Max(valW, _vals[0].GetPreferredValues(rows[i].V).x);
            }

            for (int r = 0; r < MAXROWS; r++)
            {
                bool show = r < shown;
                _keys[r].gameObject.SetActive(show);
                _vals[r].gameObject.SetActive(show);
                if (!show) continue;
                // Rows 0 and 1 always show the header entries; every later slot is offset by
                // _scroll into the sorted stats. Example: _scroll 3 puts list entry 5 in slot 2.
                int idx = r < HEADER ? r : HEADER + _scroll + (r - HEADER);
                _keys[r].enableWordWrapping = false;
                _keys[r].text = rows[idx].K;
                _vals[r].text = rows[idx].V;
            }

            // Lock the panel to a minimum width computed once from the longest
            // possible row, so the frame doesn't jitter as numbers tick.
            if (_minContentW <= 0f)
            {
                // The longest possible attribute noun, derived from each axis's metadata.
                string longK = "";
                foreach (var ax in Axes.All)
                {
                    string noun = Axes.Def[ax].Noun;
                    if (noun.Length > longK.Length) longK = noun;
                }
                // This assumes at least one axis has a non-empty noun; an empty longK would throw
                // here.
                longK = char.ToUpper(longK[0]) + longK.Substring(1);
                float longKeyW = _keys[0].GetPreferredValues(longK).x;
                // The sample text is a width probe for a wide signed percentage, not a value the
                // sheet can produce.
                float longValW = _vals[0].GetPreferredValues("-9999%").x;
                _minContentW = longKeyW + GAP + longValW;
            }
            // The width never drops below the title width or the longest possible row, so the
            // frame keeps its size as values change.
            float contentW = Mathf.Max(Mathf.Max(_title.preferredWidth, nameW + GAP + valW), _minContentW);
            // The extra 18 units reserve a gutter for the scrollbar, and only when the list
            // overflows.
            float w = PAD + contentW + PAD + (overflow ? 18f : 0f);

            // The body starts below the title; the stat rows past the header are
            // pushed down by the divider gap.
            float dividerGap = (shown > HEADER) ? DIVGAP : 0f;
            for (int r = 0; r < shown; r++)
            {
                // Row y offsets start 52 units below the top, below the title. Rows from HEADER on
                // are pushed down by the divider gap. Example: row 2 with the gap is at -(52 + 54
                // + 10) = -116.
                float by = -(52f + r * ROWH + (r >= HEADER ? dividerGap : 0f));
                var krt = _keys[r].rectTransform;
                krt.sizeDelta = new Vector2(nameW, ROWH);
                krt.anchoredPosition = new Vector2(PAD, by);
                var vrt = _vals[r].rectTransform;
                vrt.sizeDelta = new Vector2(valW, ROWH);
                float right = w - PAD - (overflow ? 18f : 0f);
                vrt.anchoredPosition = new Vector2(right, by);
            }
            // Example with 12 rows shown: 52 + 12*27 + 10 + 16 = 402. _lastH feeds the slide
            // animation so the panel hides fully below the screen edge.
            float h = 52f + shown * ROWH + dividerGap + PAD;
            _lastH = h;
            _panel.sizeDelta = new Vector2(w, h);
            _title.text = p.GetPlayerName();

            // Rule below the header rows; only shown when there are stat rows.
            float dividerY = -106f;
            _divider.gameObject.SetActive(dividerGap > 0f);
            if (dividerGap > 0f)
            {
                var drt = _divider.rectTransform;
                drt.sizeDelta = new Vector2(contentW, DIVH);
                drt.anchoredPosition = new Vector2(PAD, dividerY - 4f);
            }

            // Scroll track (minimal): a slim right-edge sliver with a gold-tinted
            // thumb whose size tracks the visible/total ratio.
            float trackRight = w - PAD - 2f;              // track's right end
            float bodyTop = dividerY - dividerGap;        // top of the scrolling body, under the divider
            _scrollTrack.gameObject.SetActive(overflow);
            _scrollThumb.gameObject.SetActive(overflow);
            if (overflow)
            {
                float trackH = vis * ROWH;
                var trt = _scrollTrack.rectTransform;
                trt.sizeDelta = new Vector2(SBW, trackH);
                trt.anchoredPosition = new Vector2(trackRight, bodyTop);
                // The thumb is at least 18 tall, so it stays grabbable with long lists. Example:
                // trackH 270, vis 10, grants 15 gives a thumb of 180 and 90 units of travel.
                float thumbH = Mathf.Max(18f, trackH * vis / grants);
                float travel = trackH - thumbH;
                // The guard on _maxScroll avoids a divide by zero. Inside this branch overflow
                // already means _maxScroll > 0.
                float thumbY = bodyTop - travel * (_maxScroll == 0 ? 0f : (_scroll / (float)_maxScroll));
                var thrt = _scrollThumb.rectTransform;
                thrt.sizeDelta = new Vector2(SBW, thumbH);
                thrt.anchoredPosition = new Vector2(trackRight, thumbY);
            }

            // ------------ legendaries sidecar ------------
            RefreshLegendaries(p, w);
        }

        // Renders the legendaries sidecar: one row per distinct equipped keystone,
        // derived from BoonState.Boons. Uses a separate scroll + viewport cap so its
        // overflow is independent of the character sheet's. The panel is hidden
        // entirely when no legendary is equipped.
        private void RefreshLegendaries(Player p, float mainW)
        {
            var s = BoonHud.State;
            // Keystones are de-duplicated, so a keystone granted by several boons takes one row.
            var legs = s == null
                ? new List<KeystoneId>()
                : s.Boons.Where(b => b.IsKeystone).Select(b => b.Keystone).Distinct().ToList();
            if (legs.Count == 0) { _legPanel.gameObject.SetActive(false); return; }
            _legPanel.gameObject.SetActive(true);

            int total = legs.Count;
            int vis = Mathf.Min(total, LVIS);
            bool overflow = total > LVIS;
            _legMaxScroll = Mathf.Max(0, total - vis);
            _legScroll = Mathf.Clamp(_legScroll, 0, _legMaxScroll);

            float nameW = 0f, valW = 0f;
            foreach (var lid in legs)
            {
                var def = Keystones.Def[lid];
                nameW = Mathf.Max(nameW, _legRows[0].GetPreferredValues(def.Name).x);
                valW = Mathf.Max(valW, _legVals[0].GetPreferredValues(def.Sheet).x);
            }
            for (int r = 0; r < LMAXROWS; r++)
            {
                bool show = r < vis;
                _legRows[r].gameObject.SetActive(show);
                _legVals[r].gameObject.SetActive(show);
                if (!show) continue;
                // _legScroll was clamped to total - vis, so _legScroll + r always stays within
                // legs.
                var def = Keystones.Def[legs[_legScroll + r]];
                _legRows[r].text = def.Name;
                _legVals[r].text = def.Sheet;
            }

            float lw = PAD + nameW + GAP + valW + PAD + (overflow ? 18f : 0f);
            // 32 is PAD on the top and on the bottom. There is no heading row.
            float lh = 32f + vis * ROWH;     // PAD top + bottom + vis rows * ROWH (no separate heading)
            var lrt = _legPanel.rectTransform;
            lrt.sizeDelta = new Vector2(lw, lh);
            // The sidecar is parented to _panel and anchored at its bottom-right, so this offset
            // is relative to the sheet and moves and scales with it.
            lrt.anchoredPosition = new Vector2(LGAPX, 0f);   // (pivot bottom-left, sits flush at the inset)
            // Right-align the value column inside the sidecar.
            float lvRight = lw - PAD - (overflow ? 18f : 0f);
            for (int r = 0; r < vis; r++)
            {
                // PAD top offset, no separate heading row.
                float y = -(PAD + r * ROWH);
                var krt = _legRows[r].rectTransform;
                krt.sizeDelta = new Vector2(nameW, ROWH);
                krt.anchoredPosition = new Vector2(PAD, y);
                var vrt = _legVals[r].rectTransform;
                vrt.sizeDelta = new Vector2(valW, ROWH);
                vrt.anchoredPosition = new Vector2(lvRight, y);
            }

            _legTrack.gameObject.SetActive(overflow);
            _legThumb.gameObject.SetActive(overflow);
            if (overflow)
            {
                float lbodyTop = -PAD;            // first body row starts at anchored (0,-16)
                float ltrackH = vis * ROWH;
                float ltrackRight = lw - PAD - 2f;
                var ltrt = _legTrack.rectTransform;
                ltrt.sizeDelta = new Vector2(SBW, ltrackH);
                ltrt.anchoredPosition = new Vector2(ltrackRight, lbodyTop);
                float lthumbH = Mathf.Max(18f, ltrackH * vis / total);
                float lTravel = ltrackH - lthumbH;
                float lthumbY = lbodyTop - lTravel * (_legMaxScroll == 0 ? 0f : (_legScroll / (float)_legMaxScroll));
                var lthrt = _legThumb.rectTransform;
                lthrt.sizeDelta = new Vector2(SBW, lthumbH);
                lthrt.anchoredPosition = new Vector2(ltrackRight, lthumbY);
            }
        }

        // -------------------- data --------------------
        // current effective vs equipped-baseline total for one stat
        private static string Fmt(float cur, float bas, string f, string pre = "", string suf = "")
        {
            string s = pre + cur.ToString(f) + suf;
            float d = cur - bas;
            if (Mathf.Abs(d) > 0.005f)
            {
                string c = d > 0f ? "#7FB950" : "#C56B57";
                s += "  <color=" + c + ">(" + (d > 0f ? "+" : "") + d.ToString(f) + ")</color>";
            }
            return s;
        }

        // signed % line with delta - same idea as Fmt but the value is a percentage already
        private static string FmtPct(float cur, float bas)
        {
            string s = (cur >= 0f ? "+" : "") + cur.ToString("0") + "%";
            float d = cur - bas;
            if (Mathf.Abs(d) > 0.5f)
                s += "  <color=" + (d > 0f ? "#7FB950" : "#C56B57") + ">(" + (d > 0f ? "+" : "") + d.ToString("0") + "%)</color>";
            return s;
        }

        private Raw ComputeRaw(Player p)
        {
            var sem = p.GetSEMan();
            var raw = new Raw { maxHP = p.GetMaxHealth(), armor = p.GetBodyArmor() };

            float hpm = 1f; sem.ModifyHealthRegen(ref hpm); raw.hpReg = hpm;
            float stm = 1f; sem.ModifyStaminaRegen(ref stm); raw.stamReg = stm;

            var w = p.GetCurrentWeapon();
            if (w != null)
            {
                var skType = w.m_shared.m_skillType;
                // The skill factor maps 0..1 onto 0.4..1, so an unskilled hit still counts 40% of
                // weapon damage.
                float skF = Mathf.Lerp(0.4f, 1f, p.GetSkillFactor(skType));
                var hit = new HitData { m_damage = w.GetDamage() };
                hit.m_damage.Modify(skF);
                sem.ModifyAttack(skType, ref hit);
                raw.atkDmg = hit.m_damage.GetTotalDamage();
            }

            // Movement speed modifier summed over every running SE_Stats status effect;
            // SEMan has no single getter for it.
            float spd = 0f;
            // The private status effect list is read through reflection, because SEMan has no
            // single getter for summed speed.
            var effects = Traverse.Create(sem).Field("m_statusEffects").GetValue<List<StatusEffect>>();
            if (effects != null)
                foreach (var e in effects)
                    if (e is SE_Stats se) spd += se.m_speedModifier;
            raw.spdPct = spd * 100f;

            // Current shield's block power (scaled by the Blocking skill) and its
            // timed-block (parry) bonus after status effect modifiers.
            var shield = Traverse.Create(p).Method("GetCurrentBlocker").GetValue<ItemDrop.ItemData>();
            if (shield != null)
            {
                raw.blockForce = shield.GetBlockPower(p.GetSkillFactor(Skills.SkillType.Blocking));
                float tp = shield.m_shared.m_timedBlockBonus;
                sem.ModifyTimedBlockBonus(ref tp);
                raw.parry = tp;
            }

            return raw;
        }

        private sealed class Raw
        {
            public float maxHP, hpReg, stamReg, atkDmg, armor, spdPct, blockForce, parry;
        }

        private struct Row
        {
            public string K, V;
            public bool Legend;
            public Row(string k, string v) { K = k; V = v; Legend = false; }
        }

        private List<Row> Collect(Player p)
        {
            var rows = new List<Row>();
            var st = BoonHud.State;
            // With no boon state there are no rows at all, the header included, and Refresh shows
            // an empty sheet.
            if (st == null) return rows;

            rows.Add(new Row("Level", st.Level.ToString()));
            rows.Add(new Row("Experience", st.Xp + " / " + BoonCfg.NeedForNext(st.Level)));

            // level / experience first; every axis effect after them, alphabetical
            var tot = st.Totals();
            // The Defense axis has no row of its own: its total is folded into
            // each of its part axes.
            int dpart = tot[BoonAxis.Defense];
            var effects = new List<Row>();
            foreach (var a in Axes.All)
            {
                if (a == BoonAxis.Defense) continue;
                int v = tot[a];
                if (Axes.DefenseParts.Contains(a)) v += dpart;
                if (v == 0) continue;
                var ax = Axes.Def[a];
                // labels are derived from the axis noun, capitalised.
                string key = char.ToUpper(ax.Noun[0]) + ax.Noun.Substring(1);
                if (ax.Categorical)
                {
                    // Categorical axes show their keyword text instead of a number.
                    string c = v > 0f ? "#7FB950" : "#C56B57";
                    effects.Add(new Row(key, "<color=" + c + ">" + Axes.CatText(v) + "</color>"));
                    continue;
                }
                // Cost axes show with the sign flipped, while the colour still follows v. So a
                // positive cost reads as a negative number shown in green.
                int shownValue = ax.Cost ? -v : v;
                string unit = ax.Percent ? "%" : "";
                string dc = v > 0 ? "#7FB950" : "#C56B57";
                effects.Add(new Row(key, $"<color={dc}>{(shownValue>0?"+":"")}{shownValue}{unit}</color>"));
            }
            // Ordinal sort of labels keeps the order stable. Uppercase letters sort before
            // lowercase.
            effects.Sort((x, y) => string.CompareOrdinal(x.K, y.K));
            rows.AddRange(effects);
            return rows;
        }
    }
}
