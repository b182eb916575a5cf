/*
 * Reports and drops every exception from PlayerEyes.LookAtTransform, so a failed call returns to
 * its caller normally.
 */
using System;
using HarmonyLib;

namespace REPOFixesPlus
{
    /// <summary>
    /// Reports and discards exceptions thrown by PlayerEyes.LookAtTransform.
    /// </summary>
    [HarmonyPatch(typeof(PlayerEyes), nameof(PlayerEyes.LookAtTransform))]
    internal static class LookAtTransformFinalizerPatch
    {
        /// <summary>
        /// Returning null in every case means no exception from this method ever reaches its
        /// caller.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            if (__exception != null)
            {
                Suppressed.Report("PlayerEyes.LookAtTransform", __exception);
            }
            return null;
        }
    }
}
