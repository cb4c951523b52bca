namespace EnvReporter
{
    /// <summary>
    /// Shared by the cart, ship and cache patches through <c>using static</c>. Every helper those
    /// files call now lives in its own class (CartUpgrade, ItemUtil, InventorySavePatch), so
    /// nothing is left here.
    /// </summary>
    internal static class Common
    {
    }
}
