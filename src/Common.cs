namespace EnvReporter
{
    /// <summary>
    /// Named by the cart, ship and cache patches through <c>using static</c>. The helpers they call
    /// are in CartUpgrade, ItemUtil and InventorySavePatch, so it holds nothing.
    /// </summary>
    internal static class Common
    {
    }
}
