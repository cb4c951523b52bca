using BepInEx.Bootstrap;
using System.Collections.Generic;
using UnityEngine;

namespace EnvReporter;

// Boon level tracking plus the choose-a-boon modal.
internal sealed class BoonHud : MonoBehaviour
{
    /// <summary>
    /// Null until assigned. Owns treats null as owning nothing, and ToggleDraw treats it as nothing
    /// pending.
    /// </summary>
    internal static BoonState State;
    internal static bool Modal; // other systems yield while open

    internal static bool Owns(KeystoneId id) => State != null && State.HasKeystone(id);

    private static BoonHud _inst;

    /// <summary>
    /// Repeat calls do nothing. The first call makes one host object that survives scene loads.
    /// </summary>
    internal static void Ensure()
    {
        if (_inst != null) return;
        var go = new GameObject("PilgrimBoonHud");
        UnityEngine.Object.DontDestroyOnLoad(go);
        _inst = go.AddComponent<BoonHud>();
        BoonHudUI.Ensure();
        BoonChooserUI.Ensure();
    }

    // ── UI facade (BoonHudUI) ──────────────────────────────────────────
    internal static bool Choosing => _inst != null && _inst._choosing;
    internal static List<Boon> Offer => _inst?._offer;
    internal static int RerollsLeft => _inst?._rerolls ?? 0;
    /// <summary>
    /// Calls with no offer or an index out of range are ignored.
    /// </summary>
    internal static void PickIndex(int i) { if (_inst?._offer != null && i >= 0 && i < _inst._offer.Count) _inst.Choose(_inst._offer[i]); }
    /// <summary>
    /// A reroll replaces the whole offer. The count refills whenever a fresh offer is drawn after a
    /// pick.
    /// </summary>
    internal static void DoReroll() { if (_inst != null && _inst._rerolls > 0) { _inst._rerolls--; _inst._offer = BoonRoller.Draw(); } }
    internal static void ToggleDraw()
    {
        if (_inst == null) return;
        if (_inst._choosing) _inst.CloseChooser();
        else if (State != null && State.Pending > 0) _inst.OpenDraw();
    }

    /// <summary>
    /// Keys are ignored while the console, menu, text input or chat has focus, so typing B doesn't
    /// toggle the chooser.
    /// </summary>
    private static bool Typing() =>
        Console.IsVisible() || global::Menu.IsVisible() || TextInput.IsVisible() ||
        (Chat.instance != null && Chat.instance.HasFocus());

    private static readonly Color PanelBg = new Color(0.11f, 0.09f, 0.06f, 0.96f);
    private static readonly Color PanelBgHover = new Color(0.17f, 0.14f, 0.09f, 0.98f);
    private static readonly Color PanelBorder = new Color(0.47f, 0.38f, 0.22f, 1f);
    private readonly Color[] _rarityCol = {
        new Color(0.72f, 0.68f, 0.58f), new Color(0.44f, 0.56f, 0.85f),
        new Color(0.85f, 0.70f, 0.35f), new Color(0.88f, 0.54f, 0.24f) };
    private static readonly string[] RarityName = { "Common", "Magic", "Rare", "Exceptional" };

    private Texture2D _black, _dim, _panel, _xpGrad, _white;
    private List<Boon> _offer;
    private int _rerolls;
    private bool _choosing;
    private float _applyTimer, _blink;
    private int _lastLevel = -1;
    private GUIStyle _small, _iconStyle;

    private Texture2D Tex(Color c) { var t = new Texture2D(1, 1); t.SetPixel(0, 0, c); t.Apply(); return t; }

    private Texture2D GradTex()
    {
        var t = new Texture2D(64, 1) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        Color dark = new Color(0.45f, 0.33f, 0.12f), light = new Color(0.95f, 0.82f, 0.42f);
        // The gradient runs from light on the left to dark on the right. x/63 reaches exactly 1 at
        // the last of the 64 pixels.
        for (int x = 0; x < 64; x++) t.SetPixel(x, 0, Color.Lerp(light, dark, x / 63f));
        t.Apply();
        return t;
    }

