// Stand-in for REPOLib: its item spawn call that other mods use (the host spawns the item's object).
using BepInEx;
using Photon.Pun;
using UnityEngine;

namespace REPOLib
{
    [BepInPlugin("REPOLib", "REPOLib", "1.0.0")]
    public class REPOLibPlugin : BaseUnityPlugin { }
}

namespace REPOLib.Modules
{
    public static class Items
    {
        public static GameObject SpawnItem(Item item, Vector3 position, Quaternion rotation)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return null;
            var go = new GameObject(item.itemName, typeof(PhotonView), typeof(ItemAttributes));
            go.GetComponent<ItemAttributes>().item = item;
            go.transform.position = position;
            go.transform.rotation = rotation;
            return go;
        }
    }
}
