// Stand-in for the "See who is talking" mod (XiaoLei_See_who_is_talking): a patch on the voice
// speaker shows the Photon name of the player whose voice it plays.
using BepInEx;
using Photon.Pun;
using Photon.Voice.Unity;

namespace See_who_is_talking
{
    [BepInPlugin("XiaoLei_See_who_is_talking", "See who is talking", "1.0.0")]
    public class TalkingPlugin : BaseUnityPlugin { }

    public static class SpeakerPatch
    {
        public static void Prefix(object __0)
        {
            var voice = (__0 as Speaker)?.RemoteVoice;
            if (voice != null) VoiceDisplayManager.SetSpeakingPlayer(PhotonNetwork.CurrentRoom?.GetPlayer(voice.PlayerId)?.NickName);
        }
    }

    public static class VoiceDisplayManager
    {
        public static string Shown;
        public static void SetSpeakingPlayer(string playerName) => Shown = playerName;
    }
}
