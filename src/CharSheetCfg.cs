using UnityEngine;
namespace EnvReporter;

/// <summary>Live accessors into the settings file for char-sheet (blessings/covenants/omens) panel.
/// Sprites + toggle key are configurable.
/// All have valid defaults so panel works with or without admin config.</summary>
internal static class CharSheetCfg
{
    /// <summary>
    /// Reads go to built-in defaults whenever the plugin config or its Boons section is null.
    /// </summary>
    private static BoonsConfig C => Plugin.Cfg?.Boons ?? _fb;
    internal static void EnsureBound() { } // values live-bound; nothing to do

    /// <summary>ToggleKey parsed from the config string on each read (Y if it doesn't parse).</summary>
    internal static KeyCode ToggleKey
    {
        get
        {
            // Parsing ignores case, so "f1" yields F1; anything unparsable falls back to Y.
            if (!System.Enum.TryParse(C.SheetToggleKey, true, out KeyCode kc)) kc = KeyCode.Y;
            return kc;
        }
    }

    /// <summary>Panel sprite name (PNG filename), configurable.</summary>
    internal static string PanelSprite => C.SheetPanelSprite;
    /// <summary>Sidecar sprite name (PNG filename), configurable; falls back to the panel sprite.</summary>
    internal static string SidecarSprite => string.IsNullOrEmpty(C.SheetSidecarSprite) ? C.SheetPanelSprite : C.SheetSidecarSprite;
    /// <summary>Panel zoom multiplier to fit the frame's border, configurable.</summary>
    internal static float PanelZoom => C.SheetPanelZoom;
    /// <summary>Overall sheet scale multiplier, configurable.</summary>
    internal static float Scale => C.SheetScale;

    /// <summary>Fallback BoonsConfig if Plugin.Cfg.Boons is unavailable (e.g. during early boot).</summary>
    private static readonly BoonsConfig _fb = new BoonsConfig();
}
