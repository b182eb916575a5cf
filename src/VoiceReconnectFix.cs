/*
 * Watches this machine's voice connection. StatePatch notes a drop: the connection going to
 * Disconnected while in a room, not on purpose. RestartPatch then restarts the microphone once
 * when the recorder is told the connection has joined again. A first connect, or a join after
 * leaving the room on purpose, restarts nothing.
 */
using System;
using HarmonyLib;
using Photon.Realtime;
using Photon.Voice.Unity;

namespace REPOFixesPlus
{
    /// <summary>
    /// After the voice connection drops and comes back by itself, the recorder still counts as
    /// recording, so it is not started again, and nobody hears you until you switch microphones.
    /// </summary>
    internal static class VoiceReconnectFix
    {
        private static bool _inRoom;
        // Set by a drop, cleared by the restart or by leaving on purpose.
        private static bool _dropped;

        [HarmonyPatch(typeof(VoiceConnection), "OnVoiceStateChanged")]
        internal static class StatePatch
        {
            private static void Prefix(VoiceConnection __instance, ClientState toState)
            {
                try
                {
                    if (toState == ClientState.Joined) _inRoom = true;
                    else if (toState == ClientState.Leaving) _inRoom = _dropped = false;
                    else if (toState == ClientState.Disconnected)
                    {
                        _dropped = _inRoom && __instance.Client.DisconnectedCause != DisconnectCause.DisconnectByClientLogic;
                        _inRoom = false;
                    }
                }
                catch (Exception e) { Suppressed.Report("Voice reconnect fix (state)", e); }
            }
        }

        [HarmonyPatch(typeof(Recorder), "CheckAndAutoStart")]
        internal static class RestartPatch
        {
            private static void Postfix(Recorder __instance)
            {
                if (!_dropped) return;
                _dropped = false;
                try
                {
                    __instance.RestartRecording();
                    Plugin.Log.LogInfo("[Voice fix] Your voice chat dropped and reconnected by itself; restarted your microphone so others hear you again.");
                }
                catch (Exception e) { Suppressed.Report("Voice reconnect fix (restart)", e); }
            }
        }
    }
}
