/*
 * Holds ritual settings: a cooldown, hint display with its keys, a comfort multiplier, per-piece
 * fire multipliers and a keyed table of ritual item settings. Each object starts with its own
 * dictionaries.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
namespace EnvReporter
{
    public class RitualsConfig
    {
        public bool Enabled { get; set; } = true;
        public float Cooldown { get; set; } = 60f;

        public bool ShowHints { get; set; } = true;
        public float ComfortPeakMultiplier { get; set; } = 4f;

        public string RelinquishKey { get; set; } = "Z";

        public string HintToggleKey { get; set; } = "H";
        public string HintPageKey { get; set; } = "R";

        // Per-piece fire multiplier.
        public Dictionary<string, float> FireMultipliers { get; set; } = new Dictionary<string, float>
        {
            ["fire_pit"]      = 1f,
            ["fire_pit_iron"] = 1.5f,
            ["piece_brazier"] = 1.5f,
            ["hearth"]        = 2f,
            ["bonfire"]       = 2.5f,
        };

        /// <summary>
        /// Items starts empty. Its keys, like the FireMultipliers keys, use the default
        /// case-sensitive string comparer.
        /// </summary>
        public Dictionary<string, RitualItemConfig> Items { get; set; }
            = new Dictionary<string, RitualItemConfig>();
    }
}
