// Declarations only, replaced by the real files.
namespace EnvReporter
{
    public static partial class Common { }
}
