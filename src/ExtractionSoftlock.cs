/*
 * Stops the host from starting an extraction point that is not ready. Both routes that start a
 * point, a player's RPC request and the host's own call, go through Harmony prefixes into Allowed.
 * Allowed returns false only on the master client, and only when the point exists and is either
 * not Idle or locked. A false prefix result skips the original method, so the activation never
 * happens.
 */
using System;
using HarmonyLib;
using Photon.Pun;

namespace REPOFixesPlus
{
    /// <summary>
    /// A point that is not ready cannot be extracted. Starting it anyway takes every other point in
    /// the level away for the rest of the level.
    /// </summary>
    internal static class ExtractionSoftlock
    {
        // currentState and extractionPointActive are private, so they are read by reflection.
        private static AccessTools.FieldRef<ExtractionPoint, ExtractionPoint.State> _state;
        /// <summary>
        /// Lazily built accessor for RoundDirector's extractionPointActive flag.
        /// </summary>
        private static AccessTools.FieldRef<RoundDirector, bool> _running;

        /// <summary>
        /// Built on first use rather than at class load, and reused on every later call.
        /// </summary>
        private static AccessTools.FieldRef<ExtractionPoint, ExtractionPoint.State> State =>
            _state ?? (_state = AccessTools.FieldRefAccess<ExtractionPoint, ExtractionPoint.State>("currentState"));

        private static AccessTools.FieldRef<RoundDirector, bool> Running =>
            _running ?? (_running = AccessTools.FieldRefAccess<RoundDirector, bool>("extractionPointActive"));

        /// <summary>
        /// Whether the host may start the given extraction point; false blocks the request.
        /// </summary>
        internal static bool Allowed(int photonViewID, string via)
        {
            try
            {
                // Only the host decides; on other machines every request passes through.
                if (!PhotonNetwork.IsMasterClient)
                {
                    // Clients always allow the call, so only the host's decision takes effect.
                    return true;
                }

                PhotonView pv = PhotonView.Find(photonViewID);
                // Unity's bool conversion treats a destroyed view as missing, just like null.
                ExtractionPoint point = pv ? pv.GetComponent<ExtractionPoint>() : null;
                if (!point)
                {
                    // IDs that do not resolve to an extraction point are let through for the
                    // original method to handle.
                    return true;
                }

                ExtractionPoint.State state = State(point);
                // Ready means exactly Idle and unlocked; for example, an unlocked point in any
                // other state is refused.
                if (state == ExtractionPoint.State.Idle && !point.isLocked)
                {
                    return true;
                }

                // The request is refused either way; it is only logged when no extraction is running.
                if (!RoundDirector.instance || !Running(RoundDirector.instance))
                {
                    Plugin.Log.LogInfo($"[Extraction softlock fix] Ignored a request to start extraction point {photonViewID} ({via}): " +
                                       $"it is {(point.isLocked ? "locked" : state.ToString())}, not ready. Starting it would have " +
                                       "locked every other extraction point for the rest of the level.");
                }

                // Returning false makes the prefix skip the original activation method.
                return false;
            }
            catch (Exception e)
            {
                Suppressed.Report("Extraction softlock fix", e);
                // On an internal error the request is allowed, so the game behaves as if this
                // check were not present.
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(RoundDirector), nameof(RoundDirector.RequestExtractionPointActivationRPC))]
    internal static class RequestExtractionActivationPatch
    {
        /// <summary>
        /// Harmony binds this parameter by its name, photonViewID, to the RPC's argument of the
        /// same name.
        /// </summary>
        private static bool Prefix(int photonViewID)
        {
            return ExtractionSoftlock.Allowed(photonViewID, "requested by a player");
        }
    }

    [HarmonyPatch(typeof(RoundDirector), nameof(RoundDirector.ExtractionPointActivate))]
    internal static class HostExtractionActivationPatch
    {
        /// <summary>
        /// The host's own activation path goes through the same check, tagged "host" in the log.
        /// </summary>
        private static bool Prefix(int photonViewID)
        {
            return ExtractionSoftlock.Allowed(photonViewID, "host");
        }
    }
}
