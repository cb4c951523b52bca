/*
 * Gives a static, read-only view of the boon settings, read from Plugin.Cfg.Boons on every access.
 * It falls back to a default BoonsConfig when the config or its Boons section is null. Most
 * members pass values straight through. LegendaryEnabled maps each keystone to its own toggle.
 * NeedForNext derives the xp for one level as XpCurveBase times XpCurveGrowth to the power of the
 * level, rounded and at least 1; with base 100 and growth 1.2, level 2 needs 144.
 */
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace EnvReporter;

internal static class BoonCfg
{
    /// <summary>
    /// Resolved again on each read, so once Plugin.Cfg is set its values replace the fallback
    /// without any rebinding.
    /// </summary>
    static BoonsConfig C => Plugin.Cfg?.Boons ?? _fb;
    static readonly BoonsConfig _fb = new();

    internal static void EnsureBound() { }

    internal static bool Enabled => C.Enabled;
    internal static int XpPerKill => C.XpPerKill;
    internal static float XpHealthRef => C.XpHealthRef;
    internal static int DrawCount => C.DrawCount;
    internal static int Rerolls => C.Rerolls;
    internal static string LevelUpVfx => C.LevelUpVfx;
    internal static float LevelUpVfxDensity => C.LevelUpVfxDensity;
    internal static string PickSfx => C.PickSfx;
    internal static string ToggleSfx => C.ToggleSfx;
    internal static string ChooserCardSprite => C.ChooserCardSprite;
    internal static string ChooserPanelSprite => C.ChooserPanelSprite;
    internal static float ChooserPanelZoom => C.ChooserPanelZoom;
    internal static string BoonAlert => C.BoonAlert;
    internal static float XpBarWidth => C.XpBarWidth;
    internal static float XpBarNudgeX => C.XpBarNudgeX;
    internal static float XpBarNudgeY => C.XpBarNudgeY;

    internal static float LegendaryChance => C.LegendaryChance;
    internal static float AttrW1 => C.AttrW1;
    internal static float AttrW2 => C.AttrW2;
    internal static float AttrW3 => C.AttrW3;
    internal static float AttrW4 => C.AttrW4;
    /// <summary>
    /// Axes.Weight returns exactly one of these five for each axis, chosen from that axis's
    /// definition flags and group membership.
    /// </summary>
    internal static float WeightGeneral => C.WeightGeneral;
    internal static float WeightResist => C.WeightResist;
    internal static float WeightDmgType => C.WeightDmgType;
    internal static float WeightStamLeaf => C.WeightStamLeaf;
    internal static float WeightBase => C.WeightBase;
    internal static float PyrrhicBaseFactor => C.PyrrhicBaseFactor;

    /// <summary>
    /// Any keystone without a case here, including None, counts as enabled.
    /// </summary>
    internal static bool LegendaryEnabled(KeystoneId id) => id switch
    {
        KeystoneId.Grief => C.GriefEnabled,
        KeystoneId.Grace => C.GraceEnabled,
        KeystoneId.Conviction => C.ConvictionEnabled,
        KeystoneId.Sonder => C.SonderEnabled,
        KeystoneId.Dread => C.DreadEnabled,
        KeystoneId.Avarice => C.AvariceEnabled,
        KeystoneId.Regret => C.RegretEnabled,
        KeystoneId.Resent => C.ResentEnabled,
        KeystoneId.Wrath => C.WrathEnabled,
        KeystoneId.Betrayal => C.BetrayalEnabled,
        KeystoneId.Panic => C.PanicEnabled,
        KeystoneId.Nostalgia => C.NostalgiaEnabled,
        KeystoneId.Temerity => C.TemerityEnabled,
        KeystoneId.Contempt => C.ContemptEnabled,
        KeystoneId.Pyrrhic => C.PyrrhicEnabled,
        _ => true,
    };

    /// <summary>xp needed from level N to N+1</summary>
    internal static int NeedForNext(int level) =>
        Mathf.Max(1, Mathf.RoundToInt(C.XpCurveBase * Mathf.Pow(C.XpCurveGrowth, level)));
}
