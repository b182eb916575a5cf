using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace REPOFixesPlus
{
    /// <summary>
    /// With No Item Limit installed, bought items that get no truck volume are spawned through its
    /// SpawnItemAtPosition. This moves such items onto the truck's item volumes instead: volumes
    /// of the item's own type first, round-robin, otherwise any volume, stacked 0.6 m per round.
    /// The volumes are read at the start of PunManager.TruckPopulateItemVolumes.
    /// </summary>
    internal static class TruckItemsKeep
    {
        private static readonly AccessTools.FieldRef<ItemVolume, SemiFunc.itemVolume> VolumeTypeRef =
            AccessTools.FieldRefAccess<ItemVolume, SemiFunc.itemVolume>("itemVolume");

        private static readonly AccessTools.FieldRef<Item, SemiFunc.itemVolume> ItemVolumeRef =
            AccessTools.FieldRefAccess<Item, SemiFunc.itemVolume>("itemVolume");

        // Truck spots for this level: the truck's item volumes (their type and position). Rebuilt
        // from TruckPopulateItemVolumes below; order kept so spawn seats stay stable.
        private static readonly List<KeyValuePair<SemiFunc.itemVolume, Vector3>> Spots =
            new List<KeyValuePair<SemiFunc.itemVolume, Vector3>>();
        private static readonly Dictionary<SemiFunc.itemVolume, int> Used =
            new Dictionary<SemiFunc.itemVolume, int>();
        // Bought items that got no free spot and were put onto a truck spot (names, for the log).
        private static int _anyUsed;
        private static readonly List<string> Placed = new List<string>();

        [HarmonyPatch(typeof(PunManager), nameof(PunManager.TruckPopulateItemVolumes))]
        internal static class PopulatePatch
        {
            [HarmonyPriority(Priority.First)]
            private static void Prefix()
            {
                try
                {
                    Spots.Clear();
                    Used.Clear();
                    Placed.Clear();
                    _anyUsed = 0;
                    if (!SemiFunc.IsMasterClient() || ItemManager.instance == null)
                    {
                        return;
                    }
                    foreach (ItemVolume v in ItemManager.instance.itemVolumes)
                    {
                        if (v != null)
                        {
                            Spots.Add(new KeyValuePair<SemiFunc.itemVolume, Vector3>(
                                VolumeTypeRef(v), v.transform.position));
                        }
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogDebug("[Truck items] could not read the truck spots: " + ex.Message);
                }
            }

            private static void Postfix()
            {
                if (Placed.Count > 0)
                {
                    Plugin.Log.LogInfo(string.Format(
                        "[Truck items] {0} bought item(s) didn't fit the truck's spots; put them on top of"
                        + " spots in the truck instead of outside it: {1}.",
                        Placed.Count, string.Join(", ", Placed)));
                }
            }
        }

        internal static bool TryApply(Harmony harmony)
        {
            harmony.PatchAll(typeof(PopulatePatch));
            MethodInfo spawn = Plugin.ModLoaded("HeroHanex.NoItemSpawnLimit")
                ? AccessTools.Method(AccessTools.TypeByName("NoItemSpawnLimit.Patches.PunManagerPatch"),
                    "SpawnItemAtPosition")
                : null;
            if (spawn == null)
            {
                return false;
            }
            harmony.Patch(spawn, prefix: new HarmonyMethod(typeof(TruckItemsKeep), nameof(OverflowPrefix)));
            return true;
        }

        // Prefix for No Item Limit's SpawnItemAtPosition: moves the item onto a matching volume
        // inside the truck.
        private static void OverflowPrefix(Item item, ref Vector3 position)
        {
            try
            {
                if (Spots.Count == 0 || item == null)
                {
                    return;
                }
                SemiFunc.itemVolume type = ItemVolumeRef(item);
                List<KeyValuePair<SemiFunc.itemVolume, Vector3>> same = Spots.Where(s => s.Key == type).ToList();
                Vector3 spot;
                int rows;
                if (same.Count > 0)
                {
                    int used = Used.TryGetValue(type, out int u) ? u : 0;
                    Used[type] = used + 1;
                    spot = same[used % same.Count].Value;
                    rows = used / same.Count;
                }
                else
                {
                    spot = Spots[_anyUsed % Spots.Count].Value;
                    rows = _anyUsed / Spots.Count;
                    _anyUsed++;
                }
                // On top of the spot, one 0.6 m row higher for each round through the spots.
                position = spot + Vector3.up * (0.6f + 0.6f * rows);
                Placed.Add(item.itemName);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("[Truck items] could not place an extra item: " + ex.Message);
            }
        }
    }
}
