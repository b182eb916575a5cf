/*
 * Feeds the game's own calls into ExtraSlotsPersistence. Inventory updates are recorded, and a
 * name set on a spawned item triggers a re-equip attempt. The end of a scene clears the claimed
 * records, and a full stats reset forgets all records. The record and re-equip postfixes report
 * and swallow any exception.
 */
using System;
using HarmonyLib;

namespace REPOFixesPlus
{
    [HarmonyPatch(typeof(StatsManager), nameof(StatsManager.PlayerInventoryUpdate))]
    internal static class ExtraSlotsRecordPatch
    {
        /// <summary>
        /// Harmony matches these parameters to the original method by name, so the names must stay
        /// exactly as the original's.
        /// </summary>
        private static void Postfix(string _steamID, string itemName, int spot)
        {
            try
            {
                ExtraSlotsPersistence.Record(_steamID, itemName, spot);
            }
            catch (Exception e)
            {
                Suppressed.Report("Extra slots record", e);
            }
        }
    }

    [HarmonyPatch(typeof(PunManager), nameof(PunManager.SetItemNameLOGIC))]
    internal static class ExtraSlotsReequipPatch
    {
        /// <summary>
        /// Runs after the name is applied, so TryReequip can match the item by its name.
        /// </summary>
        private static void Postfix(string _name, int photonViewID, ItemAttributes _itemAttributes)
        {
            try
            {
                ExtraSlotsPersistence.TryReequip(_name, photonViewID, _itemAttributes);
            }
            catch (Exception e)
            {
                Suppressed.Report("Extra slots re-equip", e);
            }
        }
    }

    /// <summary>
    /// Per-scene reset: records stay, but each of them can be claimed again in the next scene.
    /// </summary>
    [HarmonyPatch(typeof(StatsManager), nameof(StatsManager.StuffNeedingResetAtTheEndOfAScene))]
    internal static class ExtraSlotsSceneResetPatch
    {
        private static void Postfix()
        {
            ExtraSlotsPersistence.ClearTaken();
        }
    }

    /// <summary>
    /// A full stats reset forgets every recorded slot as well as every claim.
    /// </summary>
    [HarmonyPatch(typeof(StatsManager), nameof(StatsManager.ResetAllStats))]
    internal static class ExtraSlotsRunResetPatch
    {
        private static void Postfix()
        {
            ExtraSlotsPersistence.ClearAll();
        }
    }
}