    private void Awake()
    {
        _black = Tex(new Color(0, 0, 0, 0.85f));
        _dim = Tex(new Color(0, 0, 0, 0.6f));
        _panel = Tex(new Color(0.10f, 0.09f, 0.06f, 0.97f));
        _white = Tex(Color.white);
        _xpGrad = GradTex();
    }

    private void EnsureStyles()
    {
        // GUI.skin can only be read inside OnGUI, so styles are built on first use.
        if (_small != null) return;
        _small = new GUIStyle(GUI.skin.label) { fontSize = 11, alignment = TextAnchor.MiddleCenter };
        _small.normal.textColor = new Color(0.88f, 0.82f, 0.70f);
        _iconStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
        _iconStyle.normal.textColor = new Color(0.92f, 0.80f, 0.44f);
    }

    private Rect Inset(Rect r, float n) => new Rect(r.x + n, r.y + n, r.width - 2f * n, r.height - 2f * n);

    private void DrawPanel(Rect r, bool hover = false)
    {
        var prev = GUI.color;
        GUI.color = PanelBorder; GUI.DrawTexture(r, _white);
        // The fill is inset 2 px, which leaves a 2 px border frame.
        GUI.color = hover ? PanelBgHover : PanelBg; GUI.DrawTexture(Inset(r, 2f), _white);
        GUI.color = prev;
    }

    private void Update()
    {
        if (!BoonCfg.Enabled) return;
        var p = Player.m_localPlayer;
        if (p == null || State == null) return;

        // The first frame with state only records the level, so loading a character doesn't
        // announce a level up.
        if (_lastLevel < 0) _lastLevel = State.Level;
        else if (State.Level > _lastLevel) { Plugin.Log?.LogInfo($"[Pilgrim] boon level up → {State.Level} (vfx: {BoonCfg.LevelUpVfx})"); BoonFx.PlayLevelUp(p); p.Message(MessageHud.MessageType.TopLeft, $"Boon level {State.Level}"); }
        _lastLevel = State.Level;

        _blink += Time.deltaTime;
        _applyTimer += Time.deltaTime;
        // Stats are reapplied at most every half second instead of every frame.
        if (_applyTimer > 0.5f) { _applyTimer = 0f; BoonStats.Apply(p, State); }

        if (!Typing())
        {
            if (Input.GetKeyDown(KeyCode.B))
            {
                if (_choosing) CloseChooser();
                else if (State.Pending > 0) OpenDraw();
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
        BoonFx.PlayUi(true);
    }

    private void CloseChooser()
    {
        _choosing = false; Modal = false;
        BoonFx.PlayUi(false);
    }

    internal static void RequestClose()
    {
        if (_inst != null && _inst._choosing) _inst.CloseChooser();
    }

    internal static void ForceClose()
    {
        // Unlike CloseChooser, this drops the offer and plays no UI effect. The next open draws a
        // fresh offer with full rerolls.
        if (_inst != null) { _inst._choosing = false; _inst._offer = null; }
        Modal = false;
    }

    private void Choose(Boon b)
    {
        // Saved right after the pick so the new boon and the lower pending count persist together.
        State.Boons.Add(b); State.Pending--; State.Save(Player.m_localPlayer);
        BoonStats.Apply(Player.m_localPlayer, State);
        BoonFx.PlaySound(BoonCfg.PickSfx);
        // While picks remain, a new offer is drawn and rerolls refill. The last pick closes the
        // chooser.
        if (State.Pending > 0) { _offer = BoonRoller.Draw(); _rerolls = BoonCfg.Rerolls; }
        else { _offer = null; CloseChooser(); }
    }

    private bool FoodRect(out Rect r)
    {
        r = default;
        var root = Hud.instance?.m_foodBarRoot;
        if (root == null) return false;
        var c = new Vector3[4]; root.GetWorldCorners(c);
        // World corners come as bottom-left, top-left, top-right, bottom-right. Y is flipped
        // because GUI coordinates start at the top of the screen.
        float x = c[0].x, y = Screen.height - c[1].y, w = c[2].x - c[0].x, h = Screen.height - c[0].y - y;
        r = new Rect(x, y, w, h);
        return r.height > 1f; // hidden HUD root has zero size
    }

    private void OnGUI() { }
}
