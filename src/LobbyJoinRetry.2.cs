using System.Collections;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace REPOFixesPlus
{
    /// <summary>
    /// When a join is refused with "Game is Full" or "Game is Closed", the same lobby is tried
    /// again after a short delay; after a few tries, the game's own join-failure handling
    /// continues.
    /// </summary>
    internal static class LobbyJoinRetry
    {
        private const int MaxRetries = 4;
        private const float Delay = 5f;

        private static AccessTools.FieldRef<DataDirector, string> _joinName;
        private static string _room;
        private static int _attempts;

        private static IEnumerator Retry(NetworkConnect connect, string room, short returnCode, string cause)
        {
            yield return new WaitForSeconds(Delay);
            // The instance has been destroyed in the meantime; nothing to retry with.
            if (connect == null)
            {
                yield break;
            }
            bool sent = false;
            try
            {
                if (PhotonNetwork.IsConnectedAndReady && !PhotonNetwork.InRoom
                    && (PhotonNetwork.NetworkClientState == ClientState.ConnectedToMasterServer
                        || PhotonNetwork.NetworkClientState == ClientState.JoinedLobby))
                {
                    sent = PhotonNetwork.JoinRoom(room);
                }
            }
            catch (System.Exception ex)
            {
                Suppressed.Report("Lobby join retry (send)", ex);
            }
            if (!sent)
            {
                // The retry could not be sent: hand the failure to the game's own handling, with
                // the attempts used up so it is not retried again.
                _attempts = MaxRetries;
                connect.OnJoinRoomFailed(returnCode, cause);
            }
        }

        [HarmonyPatch(typeof(NetworkConnect), nameof(NetworkConnect.OnJoinRoomFailed))]
        internal static class JoinFailedPatch
        {
            private static bool Prefix(NetworkConnect __instance, short returnCode, string _cause)
            {
                try
                {
                    if (_joinName == null)
                    {
                        _joinName = AccessTools.FieldRefAccess<DataDirector, string>("networkJoinServerName");
                    }
                    string room = DataDirector.instance != null ? _joinName(DataDirector.instance) : null;
                    if ((returnCode != ErrorCode.GameClosed && returnCode != ErrorCode.GameFull) || string.IsNullOrEmpty(room) || __instance == null)
                    {
                        return true;
                    }
                    if (room != _room)
                    {
                        _room = room;
                        _attempts = 0;
                    }
                    if (_attempts >= MaxRetries)
                    {
                        Plugin.Log.LogInfo("[Lobby join retry] Still \"" + _cause + "\" after "
                            + MaxRetries + " retries; giving up.");
                        _attempts = 0;
                        _room = null;
                        return true; // the game's own join-failure handling
                    }
                    _attempts++;
                    Plugin.Log.LogInfo("[Lobby join retry] Join failed (\"" + _cause + "\"); retrying the"
                        + " same lobby in " + Delay.ToString("0") + "s (" + _attempts + "/" + MaxRetries + ").");
                    __instance.StartCoroutine(Retry(__instance, room, returnCode, _cause));
                    return false; // take over this failure's handling completely
                }
                catch (System.Exception ex)
                {
                    Suppressed.Report("Lobby join retry", ex);
                    return true;
                }
            }
        }

        [HarmonyPatch(typeof(NetworkConnect), nameof(NetworkConnect.OnJoinedRoom))]
        internal static class JoinedPatch
        {
            private static void Postfix()
            {
                if (_attempts > 0)
                {
                    Plugin.Log.LogInfo("[Lobby join retry] Joined after " + _attempts + " retr"
                        + (_attempts == 1 ? "y" : "ies") + ".");
                }
                _attempts = 0;
                _room = null;
            }
        }
    }
}
