/*
 * Retries joining the same lobby when a join fails because the game is closed or full. The prefix
 * on the failure callback counts attempts for the room name being joined and hides the failure
 * from the game. It then starts a coroutine that waits five seconds and sends the join again.
 * After four retries, or when a retry cannot be sent, the game's own failure handling runs. A
 * successful join resets the count.
 */
using System.Collections;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace REPOFixesPlus;

internal static class LobbyJoinRetry
{
    private static AccessTools.FieldRef<DataDirector, string> _joinName;
    private static string _room;
    private static int _attempts;
    private const int MaxRetries = 4;
    private const float Delay = 5f;

    private static IEnumerator Retry(NetworkConnect connect, string room, short returnCode, string cause)
    {
        yield return new WaitForSeconds(Delay);
        // The NetworkConnect may be destroyed during the wait, and Unity's null check then stops
        // the retry.
        if (connect == null) yield break;
        bool sent = false;
        try
        {
            // A join is sent only while connected to the master server or in the lobby, and never
            // from inside a room.
            if (PhotonNetwork.IsConnectedAndReady && !PhotonNetwork.InRoom
                && (PhotonNetwork.NetworkClientState == ClientState.ConnectedToMasterServer
                    || PhotonNetwork.NetworkClientState == ClientState.JoinedLobby))
            {
                sent = PhotonNetwork.JoinRoom(room, null);
            }
        }
        catch (System.Exception e)
        {
            Suppressed.Report("Lobby join retry (send)", e);
        }
        if (!sent)
        {
            // Setting the count to the maximum makes the prefix give up on this re-raised failure
            // for the same room, so the game's handler runs once.
            _attempts = MaxRetries;
            connect.OnJoinRoomFailed(returnCode, cause);
        }
    }

    [HarmonyPatch(typeof(NetworkConnect), "OnJoinRoomFailed")]
    internal static class JoinFailedPatch
    {
        private static bool Prefix(NetworkConnect __instance, short returnCode, string _cause)
        {
            try
            {
                // The field accessor is created on first use and reused after that.
                _joinName ??= AccessTools.FieldRefAccess<DataDirector, string>("networkJoinServerName");
                var room = DataDirector.instance != null ? _joinName(DataDirector.instance) : null;

                if ((returnCode != ErrorCode.GameClosed
                        && returnCode != ErrorCode.GameFull)
                    || string.IsNullOrEmpty(room)
                    || __instance == null)
                    return true;

                // A different room name starts a fresh count.
                if (room != _room)
                {
                    _room = room;
                    _attempts = 0;
                }
                if (_attempts >= MaxRetries)
                {
                    Plugin.Log.LogInfo($"[Lobby join retry] Still \"{_cause}\" after {MaxRetries} retries; giving up.");
                    _attempts = 0;
                    _room = null;
                    return true;
                }

                _attempts++;
                Plugin.Log.LogInfo($"[Lobby join retry] Join failed (\"{_cause}\"); retrying the same lobby in {Delay:0}s ({_attempts}/{MaxRetries}).");
                __instance.StartCoroutine(Retry(__instance, room, returnCode, _cause));
                return false;
            }
            catch (System.Exception e)
            {
                Suppressed.Report("Lobby join retry", e);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(NetworkConnect), "OnJoinedRoom")]
    internal static class JoinedPatch
    {
        private static void Postfix()
        {
            if (_attempts > 0)
                Plugin.Log.LogInfo($"[Lobby join retry] Joined after {_attempts} retr{(_attempts == 1 ? "y" : "ies")}.");
            _attempts = 0;
            _room = null;
        }
    }
}
