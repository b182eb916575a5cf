/*
 * Stops errors caused by players who have left, or who are still joining, from breaking grabbing
 * and death effects. Most patches are Harmony finalizers. They see the exception a game method
 * threw, report it through Suppressed and return null to swallow it, or return it unchanged when
 * the case does not match. Other patches act before the error can happen: one drops grabbers that
 * no longer exist, and another delays a grabber's late start until its player has a Steam ID.
 */
using System.Collections;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace REPOFixesPlus;

[HarmonyPatch(typeof(PhysGrabber), "OverrideDisableGrabLookAt")]
internal static class OverrideDisableGrabLookAtFinalizerPatch
{
    private static System.Exception Finalizer(System.Exception __exception)
    {
        if (__exception != null)
            Suppressed.Report("PhysGrabber.OverrideDisableGrabLookAt", __exception);
        return null;
    }
}

[HarmonyPatch(typeof(PlayerDeathEffects), "GetColors")]
internal static class DeathColorsFinalizerPatch
{
    private static System.Exception Finalizer(System.Exception __exception, ref GradientColorKey[] __result)
    {
        // With no exception the game's result is kept. Otherwise a white-to-grey two-key gradient
        // replaces the result, so callers still receive a usable array.
        if (__exception == null) return null;
        __result = new[]
        {
            new GradientColorKey(Color.white, 0f),
            new GradientColorKey(Color.gray, 1f),
        };
        Suppressed.Report("PlayerDeathEffects.GetColors (colours not arrived yet)", __exception);
        return null;
    }
}

[HarmonyPatch(typeof(PhysGrabber), "LateStart")]
internal static class GrabberLateStartPatch
{
    private static readonly AccessTools.FieldRef<PhysGrabber, PlayerAvatar> Avatar =
        AccessTools.FieldRefAccess<PhysGrabber, PlayerAvatar>("playerAvatar");

    /// <summary>
    /// Wrapping the returned enumerator makes the wait run before the game's own LateStart
    /// coroutine takes its first step.
    /// </summary>
    private static void Postfix(PhysGrabber __instance, ref IEnumerator __result) =>
        __result = WaitForSteamId(__instance, __result);

    private static IEnumerator WaitForSteamId(PhysGrabber grabber, IEnumerator original)
    {
        // The check runs every 0.2 seconds and gives up after 30 seconds of game time, then runs
        // the original anyway. A destroyed grabber yields a null avatar, so it keeps waiting until
        // the timeout.
        var until = Time.time + 30f;
        while (Time.time < until)
        {
            var avatar = grabber ? Avatar(grabber) : null;
            if (avatar && !string.IsNullOrEmpty(SemiFunc.PlayerGetSteamID(avatar)))
                break;
            yield return new WaitForSeconds(0.2f);
        }
        while (original.MoveNext())
            yield return original.Current;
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
    /// <summary>
    /// This counter is shared by all objects, so at most five of these lines are logged in total.
    /// </summary>
    private static int _logged;

    private static void Prefix(StaticGrabObject __instance)
    {
        var grabbers = __instance.playerGrabbing;
        if (grabbers == null || grabbers.Count == 0) return;

        // A grabber destroyed by Unity, or one whose grab point is gone, compares false, so both
        // are removed before the game's Update runs.
        var removed = grabbers.RemoveAll(g => !g || !g.physGrabPoint);
        if (removed > 0 && _logged < 5)
        {
            _logged++;
            Plugin.Log.LogInfo($"[Teardown guards] Removed {removed} player(s) who left from the grabbers of {__instance.name}.");
        }
    }
}

[HarmonyPatch(typeof(PhysGrabber), "PhysGrabBeamDeactivateRPC")]
internal static class GrabBeamOffFromLeftPlayerPatch
{
    private static System.Exception Finalizer(System.Exception __exception)
    {
        if (__exception != null)
            Suppressed.Report("PhysGrabber.PhysGrabBeamDeactivateRPC (sender already left)", __exception);
        return null;
    }
}

[HarmonyPatch(typeof(PhysGrabObject), "GrabLinkRPC")]
internal static class GrabLinkFromLeftPlayerPatch
{
    private static readonly AccessTools.FieldRef<PhysGrabber, Transform> GrabPoint =
        AccessTools.FieldRefAccess<PhysGrabber, Transform>("physGrabPoint");
    private static readonly AccessTools.FieldRef<PhysGrabber, Transform> GrabPointPuller =
        AccessTools.FieldRefAccess<PhysGrabber, Transform>("physGrabPointPuller");

    private static System.Exception Finalizer(System.Exception __exception, PhotonMessageInfo _info, int playerPhotonID)
    {
        if (__exception is System.NullReferenceException)
        {
            // A null sender means the player who sent the message is no longer in the room.
            if (_info.Sender == null)
            {
                Suppressed.Report("PhysGrabObject.GrabLinkRPC (sender already left)", __exception);
                return null;
            }
            // Otherwise the error is swallowed only when the grabber exists here but its grab
            // point or puller has not been assigned yet.
            if (GrabberNotReady(playerPhotonID))
            {
                Suppressed.Report("PhysGrabObject.GrabLinkRPC (their grabber not set up here yet)", __exception);
                return null;
            }
        }
        return __exception;
    }

    private static bool GrabberNotReady(int playerPhotonID)
    {
        try
        {
            var view = PhotonView.Find(playerPhotonID);
            var grabber = view != null ? view.GetComponent<PhysGrabber>() : null;
            return grabber != null
                && (GrabPoint(grabber) == null || GrabPointPuller(grabber) == null);
        }
        catch { return false; }
    }
}
