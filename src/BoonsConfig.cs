/*
 * Groups the boon settings as plain auto-properties with defaults, so a new instance is usable
 * before any value is assigned. The entries cover experience gain, how many choices are drawn and
 * rerolled, level-up and pick effects, chooser and sheet sprites with their zooms, legendary and
 * attribute weighting, and one on-off switch per named boon.
 */
using BepInEx.Configuration;
using UnityEngine;
namespace EnvReporter
{
    public class BoonsConfig
    {
        // Master toggle.
        public bool Enabled { get; set; } = true;
        /// <summary>
        /// The experience settings default to 10 per kill, a health reference of 40, a curve base
        /// of 20 and a growth factor of 1.05.
        /// </summary>
        public int XpPerKill { get; set; } = 10;
        public float XpHealthRef { get; set; } = 40f;
        public float XpCurveBase { get; set; } = 20f;
        public float XpCurveGrowth { get; set; } = 1.05f;
        public int DrawCount { get; set; } = 3;
        public int Rerolls { get; set; } = 1;
        /// <summary>
        /// The default holds three semicolon-separated entries, each a name followed by optional
        /// key=value settings such as density, scale, lifetime or delay.
        /// </summary>
        public string LevelUpVfx { get; set; } = "fx_frozenking_aspectspawn density=6 scale=0.55 lifetime=0.7; sfx_dverger_heal_start delay=0.5; sfx_dverger_heal_finish delay=1.9";
        public float LevelUpVfxDensity { get; set; } = 1.5f;
        public string PickSfx { get; set; } = "sfx_frozenking_charge_whoosh";
        public string ToggleSfx { get; set; } = "";
        // Sprite name for chooser cards.
        public string ChooserCardSprite { get; set; } = "crafting_panel_bkg";
        // Sprite name for the chooser panel.
        public string ChooserPanelSprite { get; set; } = "woodpanel_settings";
        public float SheetScale { get; set; } = 1f;
        public float ChooserPanelZoom { get; set; } = 1f;
        public string BoonAlert { get; set; } = "ping";
        public float XpBarWidth { get; set; } = 10f;
        /// <summary>
        /// Key names are stored as plain strings, and the setter does no checking, so a mistyped
        /// name is accepted when the value is assigned.
        /// </summary>
        public string SheetToggleKey { get; set; } = "Y";
        public string SheetPanelSprite { get; set; } = "woodpanel_highres";
        public string SheetSidecarSprite { get; set; } = "woodpanel_password";
        public float SheetPanelZoom { get; set; } = 1f;
        // Legendary roll chance.
        public float LegendaryChance { get; set; } = 0.2f;
        /// <summary>
        /// The four attribute weights default to 40, 30, 20 and 10, which sum to 100.
        /// </summary>
        public float AttrW1 { get; set; } = 40f;
        public float AttrW2 { get; set; } = 30f;
        public float AttrW3 { get; set; } = 20f;
        public float AttrW4 { get; set; } = 10f;
        public float WeightGeneral { get; set; } = 0.3f;
        public float WeightResist { get; set; } = 0.5f;
        public float WeightDmgType { get; set; } = 0.7f;
        public float WeightStamLeaf { get; set; } = 0.7f;
        public float WeightBase { get; set; } = 1f;
        /// <summary>
        /// Every per-boon switch defaults to true, so all fifteen boons start enabled.
        /// </summary>
        public bool GriefEnabled { get; set; } = true;
        public bool GraceEnabled { get; set; } = true;
        public bool ConvictionEnabled { get; set; } = true;
        public bool SonderEnabled { get; set; } = true;
        public bool DreadEnabled { get; set; } = true;
        public bool AvariceEnabled { get; set; } = true;
        public bool RegretEnabled { get; set; } = true;
        public bool ResentEnabled { get; set; } = true;
        public bool WrathEnabled { get; set; } = true;
        public bool BetrayalEnabled { get; set; } = true;
        public bool PanicEnabled { get; set; } = true;
        public bool NostalgiaEnabled { get; set; } = true;
        public bool TemerityEnabled { get; set; } = true;
        public bool ContemptEnabled { get; set; } = true;
        public bool PyrrhicEnabled { get; set; } = true;
        public float PyrrhicBaseFactor { get; set; } = 0.3f;
        /// <summary>
        /// With no initializer, both nudges default to 0.
        /// </summary>
        public float XpBarNudgeX { get; set; }
        public float XpBarNudgeY { get; set; }
    }
}
