/*
 * Makes items that another add-on spawns while this client is host count as bought items. A
 * postfix on that add-on's spawn method, found by type name, records the new item's photon view ID
 * in Pending. Later, the game registers a name for that view ID. The prefix then removes the ID,
 * increments both purchase counters, adds the item through the stats manager and skips the game's
 * method. Shop and arena runs are left alone at both steps.
 */
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace REPOFixesPlus;

internal static class SpawnedItemsKeep
{
    private static readonly HashSet<int> Pending = new();

    internal static bool TryApply(Harmony harmony)
    {
        var items = AccessTools.TypeByName("REPOLib.Modules.Items");
        var spawn = items != null
            ? AccessTools.Method(items, "SpawnItem", new[] { typeof(Item), typeof(Vector3), typeof(Quaternion) })
            : null;
        var register = AccessTools.Method(typeof(StatsManager), "ItemFetchName",
            new[] { typeof(string), typeof(ItemAttributes), typeof(int) });
        // If either target method cannot be found, nothing is patched and false reports that the
        // fix is inactive.
        if (spawn == null || register == null) return false;

        harmony.Patch(spawn, postfix: new HarmonyMethod(typeof(SpawnedItemsKeep), nameof(SpawnPostfix)));
        harmony.Patch(register, prefix: new HarmonyMethod(typeof(SpawnedItemsKeep), nameof(FetchNamePrefix)));
        return true;
    }

    private static void SpawnPostfix(GameObject __result)
    {
        try
        {
            if (__result == null || !SemiFunc.IsMasterClient() || SemiFunc.RunIsShop() || SemiFunc.RunIsArena())
                return;
            var view = __result.GetComponent<PhotonView>();
            // The noted ID is matched later by FetchNamePrefix through the photonViewID it
            // receives.
            if (view != null && view.ViewID != 0 && __result.GetComponent<ItemAttributes>() != null)
                Pending.Add(view.ViewID);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogDebug("[Spawned items] could not note a spawned item: " + e.Message);
        }
    }

    private static int Count(Dictionary<string, int> d, string key) =>
        d.TryGetValue(key, out var n) ? n : 0;

    private static bool FetchNamePrefix(string itemName, ItemAttributes itemAttributes, int photonViewID)
    {
        try
        {
            // Remove both tests for the ID and consumes it, so each spawned item is handled at
            // most once. IDs that were never noted fall through to the game's method.
            if (!Pending.Remove(photonViewID) || SemiFunc.RunIsShop() || SemiFunc.RunIsArena() || !SemiFunc.IsMasterClient())
                return true;
            var manager = StatsManager.instance;
            if (manager == null || !manager.itemDictionary.ContainsKey(itemName)) return true;
            // A missing key counts as zero, so the first copy of an item sets both counters to 1.
            manager.itemsPurchased[itemName] = Count(manager.itemsPurchased, itemName) + 1;
            manager.itemsPurchasedTotal[itemName] = Count(manager.itemsPurchasedTotal, itemName) + 1;
            manager.ItemAdd(itemName, itemAttributes, photonViewID);
            Plugin.Log.LogInfo($"[Spawned items] {itemName} spawned by a mod now counts as owned: it keeps its own saved name and comes back in the truck next level.");

            return false;
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("[Spawned items] could not register a spawned item, leaving it to the game: " + e.Message);
            return true;
        }
    }
}
