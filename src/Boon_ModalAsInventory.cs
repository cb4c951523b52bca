using HarmonyLib;

namespace EnvReporter;

// While the boon chooser is open, the game treats it like the open inventory.
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.IsVisible))]
internal static class Boon_ModalAsInventory
{
    private static void Postfix(ref bool __result)
    {
        // Forces the result to true while the chooser is open and never forces it to false.
        if (BoonHud.Modal) __result = true;
    }
}
