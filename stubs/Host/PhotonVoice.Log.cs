// Stand-in for the parts of Photon Voice that the voice log and reconnect fixes patch: the voice
// logger, the voice connection's client-state callback and the microphone recorder. No audio.
using Photon.Realtime;
using UnityEngine;

namespace Photon.Voice
{
    public enum LogLevel { Error, Warning, Info }
}

namespace Photon.Voice.Unity
{
    /// <summary>Writes voice log lines to Unity's log, each built by formatting.</summary>
    public class VoiceLogger
    {
        public void Log(LogLevel level, string fmt, params object[] args)
        {
            // Throws FormatException when the text holds { or } that are not placeholders.
            string line = string.Format(fmt, args);
            if (level == LogLevel.Error) Debug.LogError(line);
            else if (level == LogLevel.Warning) Debug.LogWarning(line);
            else Debug.Log(line);
        }
    }

    /// <summary>The microphone, on the voice connection's object. Its voice goes to the room it was started in.</summary>
    public partial class Recorder : MonoBehaviour
    {
        public Room VoiceRoom { get; private set; }
        public bool IsRecording => VoiceRoom != null;

        public void RestartRecording() => VoiceRoom = GetComponent<VoiceConnection>().Client.CurrentRoom;
        public void StopRecording() => VoiceRoom = null;

        // On a join: starts recording unless it records already, even into a room since dropped.
        public void CheckAndAutoStart()
        {
            if (!IsRecording) RestartRecording();
        }
    }

    public partial class VoiceConnection
    {
        public VoiceConnection() => Client.StateChanged += OnVoiceStateChanged;

        // Leaving the room stops the recorder and a join starts it; a dropped connection does neither.
        protected virtual void OnVoiceStateChanged(ClientState fromState, ClientState toState)
        {
            var recorder = GetComponent<Recorder>();
            if (recorder == null) return;
            if (toState == ClientState.Leaving) recorder.StopRecording();
            else if (toState == ClientState.Joined) recorder.CheckAndAutoStart();
        }
    }
}
