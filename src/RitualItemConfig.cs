namespace EnvReporter
{
    /// <summary>
    /// One ritual's settings, keyed by ritual name in RitualsConfig.Items. Message is shown when
    /// the ritual runs (a ritual left out of the file shows the code's own text); an empty Domain
    /// lists the ritual under "Blessings".
    /// </summary>
    public class RitualItemConfig
    {
        public bool Enabled { get; set; } = true;
        public string Message { get; set; }
        /// <summary>
        /// Seconds the ritual lasts, before the fire's multiplier; 0 gives the ritual's default.
        /// </summary>
        public float Duration { get; set; }
        public string Domain { get; set; } = "";
        public string HoverText { get; set; } = "";
    }
}
