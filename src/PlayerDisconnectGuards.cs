using System.Collections;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace REPOFixesPlus
{
    /// <summary>
    /// Guards against NullReferenceExceptions when another player leaves or is not set up yet,
    /// each of which would otherwise end an RPC or a coroutine early:
    ///  - PlayerDeathEffects.GetColors failing while the colours are not there yet;
    ///  - StaticGrabObject.Update still listing a grabber whose object was destroyed;
    ///  - PhysGrabber.LateStart reading the player's Steam id before the avatar is set up;
    ///  - tranquilizer and RPC handlers using a sender or player that is gone.
    /// </summary>
    [HarmonyPatch(typeof(PlayerDeathEffects), "GetColors")]
    internal static class DeathColorsFinalizerPatch
    {
        private static System.Exception Finalizer(System.Exception __exception, ref GradientColorKey[] __result)
        {
            if (__exception == null) return null;
            // White-to-grey fallback.
            __result = new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.gray, 1f) };
            Suppressed.Report("PlayerDeathEffects.GetColors (colours not arrived yet)", __exception);
            return null;
        }
    }

    [HarmonyPatch(typeof(PhysGrabber), "LateStart")]
    internal static class GrabberLateStartPatch
    {
        private static readonly AccessTools.FieldRef<PhysGrabber, PlayerAvatar> Avatar =
            AccessTools.FieldRefAccess<PhysGrabber, PlayerAvatar>("playerAvatar");

        private static void Postfix(PhysGrabber __instance, ref IEnumerator __result)
        {
            // The original coroutine runs once the avatar has a Steam id, or after 30 seconds.
            __result = WaitForSteamId(__instance, __result);
        }

        private static IEnumerator WaitForSteamId(PhysGrabber grabber, IEnumerator original)
        {
            float until = Time.time + 30f;
            while (Time.time < until)
            {
                PlayerAvatar a = grabber ? Avatar(grabber) : null;
                if (a && !string.IsNullOrEmpty(SemiFunc.PlayerGetSteamID(a)))
                {
                    break;
                }
                yield return new WaitForSeconds(0.2f);
            }
            while (original.MoveNext())
            {
                yield return original.Current;
            }
        }
    }

    [HarmonyPatch(typeof(PhysGrabber), "ObjectTurning")]
    internal static class ObjectTurningFinalizerPatch
    {
        private static System.Exception Finalizer(System.Exception __exception)
        {
            if (__exception is System.NullReferenceException)
            {
                Suppressed.Report("PhysGrabber.ObjectTurning", __exception);
                return null;
            }
            return __exception;
        }
    }

    [HarmonyPatch(typeof(StaticGrabObject), "Update")]
    internal static class StaticGrabLeftPlayerPatch
    {
        private static int _logged;

        // Drops grabbers that were destroyed or lost their grab point.
        private static void Prefix(StaticGrabObject __instance)
        {
            var grabbing = __instance.playerGrabbing;
            if (grabbing == null || grabbing.Count == 0)
            {
                return;
            }
            int removed = grabbing.RemoveAll(g => !g || !g.physGrabPoint);
            if (removed > 0 && _logged < 5)
            {
                _logged++;
                Plugin.Log.LogInfo("[Teardown guards] Removed " + removed
                    + " player(s) who left from the grabbers of " + __instance.name + ".");
            }
        }
    }

    [HarmonyPatch(typeof(PhysGrabber), "PhysGrabBeamDeactivateRPC")]
    internal static class GrabBeamOffFromLeftPlayerPatch
    {
        private static System.Exception Finalizer(System.Exception __exception)
        {
            if (__exception != null)
            {
                Suppressed.Report("PhysGrabber.PhysGrabBeamDeactivateRPC (sender already left)", __exception);
            }
            return null;
        }
    }

    [HarmonyPatch(typeof(PhysGrabObject), "GrabLinkRPC")]
    internal static class GrabLinkFromLeftPlayerPatch
    {
        private static System.Exception Finalizer(System.Exception __exception, PhotonMessageInfo _info)
        {
            if (__exception is System.NullReferenceException && _info.Sender == null)
            {
                Suppressed.Report("PhysGrabObject.GrabLinkRPC (sender already left)", __exception);
                return null;
            }
            return __exception;
        }
    }

    [HarmonyPatch(typeof(StaticGrabObject), "GrabLinkRPC")]
    internal static class StaticGrabLinkFromLeftPlayerPatch
    {
        private static System.Exception Finalizer(System.Exception __exception, PhotonMessageInfo _info)
        {
            if (__exception is System.NullReferenceException && _info.Sender == null)
            {
                Suppressed.Report("StaticGrabObject.GrabLinkRPC (sender already left)", __exception);
                return null;
            }
            return __exception;
        }
    }

    [HarmonyPatch(typeof(ItemGunTranq), "SlowDownVoiceRPC")]
    internal static class TranqVoiceOnMissingPlayerPatch
    {
        private static System.Exception Finalizer(System.Exception __exception)
        {
            if (__exception != null)
            {
                Suppressed.Report("ItemGunTranq.SlowDownVoiceRPC (player or voice not set up yet)", __exception);
            }
            return null;
        }
    }

    // Cosmetics machine: while picking up or giving, the token logic is skipped when the
    // interacting player is gone.
    [HarmonyPatch(typeof(CosmeticShopMachineAnimator), "TokenLogic")]
    internal static class CosmeticMachineLeftPlayerPatch
    {
        private static readonly AccessTools.FieldRef<CosmeticShopMachine, PlayerAvatar> User =
            AccessTools.FieldRefAccess<CosmeticShopMachine, PlayerAvatar>("interactingPlayer");
        private static readonly AccessTools.FieldRef<CosmeticShopMachine, CosmeticShopMachine.State> StateOf =
            AccessTools.FieldRefAccess<CosmeticShopMachine, CosmeticShopMachine.State>("stateCurrent");

        private static bool Prefix(CosmeticShopMachineAnimator __instance)
        {
            try
            {
                // The Unity null check also covers a destroyed machine.
                CosmeticShopMachine machine = __instance.controller;
                if (machine == null) return true;
                CosmeticShopMachine.State state = StateOf(machine);
                bool animating = state == CosmeticShopMachine.State.PickUpWaitForUser
                    || state == CosmeticShopMachine.State.PickUpAnimating
                    || state == CosmeticShopMachine.State.GiveWaitForUser
                    || state == CosmeticShopMachine.State.GiveAnimating;
                return !animating || User(machine) != null;
            }
            catch { return true; }
        }
    }

    // A valuable thrower whose target player is gone goes back to idle instead of fetching a
    // valuable for nobody.
    [HarmonyPatch(typeof(EnemyValuableThrower), "StateGetValuable")]
    internal static class ValuableThrowerLeftPlayerPatch
    {
        internal static readonly AccessTools.FieldRef<EnemyValuableThrower, PlayerAvatar> Target =
            AccessTools.FieldRefAccess<EnemyValuableThrower, PlayerAvatar>("playerTarget");
        private static readonly System.Reflection.MethodInfo UpdateState =
            AccessTools.Method(typeof(EnemyValuableThrower), "UpdateState");

        private static bool Prefix(EnemyValuableThrower __instance)
        {
            try
            {
                if (Target(__instance) != null)
                {
                    return true;
                }
                if (UpdateState != null && SemiFunc.IsMasterClientOrSingleplayer())
                {
                    UpdateState.Invoke(__instance, new object[] { EnemyValuableThrower.State.Idle });
                }
                return false;
            }
            catch { return true; }
        }
    }

    // Skips looking at a target player who is gone.
    [HarmonyPatch(typeof(EnemyValuableThrower), "PlayerLookAt")]
    internal static class ValuableThrowerLookAtLeftPlayerPatch
    {
        private static bool Prefix(EnemyValuableThrower __instance)
        {
            try { return ValuableThrowerLeftPlayerPatch.Target(__instance) != null; }
            catch { return true; }
        }
    }

    // The name checker's Update fails while a player's name tag is not set up yet.
    [HarmonyPatch(typeof(PlayerNameChecker), "Update")]
    internal static class PlayerNameCheckerFinalizerPatch
    {
        private static System.Exception Finalizer(System.Exception __exception)
        {
            if (__exception != null)
            {
                Suppressed.Report("PlayerNameChecker.Update (name tag not set up yet)", __exception);
            }
            return null;
        }
    }
}
