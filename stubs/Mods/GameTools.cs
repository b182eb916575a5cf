// Stand-in for the GameTools mod (zichen.gametools): its Prohibit Others room setting, the
// kill/revive/heal requests players post for each other in their Photon properties, and its
// auto revive of dead players' heads (a postfix of the game's PlayerDeathHead.Update).
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Zichen_GameTools
{
    [BepInPlugin("zichen.gametools", "GameTools", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static ConfigEntry<bool> ProhibitOthers;
        private static readonly string[] Kinds = { "Kill", "Revive", "Heal" };

        private void Awake() => ProhibitOthers = Config.Bind("General", "ProhibitOthers", false, "Only the host may use the tools.");

        public static bool IsProhibitOthersEnabled() => ProhibitOthers.Value;

        // Run every 3 seconds: the setting goes to the room.
        public static void SyncProhibitOthersToRoom() =>
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { ["GT_ProhibitOthers"] = IsProhibitOthersEnabled() });

        // Asks the target's machine to "Kill", "Revive" or "Heal" its player.
        public static bool Request(string kind, Player target) =>
            PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { ["GT_Req" + kind + "_" + target.ActorNumber] = true });

        // Every frame: a request aimed at this player in anyone's properties is carried out.
        private void Update()
        {
            var avatar = SemiFunc.PlayerAvatarLocal();
            if (PhotonNetwork.LocalPlayer == null || !avatar) return;
            foreach (var kind in Kinds.Where(k => PhotonNetwork.PlayerListOthers.Any(p =>
                         p.CustomProperties.ContainsKey("GT_Req" + k + "_" + PhotonNetwork.LocalPlayer.ActorNumber))))
                if (kind == "Kill") avatar.PlayerDeath(-1);
                else if (kind == "Revive") avatar.Revive(false);
                else avatar.GetComponent<PlayerHealth>().Heal(100);
        }

        // Revives the player and puts them where their head is.
        public static void HandleReviveAndTeleport(PlayerAvatar avatar)
        {
            avatar.Revive(false);
            avatar.transform.position = avatar.playerDeathHead.physGrabObject.centerPoint;
        }

        public static class PlayerDeathHead_Update_Patch
        {
            // A dead player's head lying in the truck, an extraction point or a cart is revived.
            public static void Postfix(PlayerDeathHead __instance)
            {
                var avatar = __instance.playerAvatar;
                if (!avatar || !avatar.deadSet) return;
                var room = __instance.roomVolumeCheck;
                var at = __instance.physGrabObject.centerPoint;
                if (room && (room.inTruck || room.inExtractionPoint)
                    || FindObjectsOfType<PhysGrabCart>().Any(c => Vector3.Distance(c.transform.position, at) < 1f))
                    HandleReviveAndTeleport(avatar);
            }
        }
    }
}
