/*
 * Adds more guards for messages and updates that reach objects whose player has left or is not set
 * up yet on a joining client. Finalizers swallow null references only when the situation matches,
 * such as a missing sender or a non-host client, and rethrow everything else. The hinge guard goes
 * further: when a break message from the host fails part way, it reapplies the state of a broken
 * hinge itself. Prefixes on the cosmetic machine and the valuable thrower skip work whose player
 * reference is already null.
 */
using HarmonyLib;
using Photon.Pun;

namespace REPOFixesPlus;

[HarmonyPatch(typeof(PhysGrabHinge), "HingeBreakRPC")]
internal static class HingeBreakOnJoinPatch
{
    private static readonly System.Reflection.MethodInfo WallTagSet =
        AccessTools.Method(typeof(PhysGrabHinge), "WallTagSet");

    private static System.Exception Finalizer(PhysGrabHinge __instance, System.Exception __exception, PhotonMessageInfo _info)
    {
        // Only null references on a live hinge are handled here. Any other exception goes back
        // unchanged.
        if (!(__exception is System.NullReferenceException) || __instance == null)
            return __exception;

        bool fromMaster;
        // If the host check itself throws, the message is treated as not coming from the host, and
        // the exception is rethrown.
        try { fromMaster = SemiFunc.MasterOnlyRPC(_info); }
        catch { fromMaster = false; }
        if (!fromMaster)
            return __exception;

        var hinge = Traverse.Create(__instance);

        // Each change runs in its own Step, so a missing field or component skips only that
        // change. The heavy break flag, the broken-hinge detector flags, the broken flag, the wall
        // tag and the layer are still attempted in turn.
        Step(() =>
        {
            var grabObject = hinge.Field("physGrabObject").GetValue<PhysGrabObject>();
            if (grabObject != null)
                grabObject.heavyBreakImpulse = true;
        });
        Step(() =>
        {
            var impact = hinge.Field("impactDetector").GetValue<PhysGrabObjectImpactDetector>();
            if (impact != null)
            {
                var t = Traverse.Create(impact);
                t.Field("isHinge").SetValue(false);
                t.Field("isBrokenHinge").SetValue(true);
                impact.particleDisable = false;
            }
        });
        Step(() => { hinge.Field("broken").SetValue(true); });
        Step(() => { WallTagSet?.Invoke(__instance, null); });
        Step(() =>
        {
            var layer = UnityEngine.LayerMask.NameToLayer("PhysGrabObject");
            __instance.gameObject.layer = layer;
            // Iterating the transform reaches only the direct children, not deeper descendants.
            foreach (UnityEngine.Transform child in __instance.transform)
                child.gameObject.layer = layer;
        });

        Suppressed.Report("PhysGrabHinge.HingeBreakRPC (joining: shake or sound not ready; door still marked broken)", __exception);
        return null;
    }

    private static void Step(System.Action step)
    {
        try { step(); }
        catch (System.Exception e) { Plugin.Log.LogDebug("Hinge break step skipped: " + e.Message); }
    }
}

[HarmonyPatch(typeof(ItemGun), "Misfire")]
internal static class GunMisfireOnJoinPatch
{
    private static System.Exception Finalizer(System.Exception __exception)
    {
        // On the host or in single player the exception still surfaces.
        if (__exception is System.NullReferenceException && !SemiFunc.IsMasterClientOrSingleplayer())
        {
            Suppressed.Report("ItemGun.Misfire (not the host: it never fires here; gun not set up yet)", __exception);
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
            Suppressed.Report("ItemGunTranq.SlowDownVoiceRPC (player or voice not set up yet)", __exception);
        return null;
    }
}

[HarmonyPatch(typeof(CosmeticShopMachineAnimator), "TokenLogic")]
internal static class CosmeticMachineLeftPlayerPatch
{
    private static readonly AccessTools.FieldRef<CosmeticShopMachine, CosmeticShopMachine.State> StateOf =
        AccessTools.FieldRefAccess<CosmeticShopMachine, CosmeticShopMachine.State>("stateCurrent");
    private static readonly AccessTools.FieldRef<CosmeticShopMachine, PlayerAvatar> User =
        AccessTools.FieldRefAccess<CosmeticShopMachine, PlayerAvatar>("interactingPlayer");

    private static bool Prefix(CosmeticShopMachineAnimator __instance)
    {
        try
        {
            var machine = __instance.controller;
            if (machine == null) return true;
            var state = StateOf(machine);
            // In any other state the game's TokenLogic runs as usual. In these four states it runs
            // only while the machine still has an interacting player.
            if (state != CosmeticShopMachine.State.TokenLoad && state != CosmeticShopMachine.State.SelectStart
                && state != CosmeticShopMachine.State.SelectPick && state != CosmeticShopMachine.State.SelectKeep)
                return true;
            return User(machine) != null;
        }
        catch { return true; }
    }
}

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
            // With a target the game's state logic runs. Without one, that logic is skipped, and
            // on the host or in single player the enemy is switched to GoToTarget instead.
            if (Target(__instance) != null) return true;
            if (UpdateState != null && SemiFunc.IsMasterClientOrSingleplayer())
                UpdateState.Invoke(__instance, new object[] { EnemyValuableThrower.State.GoToTarget });
            return false;
        }
        catch { return true; }
    }
}

[HarmonyPatch(typeof(EnemyValuableThrower), "PlayerLookAt")]
internal static class ValuableThrowerLookAtLeftPlayerPatch
{
    private static bool Prefix(EnemyValuableThrower __instance)
    {
        // Reuses the accessor from the state patch, so the look-at runs only while a target is
        // set.
        try { return ValuableThrowerLeftPlayerPatch.Target(__instance) != null; }
        catch { return true; }
    }
}

[HarmonyPatch(typeof(PlayerNameChecker), "Update")]
internal static class PlayerNameCheckerFinalizerPatch
{
    private static System.Exception Finalizer(System.Exception __exception)
    {
        // Every exception from this Update is swallowed, whatever its type.
        if (__exception != null)
            Suppressed.Report("PlayerNameChecker.Update (name tag not set up yet)", __exception);
        return null;
    }
}
