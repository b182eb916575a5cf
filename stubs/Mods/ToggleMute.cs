// Stand-in for the mod "Toggle Mute" (soundedsquash.togglemute), which two guards in src/Compat.cs
// act on: its own mute state flipped by its key in a voice chat postfix, and the MUTED text it
// clones beside the energy display when the HUD canvas wakes.
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace MuteToggle
{
    [BepInPlugin("soundedsquash.togglemute", "Toggle Mute", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake() => Settings.IsToggleMuteModEnabled = Config.Bind("General", "Enabled", true, "");
    }

    public static class Settings
    {
        // true: talking, false: muted
        public static bool MuteToggleState { get; set; } = true;
        public static GameObject ChatGameObject { get; set; }
        public static ConfigEntry<bool> IsToggleMuteModEnabled { get; set; }
    }
}

namespace MuteToggle.Patches
{
    public static class PlayerVoiceChatPatches
    {
        // Runs after the game's voice chat update; on the local player's, its key flips its own state
        // while the chat is closed.
        public static void PlayerVoiceChatUpdatePostfix(PlayerVoiceChat __instance, bool isLocal)
        {
            var chat = Settings.ChatGameObject;
            if (Settings.IsToggleMuteModEnabled.Value && isLocal && (chat == null || !chat.activeSelf) && SemiFunc.InputDown(InputKey.ToggleMute))
                Settings.MuteToggleState = !Settings.MuteToggleState;
        }
    }

    public static class HUDCanvasPatches
    {
        // Runs after the HUD canvas wakes: keeps the chat text and clones the energy text as "MutedText".
        public static void HUDCanvasAwakePostfix()
        {
            Settings.ChatGameObject = GameObject.Find("UI/HUD/HUD Canvas/HUD/Chat/Chat Text");
            var energy = GameObject.Find("EnergyMax");
            if (energy == null)
            {
                Debug.LogError("Could not find text to clone");
                return;
            }
            new GameObject("MutedText").transform.SetParent(energy.transform.parent);
        }
    }
}
