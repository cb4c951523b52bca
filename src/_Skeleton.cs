// Declarations only, replaced by the real files.
namespace EnvReporter
{
    public enum KeystoneId { None = 0 }
    public enum BoonAxis { }
    public partial struct AxisRoll { }
    public static partial class Common { }
    public partial class RitualItemConfig { }
}
