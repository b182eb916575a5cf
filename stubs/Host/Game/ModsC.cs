// Stand-in for the game's truck set-up at level start (PunManager.TruckPopulateItemVolumes) and its
// spawn points, for the NoItemSpawnLimit fix.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public partial class SpawnPoint : MonoBehaviour { }

public partial class PunManager
{
    // Each bought item goes to a free truck spot of its volume type; one that finds none is not spawned.
    public void TruckPopulateItemVolumes(List<ItemSpawn> itemSpawns)
    {
        var free = new List<ItemVolume>(ItemManager.instance.itemVolumes);
        foreach (var spawn in itemSpawns)
        {
            var volume = free.Find(v => v.itemVolume == spawn.item.itemVolume);
            if (volume == null) continue;
            free.Remove(volume);
            var go = new GameObject(spawn.item.itemName, typeof(PhotonView), typeof(ItemAttributes));
            go.GetComponent<ItemAttributes>().item = spawn.item;
            go.transform.position = volume.transform.position;
        }
    }
}
