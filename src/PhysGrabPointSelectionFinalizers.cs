/*
 * Two Harmony finalizers, one on PlayerEyes.ClosestPhysGrabPoint and one on
 * PhysGrabObject.PhysicsGrabbingManipulation, each report an exception under the method's name and
 * return null so it never propagates.
 */
using System;
using HarmonyLib;

namespace REPOFixesPlus
{
    // Both finalizers report and discard exceptions thrown while a grab point is chosen or manipulated.
    [HarmonyPatch(typeof(PlayerEyes), nameof(PlayerEyes.ClosestPhysGrabPoint))]
    internal static class ClosestPhysGrabPointFinalizerPatch
    {
        /// <summary>
        /// If the method threw, its result is whatever Harmony leaves in place, because the
        /// finalizer sets no replacement value.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            if (__exception != null)
            {
                Suppressed.Report("PlayerEyes.ClosestPhysGrabPoint", __exception);
            }
            return null;
        }
    }

    [HarmonyPatch(typeof(PhysGrabObject), nameof(PhysGrabObject.PhysicsGrabbingManipulation))]
    internal static class PhysicsGrabbingManipulationFinalizerPatch
    {
        /// <summary>
        /// Same handling as above, under its own label, so reports show which method threw.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            if (__exception != null)
            {
                Suppressed.Report("PhysGrabObject.PhysicsGrabbingManipulation", __exception);
            }
            return null;
        }
    }
}
