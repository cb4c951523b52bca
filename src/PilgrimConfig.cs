namespace EnvReporter
{
    /// <summary>
    /// Root of the settings file, one section per feature; each section starts at its defaults,
    /// so a missing section or an empty file still yields a usable instance.
    /// </summary>
    public class PilgrimConfig
    {
        public BoonsConfig Boons { get; set; } = new();
        public CartsConfig Carts { get; set; } = new();
        public RitualsConfig Rituals { get; set; } = new();
        public TrophiesConfig Trophies { get; set; } = new();
        public ShipsConfig Ships { get; set; } = new();
        public BedsConfig Beds { get; set; } = new();
        public EquipmentConfig Equipment { get; set; } = new();
        public BuildConfig Build { get; set; } = new();
        public CacheConfig Cache { get; set; } = new();
    }
}
