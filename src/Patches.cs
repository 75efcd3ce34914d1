using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;

namespace ShotgunAmmoBox;

[HarmonyPatch]
internal static class Patches
{
    /// <summary>
    /// Reload slot codes at or above this mean "box in held slot i", encoded as BoxSlotBase + i;
    /// for example, slot 2 becomes 1000002. Real slot indexes are always far below this.
    /// </summary>
    private const int BoxSlotBase = 1000000; // the held box
    /// <summary>
    /// Kept just under BoxSlotBase so that one check (itemSlot &gt;= BeltMarker) catches both kinds
    /// of code.
    /// </summary>
    private const int BeltMarker = 999999;    // the box in the item-only slot

    [HarmonyPatch(typeof(GameNetworkManager), "Start")]
    [HarmonyPostfix]
    private static void AfterGameNetworkManagerStart(GameNetworkManager __instance)
    {
        // The main menu registers shop items from its spawnable prefab lists
        BoxRegistry.RegisterShellShop(BoxRegistry.MenuPrefabs(__instance.GetComponent<NetworkManager>()), "main menu");
    }

    [HarmonyPatch(typeof(StartOfRound), "Awake")]
    [HarmonyPostfix]
    private static void AfterStartOfRoundAwake(StartOfRound __instance)
    {
        BoxRegistry.FixupFromGame(__instance);
    }

    [HarmonyPatch(typeof(Terminal), "Awake")]
    [HarmonyPostfix]
    private static void AfterTerminalAwake(Terminal __instance)
    {
        BoxRegistry.AddShellAliases(__instance);
    }

    [HarmonyPatch(typeof(StartOfRound), "Start")]
    [HarmonyPrefix]
    private static void BeforeStartOfRoundStart(StartOfRound __instance)
    {
        BoxRegistry.KeepBoxLast(__instance);
    }

    // With no loose shell in the inventory, reloading draws from a box with
    // shells: a held slot first, then the item-only slot.
    [HarmonyPatch(typeof(ShotgunItem), "FindAmmoInInventory")]
    [HarmonyPostfix]
    private static void ReloadFromBox(ShotgunItem __instance, ref int __result)
    {
        // Only steps in when the game found no loose shell (-1). A found shell keeps priority over
        // any box.
        if (__result != -1 || __instance.playerHeldBy == null) return;
        var player = __instance.playerHeldBy;
        for (int i = 0; i < player.ItemSlots.Length; i++)
            if (player.ItemSlots[i] is AmmoBoxItem heldBox && heldBox.Shells > 0)
            {
                // The shotgun later passes this value to DestroyItemInSlotAndSync, where
                // DrawFromBox decodes it.
                __result = BoxSlotBase + i;
                return;
            }
        // Then the box in the item-only slot
        if (player.ItemOnlySlot is AmmoBoxItem carriedBox && carriedBox.Shells > 0)
            __result = BeltMarker;
    }

    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.DestroyItemInSlotAndSync))]
    [HarmonyPrefix]
    private static bool DrawFromBox(PlayerControllerB __instance, int itemSlot)
    {
        // Ordinary slot indexes run the game's own destroy.
        if (itemSlot < BeltMarker) return true;

        // For BeltMarker this index is negative, but the equality test below is checked first, so
        // it is never used then.
        int index = itemSlot - BoxSlotBase;
        if ((itemSlot == BeltMarker ? __instance.ItemOnlySlot : index < __instance.ItemSlots.Length
            ? __instance.ItemSlots[index] : null) is AmmoBoxItem box)
            box.ConsumeForReload();
        // Skipping the original is required, because it would try to destroy an item at a
        // nonexistent slot. A code whose slot no longer holds a box consumes nothing.
        return false;
    }
}
