/*
 * Holds cart settings: an on switch plus release and brake keys stored as key-name strings.
 */
using BepInEx.Configuration;
namespace EnvReporter
{
    public class CartsConfig
    {
        public bool Enabled { get; set; } = true;
        // Release key.
        public string ReleaseKey { get; set; } = "Q";
        // Brake key.
        public string BrakeKey { get; set; } = "B";
    }
}
