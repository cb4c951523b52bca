using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace EnvReporter;

/// <summary>Boons HUD controller: tracks boon level-ups, pending draws and the offer's rerolls,
/// and drives the in-screen chooser. A draw banks until picked; closing the chooser doesn't erase it.
/// Keys: [B]=toggle boons chooser, Esc closes.</summary>
internal sealed class BoonHud : MonoBehaviour
{
    /// <summary>
    /// False whenever State is null, so keystone checks before the save loads never throw.
    /// </summary>
    internal static bool Owns(KeystoneId id) => State != null && State.HasKeystone(id);
    internal static BoonState State;
    private int _lastLevel = -1;

    private readonly Color[] _rarityCol =
    {
        new Color(0.72f,0.68f,0.58f), new Color(0.44f,0.56f,0.85f),
        new Color(0.85f,0.70f,0.35f), new Color(0.88f,0.54f,0.24f)
    };
    private static readonly Color PanelBg = new Color(0.11f, 0.09f, 0.06f, 0.96f);
    private static readonly Color PanelBgHover = new Color(0.17f, 0.14f, 0.09f, 0.98f);
    private static readonly Color PanelBorder = new Color(0.47f, 0.38f, 0.22f, 1f);
    private static readonly string[] RarityName = { "Common", "Magic", "Rare", "Exceptional" };

    private static BoonHud _inst;
    /// <summary>Bootstrap: creates the persistent HUD object and its UI parts once.</summary>
    internal static void Ensure()
    {
        // Only one HUD object ever exists; DontDestroyOnLoad keeps it and its coroutines alive
        // across scene loads.
        if (_inst != null) return;
        var go = new GameObject("PilgrimBoonHud");
        DontDestroyOnLoad(go);
        _inst = go.AddComponent<BoonHud>();
        BoonHudUI.Ensure();
        BoonChooserUI.Ensure();
    }
    private List<Boon> _offer;
    private int _rerolls;
    private bool _choosing;
    private float _applyTimer;
    private float _blink;
    private Texture2D _black, _dim, _panel, _xpGrad, _white;
    internal static bool Modal;           // set while the boon window is open
    internal static bool Choosing => _inst != null && _inst._choosing;
    internal static List<Boon> Offer => _inst?._offer;
    internal static int RerollsLeft => _inst?._rerolls ?? 0;
    internal static void PickIndex(int i)
    {
        // An index out of range, or no open offer, is ignored rather than thrown.
        if (_inst?._offer != null && i >= 0 && i < _inst._offer.Count) _inst.Choose(_inst._offer[i]);
    }
    /// <summary>
    /// A reroll replaces the whole offer. The count refills whenever a fresh offer is drawn after a
    /// pick.
    /// </summary>
    internal static void DoReroll() { if (_inst != null && _inst._rerolls > 0) { _inst._rerolls--; _inst._offer = BoonRoller.Draw(); } }
    /// <summary>Opens or closes the drawing screen (claim each boon after another).</summary>
    internal static void ToggleDraw() // manual toggle (button/key)
    {
        if (_inst == null) return;
        if (_inst._choosing) _inst.CloseChooser();
        else if (State != null && State.Pending > 0) _inst.OpenDraw();
    }
    private static bool Typing()
    {
        // Hotkeys are suppressed while console, menu, text input, chat or the large map has focus,
        // so typing a B never toggles the chooser.
        if (Console.IsVisible() || Menu.IsVisible() || TextInput.IsVisible()) return true;
        if (Chat.instance != null && Chat.instance.HasFocus()) return true;
        return Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large;
    }
    private Texture2D Tex(Color c)
    {
        var t = new Texture2D(1, 1); t.SetPixel(0, 0, c); t.Apply(); return t;
    }
    private Texture2D GradTex()
    {
        var t = new Texture2D(64, 1) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        Color from = new Color(0.45f, 0.33f, 0.12f), to = new Color(0.95f, 0.82f, 0.42f);
        // Pixel 0 is the bright gold and pixel 63 the dark bronze; dividing by 63 makes the last
        // pixel reach t = 1 exactly.
        for (int i = 0; i < 64; i++) t.SetPixel(i, 0, Color.Lerp(to, from, i / 63f));
        t.Apply(); return t;
    }
    private void Awake()
    {
        _black = Tex(new Color(0, 0, 0, 0.85f));
        _dim = Tex(new Color(0, 0, 0, 0.6f));
        _panel = Tex(new Color(0.1f, 0.09f, 0.06f, 0.97f));
        _white = Tex(Color.white);
        _xpGrad = GradTex();
    }
    private GUIStyle _small, _iconStyle;
    private void EnsureStyles()
    {
        // GUI.skin is only readable inside OnGUI, so styles are built lazily on first use rather
        // than in Awake.
        if (_small != null) return;
        _small = new GUIStyle(GUI.skin.label) { fontSize = 11, alignment = TextAnchor.MiddleCenter };
        _small.normal.textColor = UiKit.Ink;
        _iconStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
        _iconStyle.normal.textColor = UiKit.Gold;
    }
    /// <summary>
    /// Shrinks every side by n, e.g. (10, 10, 100, 50) inset 2 gives (12, 12, 96, 46).
    /// </summary>
    private Rect Inset(Rect r, float n) => new Rect(r.x + n, r.y + n, r.width - 2 * n, r.height - 2 * n);

