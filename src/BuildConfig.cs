/*
 * Holds build settings: an on switch and a reach multiplier that defaults to 4.
 */
namespace EnvReporter
{
    public class BuildConfig
    {
        public bool Enabled { get; set; } = true;
        public float ReachMultiplier { get; set; } = 4f;
    }
}
