// Stand-in for the handheld emulator mod (Empress Gameboy): on the host its runtime ticks the
// emulator every frame and sends each packed screen to the other players.
using System;
using BepInEx;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace EmpressGameboy
{
    [BepInPlugin("com.empress.gameboy", "Empress Gameboy", "1.0.0")]
    public class EmpressGameboyPlugin : BaseUnityPlugin { }

    public class HostEmulator
    {
        public int Frames, Saves;
        /// <summary>
        /// Only counts calls here; RunFrame runs no emulator and FlushSave writes no save.
        /// </summary>
        public void RunFrame() => Frames++;
        public void FlushSave() => Saves++;
    }

    public class EmpressGameboyRuntime : MonoBehaviour
    {
        public HostEmulator _hostEmulator;
        public int _controllerActorNumber;
        public byte[] _lastPackedFrame;
        public int _broadcastFrameId;
        public Color32[] _display = new Color32[160 * 144];

        private void Start() { if (HasHostAuthority()) _hostEmulator = new HostEmulator(); }

        private void Update() { if (HasHostAuthority()) TickHostEmulator(); }

        private bool HasHostAuthority() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

        private void TickHostEmulator()
        {
            _hostEmulator.RunFrame();
            // 160 x 144 pixels at two bits each.
            _lastPackedFrame = new byte[5760];
            // Fills every byte with the frame count instead of a packed emulated screen.
            Array.Fill(_lastPackedFrame, (byte)_hostEmulator.Frames);
            PhotonNetwork.RaiseEvent(192, new object[] { ++_broadcastFrameId, _lastPackedFrame },
                new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendUnreliable);
        }

        private void BroadcastStatus(bool running) =>
            PhotonNetwork.RaiseEvent(193, new object[] { _controllerActorNumber, running },
                new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);

        private void ClearDisplayTexture(Color32 color) => Array.Fill(_display, color);
    }
}