    /// <summary>Plain panel: dark parchment fill with a clean 2px gold border.</summary>
    private void DrawPanel(Rect r, bool hover = false)
    {
        // GUI.color tints every later draw call, so it is restored afterwards.
        var oldCol = GUI.color;
        // The fill is painted over a full border-coloured rect, leaving a 2 px frame.
        GUI.color = PanelBorder; GUI.DrawTexture(r, _white);
        GUI.color = hover ? PanelBgHover : PanelBg;
        GUI.DrawTexture(Inset(r, 2f), _white);
        GUI.color = oldCol;
    }
    private void Update()
    {
        if (!BoonCfg.Enabled) return;
        var p = Player.m_localPlayer;
        if (p == null || State == null) return;
        if (_lastLevel < 0) _lastLevel = State.Level;  // first load: sync silently, no fanfare
        else if (State.Level > _lastLevel)
        {
            // Every level-up logs the vfx config in effect, so it can be diagnosed from the log alone.
            Plugin.Log?.LogInfo($"[Pilgrim] boon level up → {State.Level} (vfx: {BoonCfg.LevelUpVfx})");
            BoonFx.PlayLevelUp(p);
            p.Message(MessageHud.MessageType.TopLeft, $"Boon level {State.Level}");
        }
        // Always resynced, so jumping several levels at once plays the effect only once.
        _lastLevel = State.Level;
        _blink += Time.deltaTime;
        _applyTimer += Time.deltaTime;
        // Stats are reapplied every half second rather than every frame; resetting to 0 drops any
        // overshoot.
        if (_applyTimer > 0.5f) { _applyTimer = 0; BoonStats.Apply(p, State); }
        if (!Typing())
        {
            if (Input.GetKeyDown(KeyCode.B))          // B — boons panel
            {
                if (_choosing) CloseChooser(); else if (State.Pending > 0) OpenDraw();
            }
            if (_choosing && Input.GetKeyDown(KeyCode.Escape)) CloseChooser();
        }
    }
    private void OpenDraw()
    {
        if (State.Pending <= 0) return;
        // An existing offer and its remaining rerolls are kept, so closing and reopening never
        // redraws the offer.
        if (_offer == null) { _offer = BoonRoller.Draw(); _rerolls = BoonCfg.Rerolls; }
        _choosing = true; Modal = true;
        BoonFx.PlayUi(true);                 // boons open sound
    }
    private void CloseChooser()
    {
        _choosing = false; Modal = false;
        BoonFx.PlayUi(false);               // boons close sound
    }
    internal static void RequestClose() { if (_inst != null && _inst._choosing) _inst.CloseChooser(); }
    /// <summary>
    /// Unlike CloseChooser this also drops the offer, so the next open draws fresh and plays no
    /// close sound.
    /// </summary>
    internal static void ForceClose() { if (_inst != null) { _inst._choosing = false; _inst._offer = null; } Modal = false; }

    private void Choose(Boon b)
    {
        // One pending draw is spent per pick and saved immediately.
        State.Boons.Add(b); State.Pending--;                     // bank the boon; the next is waiting behind
        State.Save(Player.m_localPlayer);
        BoonStats.Apply(Player.m_localPlayer, State);
        BoonFx.PlaySound(BoonCfg.PickSfx);                       // card-pick cue
        // While draws remain, slide straight into a fresh selection and rerolls refill; else close.
        if (State.Pending > 0) { _offer = BoonRoller.Draw(); _rerolls = BoonCfg.Rerolls; } else { _offer = null; CloseChooser(); }
    }
    /// <summary>Screen rect of the vanilla food bar (Hud m_foodBarRoot) in GUI coords.
    /// Returns false if the HUD isn't up.</summary>
    private bool FoodRect(out Rect r)
    {
        r = default;
        var root = Hud.instance?.m_foodBarRoot;
        if (root == null) return false;
        var c = new Vector3[4];
        root.GetWorldCorners(c);            // 0 BL, 1 TL, 2 TR, 3 BR (UI Y is up-flipped to GUI)
        // Unity UI Y grows upward while GUI Y grows downward, e.g. with a 1080 px screen a corner
        // at y 100 lands at GUI y 980.
        float x = c[0].x, y0 = Screen.height - c[1].y, y1 = Screen.height - c[0].y;
        r = new Rect(x, y0, c[2].x - c[0].x, y1 - y0);
        // A bar of 1 px height or less counts as not shown.
        return r.height > 1f;
    }

    private void OnGUI()
    {
        // The boon buttons + chooser are Unity UI Images (BoonHudUI/BoonChooserUI), so this draws nothing.
    }
}
