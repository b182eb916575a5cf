using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace REPOFixesPlus
{
    /// <summary>
    /// Items spawned through REPOLib's Items.SpawnItem are noted by their view id. When the game
    /// later fetches a save name for such an item through StatsManager.ItemFetchName, the item is
    /// registered like an item bought in the truck: counted as purchased and added to the save
    /// under its own name, so it comes back in the truck next level.
    /// </summary>
    internal static class SpawnedItemsKeep
    {
        // View ids of items spawned through REPOLib that still wait for their name fetch.
        private static readonly HashSet<int> Pending = new HashSet<int>();

        internal static bool TryApply(Harmony harmony)
        {
            Type itemsType = AccessTools.TypeByName("REPOLib.Modules.Items");
            MethodInfo spawnItem = itemsType != null
                ? AccessTools.Method(itemsType, "SpawnItem", new Type[] { typeof(Item), typeof(Vector3), typeof(Quaternion) })
                : null;
            MethodInfo fetchName = AccessTools.Method(
                typeof(StatsManager), "ItemFetchName",
                new Type[] { typeof(string), typeof(ItemAttributes), typeof(int) });
            if (spawnItem == null || fetchName == null)
            {
                return false;
            }
            harmony.Patch(spawnItem, postfix: new HarmonyMethod(typeof(SpawnedItemsKeep), nameof(SpawnPostfix)));
            harmony.Patch(fetchName, prefix: new HarmonyMethod(typeof(SpawnedItemsKeep), nameof(FetchNamePrefix)));
            return true;
        }

        private static void SpawnPostfix(GameObject __result)
        {
            try
            {
                if (__result == null || !SemiFunc.IsMasterClient() || SemiFunc.RunIsShop() || SemiFunc.RunIsArena())
                {
                    return;
                }
                PhotonView view = __result.GetComponent<PhotonView>();
                if (view != null && view.ViewID != 0 && __result.GetComponent<ItemAttributes>() != null)
                {
                    Pending.Add(view.ViewID);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("[Spawned items] could not note a spawned item: " + ex.Message);
            }
        }

        private static int Count(Dictionary<string, int> d, string key)
        {
            return d.TryGetValue(key, out int n) ? n : 0;
        }

        // Replaces ItemFetchName's body (the call is skipped) for items noted above, as for an item
        // bought in the truck: purchase counts go up and the save registers the item under its own
        // name (ItemAdd). Everything else falls through to the game's own fetch.
        private static bool FetchNamePrefix(string itemName, ItemAttributes itemAttributes, int photonViewID)
        {
            try
            {
                if (!Pending.Remove(photonViewID))
                {
                    return true;
                }
                if (SemiFunc.RunIsShop() || SemiFunc.RunIsArena() || !SemiFunc.IsMasterClient())
                {
                    return true;
                }
                StatsManager sm = StatsManager.instance;
                if (sm == null || !sm.itemDictionary.ContainsKey(itemName))
                {
                    return true;
                }
                sm.itemsPurchased[itemName] = Count(sm.itemsPurchased, itemName) + 1;
                sm.itemsPurchasedTotal[itemName] = Count(sm.itemsPurchasedTotal, itemName) + 1;
                sm.ItemAdd(itemName, itemAttributes, photonViewID);
                Plugin.Log.LogInfo("[Spawned items] " + itemName + " spawned by a mod now counts as owned: it keeps"
                    + " its own saved name and comes back in the truck next level.");
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[Spawned items] could not register a spawned item, leaving it to the game: " + ex.Message);
                return true;
            }
        }
    }
}
