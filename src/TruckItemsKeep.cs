/*
 * Moves extra bought items that don't fit the truck's item spots onto the truck instead of outside
 * it. Before the game populates the truck's item volumes, PopulatePatch resets the shared state
 * and, on the host, records each volume's type and position in Spots. Another add-on's overflow
 * spawn method is prefixed so that its position argument is rewritten to a spot of the item's
 * volume type. The postfix then logs the names collected in Placed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace REPOFixesPlus;

internal static class TruckItemsKeep
{
    private static readonly AccessTools.FieldRef<ItemVolume, SemiFunc.itemVolume> VolumeTypeRef =
        AccessTools.FieldRefAccess<ItemVolume, SemiFunc.itemVolume>("itemVolume");
    private static readonly AccessTools.FieldRef<Item, SemiFunc.itemVolume> ItemVolumeRef =
        AccessTools.FieldRefAccess<Item, SemiFunc.itemVolume>("itemVolume");

    private static readonly List<KeyValuePair<SemiFunc.itemVolume, Vector3>> Spots = new();
    private static readonly Dictionary<SemiFunc.itemVolume, int> Used = new();
    private static readonly List<string> Placed = new();
    private static int _anyUsed;

    internal static bool TryApply(Harmony harmony)
    {
        harmony.PatchAll(typeof(PopulatePatch));
        // PopulatePatch is applied even when the overflow method is missing. In that case only the
        // spot bookkeeping runs, and false is returned.
        var overflow = Plugin.ModLoaded("SampleModder.NoItemSpawnLimit")
            ? AccessTools.Method(AccessTools.TypeByName("NoItemSpawnLimit.Patches.PunManagerPatch"), "SpawnItemAtPosition")
            : null;
        if (overflow == null) return false;

        harmony.Patch(overflow, prefix: new HarmonyMethod(typeof(TruckItemsKeep), nameof(OverflowPrefix)));
        return true;
    }

    [HarmonyPatch]
    internal static class PopulatePatch
    {
        [HarmonyTargetMethod]
        private static MethodBase FindPopulate()
        {
            var itemSpawn = AccessTools.Inner(typeof(PunManager), "ItemSpawn");
            return itemSpawn == null ? null
                : AccessTools.Method(typeof(PunManager), "TruckPopulateItemVolumes",
                    new[] { typeof(List<>).MakeGenericType(itemSpawn) });
        }

        [HarmonyPriority(Priority.First)]
        private static void Prefix()
        {
            try
            {
                // Clearing happens before the host check, so on a non-host Spots stays empty and
                // OverflowPrefix leaves every position untouched.
                Spots.Clear();
                Used.Clear();
                Placed.Clear();
                _anyUsed = 0;
                if (!SemiFunc.IsMasterClient() || ItemManager.instance == null) return;
                foreach (var volume in ItemManager.instance.itemVolumes)
                    if (volume != null)
                        Spots.Add(new KeyValuePair<SemiFunc.itemVolume, Vector3>(
                            VolumeTypeRef(volume), volume.transform.position));
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogDebug("[Truck items] could not read the truck spots: " + e.Message);
            }
        }

        private static void Postfix()
        {
            if (Placed.Count > 0)
                Plugin.Log.LogInfo($"[Truck items] {Placed.Count} bought item(s) didn't fit the truck's spots; put them on top of spots in the truck instead of outside it: {string.Join(", ", Placed)}.");
        }
    }

    private static void OverflowPrefix(Item item, ref Vector3 position)
    {
        try
        {
            if (Spots.Count == 0 || item == null) return;
            var type = ItemVolumeRef(item);
            var matching = Spots.Where(s => s.Key == type).ToList();
            Vector3 spot;
            int stack;
            if (matching.Count > 0)
            {
                // Used counts items per volume type and cycles through that type's spots, starting
                // a new layer once all of them are taken. For example, with 3 matching spots the
                // 5th item has taken 4, so it goes to index 1 (4 % 3) at stack 1 (4 / 3).
                var taken = Used.TryGetValue(type, out var used) ? used : 0;
                Used[type] = taken + 1;
                spot = matching[taken % matching.Count].Value;
                stack = taken / matching.Count;
            }
            else
            {
                // Items whose type has no matching spot share one counter over all spots, using
                // the same cycle and stacking rule.
                spot = Spots[_anyUsed % Spots.Count].Value;
                stack = _anyUsed / Spots.Count;
                _anyUsed++;
            }
            // Each layer sits 0.6 higher, so stack 0 is placed 0.6 above the spot and stack 1 is
            // placed 1.2 above it.
            position = spot + Vector3.up * (0.6f + 0.6f * stack);
            Placed.Add(item.itemName);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogDebug("[Truck items] could not place an extra item: " + e.Message);
        }
    }
}
