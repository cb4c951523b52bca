/*
 * Holds cache settings: three switches that default to true and a WeightScale that defaults to
 * 0.5.
 */
using BepInEx.Configuration;
namespace EnvReporter
{
    public class CacheConfig
    {
        public bool Enabled { get; set; } = true;
        public bool WeightContents { get; set; } = true;
        public float WeightScale { get; set; } = 0.5f;
        public bool SurvivesDeath { get; set; } = true;
    }
}
