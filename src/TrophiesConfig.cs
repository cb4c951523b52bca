namespace EnvReporter
{
    /// <summary>
    /// Single switch for claiming a power from a trophy on an item stand.
    /// </summary>
    public class TrophiesConfig
    {
        public bool Enabled { get; set; } = true;
    }
}
