/*
 * Holds one bed setting, SleepWithoutSpawn, which defaults to enabled.
 */
namespace EnvReporter
{
    public class BedsConfig
    {
        public bool SleepWithoutSpawn { get; set; } = true;
    }
}
