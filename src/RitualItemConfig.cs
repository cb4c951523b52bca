namespace EnvReporter
{
    /// <summary>
    /// One ritual's settings, keyed by ritual name in RitualsConfig.Items. A null Message lets the
    /// caller's own fallback text stand; an empty Domain lists the ritual under "Blessings".
    /// </summary>
    public class RitualItemConfig
    {
        public bool Enabled { get; set; } = true;
        public string Message { get; set; }
        /// <summary>
        /// Seconds before the ritual's multiplier is applied; zero for rituals with no duration.
        /// </summary>
        public float Duration { get; set; }
        public string Domain { get; set; } = "";
        public string HoverText { get; set; } = "";
    }
}
