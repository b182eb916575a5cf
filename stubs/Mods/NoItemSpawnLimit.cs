// Stand-in for NoItemSpawnLimit: bought items that find no free truck spot of their type are not
// dropped but spawned at a spawn point.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace NoItemSpawnLimit
{
    [BepInPlugin("SampleModder.NoItemSpawnLimit", "NoItemSpawnLimit", "1.0.0")]
    public class NoItemSpawnLimitPlugin : BaseUnityPlugin
    {
        private void Awake() => new Harmony("SampleModder.NoItemSpawnLimit").PatchAll(typeof(Patches.PunManagerPatch));
    }
}

namespace NoItemSpawnLimit.Patches
{
    [HarmonyPatch(typeof(PunManager), nameof(PunManager.TruckPopulateItemVolumes))]
    public static class PunManagerPatch
    {
        // The items beyond the truck spots of their type are taken out of the game's list and
        // spawned here instead.
        private static void Prefix(List<PunManager.ItemSpawn> _itemSpawns)
        {
            var spots = ItemManager.instance.itemVolumes.GroupBy(v => v.itemVolume).ToDictionary(g => g.Key, g => g.Count());
            foreach (var spawn in _itemSpawns.ToList())
            {
                var type = spawn.item.itemVolume;
                if (spots.TryGetValue(type, out var left) && left > 0) { spots[type] = left - 1; continue; }
                _itemSpawns.Remove(spawn);
                var point = Object.FindObjectOfType<SpawnPoint>();
                var position = point != null ? point.transform.position : Vector3.zero;
                SpawnItemAtPosition(spawn.item, ref position, Quaternion.identity);
            }
        }

        public static void SpawnItemAtPosition(Item item, ref Vector3 position, Quaternion rotation)
        {
            var go = new GameObject(item.itemName, typeof(PhotonView), typeof(ItemAttributes));
            go.GetComponent<ItemAttributes>().item = item;
            go.transform.position = position;
            go.transform.rotation = rotation;
        }
    }
}
