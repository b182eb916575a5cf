/*
 * Harmony finalizers wrap per-frame enemy attack methods and run after them whether they return or
 * throw. Each reports any exception and returns null, which tells Harmony to drop it. The mouth
 * finalizer also checks whether the attached object's parent enemy is gone and, if so, destroys
 * the object and its jaw and parent transforms, so it stops running every frame.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace REPOFixesPlus
{
    // A dying enemy can have its target torn away while these per-frame methods are still running;
    // the method throws every frame after. The finalizers report the exception and discard it.

    [HarmonyPatch(typeof(SlowWalkerAttack), nameof(SlowWalkerAttack.SuckInListPlayerUpdate))]
    internal static class SlowWalkerSuckInFinalizerPatch
    {
        /// <summary>
        /// Returning null drops the exception; with no exception it returns null as well, so a
        /// normal run is untouched.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            if (__exception != null)
            {
                Suppressed.Report("SlowWalkerAttack.SuckInListPlayerUpdate", __exception);
            }
            return null;
        }
    }

    /// <summary>
    /// This one needs more than swallowing: a mouth left attached to a player keeps ticking with its
    /// parent destroyed, so it would throw on every later frame too. It is removed instead.
    /// </summary>
    [HarmonyPatch(typeof(EnemySlowMouthAttached), "Update")]
    internal static class SlowMouthAttachedUpdateFinalizerPatch
    {
        /// <summary>
        /// Typed accessor for the private enemySlowMouth field, built once and read on every failed
        /// Update.
        /// </summary>
        private static readonly AccessTools.FieldRef<EnemySlowMouthAttached, EnemySlowMouth> ParentEnemy =
            AccessTools.FieldRefAccess<EnemySlowMouthAttached, EnemySlowMouth>("enemySlowMouth");

        private static Exception Finalizer(Exception __exception, EnemySlowMouthAttached __instance)
        {
            if (__exception == null)
            {
                // A normal Update needs no cleanup.
                return null;
            }

            Suppressed.Report("EnemySlowMouthAttached.Update", __exception);
            try
            {
                // The Unity equality overload makes a destroyed enemy compare equal to null, so
                // this is true once the parent object is destroyed, not only when the field was
                // never set.
                bool parentGone = __instance != null && ParentEnemy(__instance) == null;
                if (parentGone)
                {
                    // The jaw and parent transforms are destroyed before the object itself; each
                    // one is checked first, since any of them may already be gone.
                    DestroyIfAlive(__instance.otherTopJawTransform);
                    DestroyIfAlive(__instance.otherBotJawTransform);
                    DestroyIfAlive(__instance.localParentTransform);
                    UnityEngine.Object.Destroy(__instance.gameObject);
                    Plugin.Log.LogInfo("[Enemy attack fix] Removed a Spewer mouth left attached to a player after its enemy was gone.");
                }
            }
            catch (Exception cleanupError)
            {
                // A failure during cleanup is reported under its own label, and the original
                // exception is still dropped.
                Suppressed.Report("EnemySlowMouthAttached cleanup", cleanupError);
            }

            return null;
        }

        /// <summary>
        /// Uses Unity's bool conversion, which is false for both null and destroyed transforms.
        /// </summary>
        private static void DestroyIfAlive(Transform t)
        {
            if (t)
            {
                UnityEngine.Object.Destroy(t.gameObject);
            }
        }
    }
}
