using HarmonyLib;
using UnityEngine;

namespace REPOFixesPlus
{
    // In the pause menu, a player's voice slider reacted to the mouse a little past its end,
    // where that player's profile button sits, so clicking the profile button turned that
    // player's voice up to 200%. Only the player voice sliders are skipped while the profile
    // button is hovered; the master volume and other menus keep the game's own behaviour.
    internal static class ProfileButtonVolumeFix
    {
        private static readonly AccessTools.FieldRef<MenuElementHover, bool> IsHovering =
            AccessTools.FieldRefAccess<MenuElementHover, bool>("isHovering");

        private static bool Hovered(Component button)
        {
            if (button == null || !button.gameObject.activeInHierarchy) return false;
            var hover = button.GetComponent<MenuElementHover>();
            return hover != null && IsHovering(hover);
        }

        private static bool OnProfileButton(MenuSlider slider)
        {
            // The profile button under the slider itself keeps its own hover.
            if (Hovered(slider.GetComponentInChildren<MenuElementSliderPlayerMicGainSteam>()))
                return true;
            // Otherwise check the profile button in the player's row the slider belongs to.
            var listed = slider.GetComponentInParent<MenuPlayerListed>();
            return listed != null && Hovered(listed.GetComponentInChildren<MenuPlayerListedSteam>());
        }

        // Skips the slider's pointer handling while a player voice slider's profile button is
        // hovered, and parks and hides the bar pointer so it doesn't stay drawn.
        [HarmonyPatch(typeof(MenuSlider), "PointerLogic")]
        internal static class PointerPatch
        {
            private static bool Prefix(MenuSlider __instance)
            {
                if (__instance.GetComponent<MenuSliderPlayerMicGain>() == null ||
                    !OnProfileButton(__instance))
                    return true;
                var pointer = __instance.barPointer;
                if (pointer != null && pointer.gameObject.activeSelf)
                {
                    pointer.localPosition = new Vector3(-999f, pointer.localPosition.y,
                        pointer.localPosition.z);
                    pointer.gameObject.SetActive(false);
                }
                return false;
            }
        }
    }
}
