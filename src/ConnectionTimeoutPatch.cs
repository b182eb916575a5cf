/*
 * Raises the Photon disconnect timeout and resend allowance each time GameDirector.Start runs
 * while connected: first on the game connection, then on the voice connection when there is one.
 * Each value is only ever raised to its floor, never lowered, so a larger value set elsewhere is
 * kept. The result is logged once per session, and any exception is reported and swallowed so that
 * Start still completes.
 */
using System;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice.PUN;
using Photon.Voice.Unity;

namespace REPOFixesPlus
{
    /// <summary>
    /// REPO uses Photon's default disconnect timeout. This raises the timeout and the resend allowance
    /// so that a stutter on one machine no longer takes the whole lobby with it.
    /// </summary>
    [HarmonyPatch(typeof(GameDirector), "Start")]
    internal static class ConnectionTimeoutPatch
    {
        /// <summary>
        /// Given in seconds and converted to milliseconds below. The field is not readonly, so
        /// whatever value it holds when Start runs is the one applied.
        /// </summary>
        internal static int TimeoutSeconds = 30;
        /// <summary>
        /// Set after the first successful pass, so later Start calls adjust the peers again but log
        /// nothing.
        /// </summary>
        private static bool _logged;

        private static void Postfix()
        {
            try
            {
                // A disconnected client is left alone; the next GameDirector.Start while connected
                // gets another chance.
                if (!PhotonNetwork.IsConnected)
                {
                    return;
                }

                LoadBalancingPeer peer = PhotonNetwork.NetworkingClient?.LoadBalancingPeer;
                if (peer == null)
                {
                    return;
                }

                // With the default of 30 this gives 30000 ms; the multiplication is an unchecked
                // int product.
                int timeoutMs = TimeoutSeconds * 1000;
                // A floor, not an assignment: a peer already at 60000 ms keeps 60000, and one at
                // 10000 ms is raised to 30000.
                if (peer.DisconnectTimeout < timeoutMs)
                {
                    peer.DisconnectTimeout = timeoutMs;
                }

                // The resend allowance gets the same floor treatment, with a fixed minimum of 10.
                if (peer.SentCountAllowance < 10)
                {
                    peer.SentCountAllowance = 10;
                }

                // Voice chat is a second Photon connection; it gets the same timeout and resend allowance.
                LoadBalancingPeer voicePeer = PunVoiceClient.Instance?.Client?.LoadBalancingPeer;
                if (voicePeer != null)
                {
                    if (voicePeer.DisconnectTimeout < timeoutMs)
                    {
                        voicePeer.DisconnectTimeout = timeoutMs;
                    }

                    if (voicePeer.SentCountAllowance < 10)
                    {
                        voicePeer.SentCountAllowance = 10;
                    }
                }

                // The log reads back the peer values, so it shows any larger value that was kept
                // rather than the configured one.
                if (!_logged)
                {
                    _logged = true;
                    Plugin.Log.LogInfo($"[Connection timeout] Photon disconnect timeout set to {peer.DisconnectTimeout / 1000}s, " +
                                       $"resends to {peer.SentCountAllowance}" +
                                       (voicePeer != null ? $"; voice chat {voicePeer.DisconnectTimeout / 1000}s." : "."));
                }
            }
            catch (Exception e)
            {
                // Failures are reported, never rethrown, so the patched Start is unaffected.
                Suppressed.Report("Connection timeout", e);
            }
        }
    }
}
