// Stand-in for the BetterMap Fixer mod (BetterMap.Fixer): puts a map icon (MapCustom) on a player
// each time it hears of them, and takes it off again.
using BepInEx;
using UnityEngine;

namespace BetterMapPatch
{
    [BepInPlugin("BetterMap.Fixer", "BetterMap Fixer", "1.0.0")]
    public class FixerPlugin : BaseUnityPlugin { }

    public static class Manager
    {
        public static void AddPlayerToMapFix(PlayerAvatar player) => player.gameObject.AddComponent<MapCustom>();

        public static void RemovePlayerFromMapFix(PlayerAvatar player)
        {
            foreach (var marker in player.GetComponents<MapCustom>()) Object.Destroy(marker);
        }
    }
}
