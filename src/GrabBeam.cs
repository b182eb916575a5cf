/*
 * Makes the local player's grab beam turn on and off immediately in multiplayer, without waiting
 * for its own network message to come back. Both prefixes first ask RpcInstantHelper whether this
 * client owns the grabber. If it does, they call the game's private RPC handler directly with a
 * locally built message info and send the same RPC only to the other players. Any exception is
 * reported through Suppressed, and the game's own method then runs instead.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace REPOFixesPlus;

internal static class RpcInstantHelper
{
    /// <summary>
    /// Only a grabber whose photon view this client owns goes instant. In single player, or for
    /// other players' grabbers, the game's method runs unchanged.
    /// </summary>
    internal static bool ShouldGoInstant(PhysGrabber instance) =>
        SemiFunc.IsMultiplayer() && instance.photonView != null && instance.photonView.IsMine;

    /// <summary>
    /// The view's owner is the sender and the current server time is the timestamp, so the directly
    /// invoked handler gets an info shaped like a received RPC's.
    /// </summary>
    internal static PhotonMessageInfo BuildSelfInfo(PhysGrabber instance) =>
        new(instance.photonView.Owner, PhotonNetwork.ServerTimestamp, instance.photonView);

    internal static readonly AccessTools.FieldRef<PhysGrabber, bool> BeamActiveRef =
        AccessTools.FieldRefAccess<PhysGrabber, bool>("physGrabBeamActive");

    internal static readonly System.Reflection.MethodInfo ActivateRpcMethod =
        AccessTools.Method(typeof(PhysGrabber), "PhysGrabBeamActivateRPC");

    internal static readonly System.Reflection.MethodInfo DeactivateRpcMethod =
        AccessTools.Method(typeof(PhysGrabber), "PhysGrabBeamDeactivateRPC");
}

[HarmonyPatch(typeof(PhysGrabber), "PhysGrabBeamActivate"), HarmonyPriority(Priority.Low)]
internal static class PhysGrabBeamActivateInstantPatch
{
    private static bool Prefix(PhysGrabber __instance)
    {
        try
        {
            if (!RpcInstantHelper.ShouldGoInstant(__instance)) return true;
            // If the beam is already on, the call is dropped, so no handler runs and no second RPC
            // is sent.
            if (RpcInstantHelper.BeamActiveRef(__instance)) return false;

            var info = RpcInstantHelper.BuildSelfInfo(__instance);
            RpcInstantHelper.ActivateRpcMethod.Invoke(__instance, new object[] { info });
            __instance.photonView.RPC("PhysGrabBeamActivateRPC", RpcTarget.Others);
            return false;
        }
        catch (System.Exception e)
        {
            Suppressed.Report("instant grab beam activate (fell back to vanilla)", e);
            return true;
        }
    }
}

[HarmonyPatch(typeof(PhysGrabber), "PhysGrabBeamDeactivate"), HarmonyPriority(Priority.Low)]
internal static class PhysGrabBeamDeactivateInstantPatch
{
    private static bool Prefix(PhysGrabber __instance)
    {
        try
        {
            if (!RpcInstantHelper.ShouldGoInstant(__instance)) return true;

            var info = RpcInstantHelper.BuildSelfInfo(__instance);
            RpcInstantHelper.DeactivateRpcMethod.Invoke(__instance, new object[] { info });
            __instance.photonView.RPC("PhysGrabBeamDeactivateRPC", RpcTarget.Others);
            return false;
        }
        catch (System.Exception e)
        {
            Suppressed.Report("instant grab beam deactivate (fell back to vanilla)", e);
            return true;
        }
    }
}
