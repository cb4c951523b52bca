using System;
using UnityEngine;

namespace EnvReporter;

internal static class CharSheetCfg
{
    private static readonly BoonsConfig _fb = new BoonsConfig();
    /// <summary>
    /// Uses a default config while the plugin config isn't available.
    /// </summary>
    private static BoonsConfig C => Plugin.Cfg?.Boons ?? _fb;

    internal static void EnsureBound() { }

    /// <summary>
    /// Parsing ignores case, and a name that doesn't parse falls back to Y.
    /// </summary>
    internal static KeyCode ToggleKey => Enum.TryParse(C.SheetToggleKey, true, out KeyCode k) ? k : KeyCode.Y;
    internal static string PanelSprite => C.SheetPanelSprite;
    /// <summary>
    /// An empty sidecar sprite reuses the panel sprite.
    /// </summary>
    internal static string SidecarSprite =>
        string.IsNullOrEmpty(C.SheetSidecarSprite) ? C.SheetPanelSprite : C.SheetSidecarSprite;
    internal static float PanelZoom => C.SheetPanelZoom;
    internal static float Scale => C.SheetScale;
}
