/*
 * After each PlayerAvatar.Awake, registers the player's view ID with every enemy tracker already
 * in the scene. This is skipped for avatars without a photonView or not in GameDirector's player
 * list, and when the Late Join+ check in RegistrationHelper says that mod will do it instead. The
 * number of trackers registered is logged only when it is above zero.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace REPOFixesPlus
{
    // Players that are not registered with an enemy's trackers are treated as though nobody can see
    // them: the enemy does not react to them.

    /// <summary>
    /// Registers a new player with every enemy tracker already in the scene. Registrations are keyed
    /// by view ID, so repeating one is harmless.
    /// </summary>
    [HarmonyPatch(typeof(PlayerAvatar), "Awake")]
    internal static class PlayerAvatarAwakePatch
    {
        private static void Postfix(PlayerAvatar __instance)
        {
            try
            {
                // Without a photonView there is no view ID to register.
                if (__instance == null || __instance.photonView == null)
                {
                    return;
                }

                // Only avatars in the player list are registered; others would add short-lived keys.
                if (GameDirector.instance == null || !GameDirector.instance.PlayerList.Contains(__instance))
                {
                    return;
                }

                // This check is cached after its first call, so calling it on every Awake costs
                // little.
                if (RegistrationHelper.LateJoinPlusCovers())
                {
                    return; // Late Join+ registers the player itself.
                }

                int viewId = __instance.photonView.ViewID;
                // The count is per tracker component, not per enemy.
                int registered = RegistrationHelper.RegisterPlayerWithAllTrackers(viewId);
                if (registered > 0)
                {
                    Plugin.Log.LogInfo($"Registered player (viewID={viewId}) with {registered} enemy trackers currently in the scene.");
                }
            }
            catch (Exception e)
            {
                // Reported and swallowed, so a failed registration never interrupts Awake.
                Suppressed.Report("PlayerAvatar.Awake postfix", e);
            }
        }
    }
}
