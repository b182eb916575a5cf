/*
 * Postfixes InventoryUI's key-label refresh. The game labels each slot with the key bound to it
 * and, past its own three, with the third one's key; every slot from the fourth on is given its
 * own number (4, 5, ...) after the game's refresh has run.
 */
using System;
using HarmonyLib;
using TMPro;

namespace REPOFixesPlus
{
    /// <summary>
    /// Slots added by a mod all showed the third slot's 3.
    /// </summary>
    internal static class ExtraSlotLabelFix
    {
        private static readonly AccessTools.FieldRef<InventoryUI, TextMeshProUGUI[]> LabelsOf =
            AccessTools.FieldRefAccess<InventoryUI, TextMeshProUGUI[]>("bindingLabels");

        // Index of the first slot past the game's three.
        private const int FirstAddedSlotIndex = 3;

        [HarmonyPatch(typeof(InventoryUI), "RefreshBindingLabels")]
        internal static class RefreshPatch
        {
            private static void Postfix(InventoryUI __instance)
            {
                try
                {
                    TextMeshProUGUI[] labels = LabelsOf(__instance);
                    if (labels == null) return;
                    // The label at index 3 belongs to slot 4.
                    for (int i = FirstAddedSlotIndex; i < labels.Length; i++)
                    {
                        if (labels[i] != null) labels[i].text = (i + 1).ToString();
                    }
                }
                catch (Exception e) { Suppressed.Report("Extra slot label fix", e); }
            }
        }
    }
}
