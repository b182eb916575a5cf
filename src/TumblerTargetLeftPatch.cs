/*
 * Runs before every EnemyTumbler.Update, on the host or in single player only. It checks whether
 * the Tumbler's target avatar still has a vision transform. If it does not, while the Tumbler is
 * idle, chasing, attacking or thrown after a stun, it moves the Tumbler to a new state through its
 * private UpdateState method. The original Update then runs normally in the new state.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace REPOFixesPlus
{
    /// <summary>
    /// A Tumbler whose target player has left keeps reading a vision transform that was destroyed
    /// with the avatar. Unity throws on every frame from then on and the enemy freezes in place.
    /// This drops it out of the chase instead.
    /// </summary>
    [HarmonyPatch(typeof(EnemyTumbler), "Update")]
    internal static class TumblerTargetLeftPatch
    {
        /// <summary>
        /// Accessor for the private targetPlayer field.
        /// </summary>
        private static readonly AccessTools.FieldRef<EnemyTumbler, PlayerAvatar> Target =
            AccessTools.FieldRefAccess<EnemyTumbler, PlayerAvatar>("targetPlayer");

        /// <summary>
        /// Private method, looked up by reflection once; the reflective Invoke below passes the new
        /// state as its only argument.
        /// </summary>
        private static readonly MethodInfo UpdateState = AccessTools.Method(typeof(EnemyTumbler), "UpdateState");

        private static void Prefix(EnemyTumbler __instance)
        {
            try
            {
                EnemyTumbler.State state = __instance.currentState;
                // Only these four states are checked; any other state returns straight away and
                // Update runs untouched.
                if (state != EnemyTumbler.State.Idle && state != EnemyTumbler.State.Chase &&
                    state != EnemyTumbler.State.Attack && state != EnemyTumbler.State.StunThrown)
                {
                    return;
                }

                // Only the host or a single player changes the state, so clients do not issue
                // their own changes.
                if (!SemiFunc.IsMasterClientOrSingleplayer())
                {
                    return;
                }

                PlayerAvatar target = Target(__instance);
                // Each link in the chain is tested, so a missing avatar, a missing vision target
                // or a destroyed vision transform all count as gone.
                bool playerStillThere = target != null && target.PlayerVisionTarget != null &&
                                        target.PlayerVisionTarget.VisionTransform != null;
                if (playerStillThere)
                {
                    return;
                }

                // StunThrown goes on to Deactivate; every other state goes back to Roam.
                EnemyTumbler.State next = state == EnemyTumbler.State.StunThrown ? EnemyTumbler.State.Deactivate : EnemyTumbler.State.Roam;
                // The boxed enum is passed to UpdateState. If that method throws, the exception
                // arrives wrapped as a TargetInvocationException and is caught below.
                UpdateState.Invoke(__instance, new object[] { next });
                Plugin.Log.LogInfo($"[Enemy attack fix] A Tumbler's target left the game; it stopped chasing ({state} -> {next}) instead of freezing and throwing an error every frame.");
            }
            catch (Exception e)
            {
                // Reported and dropped; the original Update still runs after the prefix.
                Suppressed.Report("EnemyTumbler target check", e);
            }
        }
    }
}
