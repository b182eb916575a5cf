// Stand-in for Photon Voice (the game's voice chat): remote voice streams, the speaker that plays
// one, and the voice connection that caches streams and links them to speakers. No audio.
using System;
using System.Collections.Generic;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Voice
{
    public class FrameOut<T>
    {
        public T[] Buf { get; }
        public FrameOut(T[] buf) { Buf = buf; }
    }

    public struct VoiceInfo
    {
        public object UserData { get; set; }
    }

    public partial class RemoteVoiceLink
    {
        public int PlayerId { get; }
        public int VoiceId { get; }
        public VoiceInfo VoiceInfo { get; }
        public event Action<FrameOut<float>> FloatFrameDecoded;
        public event Action RemoteVoiceRemoved;

        public RemoteVoiceLink(VoiceInfo info, int playerId, int voiceId)
        {
            VoiceInfo = info; PlayerId = playerId; VoiceId = voiceId;
        }

        /// <summary>A decoded frame of this stream arrives.</summary>
        public void Decode(float[] frame) => FloatFrameDecoded?.Invoke(new FrameOut<float>(frame));
        /// <summary>The sender ended this stream.</summary>
        public void Remove() => RemoteVoiceRemoved?.Invoke();
        public override string ToString() => $"Remote v#{VoiceId} ch#{PlayerId}";
    }
}

namespace Photon.Voice.Unity
{
    public partial class Speaker : MonoBehaviour
    {
        public RemoteVoiceLink RemoteVoice { get; private set; }
        public bool IsLinked => RemoteVoice != null;
        // Plays while linked, started and fed with frames since it last started.
        public bool IsPlaying => IsLinked && _started && _framesSinceStart > 0;
        private bool _started;
        private int _framesSinceStart;

        internal bool Link(RemoteVoiceLink stream)
        {
            if (stream == null || IsLinked) return false;
            RemoteVoice = stream;
            _started = true;
            _framesSinceStart = 0;
            stream.FloatFrameDecoded += OnFrame;
            stream.RemoteVoiceRemoved += OnRemoved;
            return true;
        }

        private void OnFrame(FrameOut<float> frame) { if (_started) _framesSinceStart++; }
        private void OnRemoved() => Unlink();

        internal void Unlink()
        {
            if (RemoteVoice == null) return;
            RemoteVoice.FloatFrameDecoded -= OnFrame;
            RemoteVoice.RemoteVoiceRemoved -= OnRemoved;
            RemoteVoice = null;
        }

        public bool StopPlayback()
        {
            bool was = _started;
            _started = false;
            return was;
        }

        public bool RestartPlayback()
        {
            if (!IsLinked) return false;
            _started = true;
            _framesSinceStart = 0;
            return true;
        }

        /// <summary>The audio output stops taking frames (what the game sees as a stuck voice).</summary>
        public void Stall() => _started = false;
    }
}

namespace Photon.Voice.Unity
{
    public partial class VoiceConnection : MonoBehaviour
    {
        public LoadBalancingClient Client { get; } = new LoadBalancingClient();
        protected List<RemoteVoiceLink> cachedRemoteVoices = new List<RemoteVoiceLink>();

        /// <summary>A remote voice stream starts: it is cached, as the real connection keeps them.</summary>
        public void AddRemoteVoice(RemoteVoiceLink stream) => cachedRemoteVoices.Add(stream);

        protected virtual bool LinkSpeaker(Speaker speaker, RemoteVoiceLink remoteVoice) =>
            speaker != null && speaker.Link(remoteVoice);
    }
}

namespace Photon.Voice.PUN
{
    public partial class PunVoiceClient : Photon.Voice.Unity.VoiceConnection
    {
        public static PunVoiceClient Instance { get; private set; }
        private void Awake() { Instance = this; }
        private void OnDestroy() { if (Instance == this) Instance = null; }
    }
}
