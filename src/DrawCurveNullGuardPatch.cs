/*
 * Guards PhysGrabBeam.DrawCurve. The prefix skips the call when any of the puller, origin or grab
 * point transforms is null or destroyed, and the finalizer reports and drops anything the call
 * still throws.
 */
using System;
using HarmonyLib;

namespace REPOFixesPlus
{
    /// <summary>
    /// DrawCurve reads three transforms that can be destroyed while the beam is still drawn. The call
    /// is skipped when one is gone, and anything it still throws is reported and discarded.
    /// </summary>
    [HarmonyPatch(typeof(PhysGrabBeam), nameof(PhysGrabBeam.DrawCurve))]
    internal static class DrawCurveNullGuardPatch
    {
        private static bool Prefix(PhysGrabBeam __instance)
        {
            // Unity's bool conversion catches destroyed transforms as well as null ones.
            if (!__instance.PhysGrabPointPuller || !__instance.PhysGrabPointOrigin || !__instance.PhysGrabPoint)
            {
                return false; // Skip the whole call; nothing after a missing transform is safe in it.
            }

            return true;
        }

        /// <summary>
        /// Also runs when the prefix skipped the call, in which case there is no exception and null
        /// is returned.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            if (__exception != null)
            {
                Suppressed.Report("PhysGrabBeam.DrawCurve", __exception);
            }
            return null;
        }
    }
}
