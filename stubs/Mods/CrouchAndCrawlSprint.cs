// Stand-in for the mod "CrouchAndCrawlSprint" (TechedCrayon413.CrouchAndCrawlSprint), which the guard
// in src/Compat.cs acts on: its plugin and its player controller postfix, which reads the game's
// PlayerCollisionStand and CameraCrouchPosition instances.
using BepInEx;

namespace CrouchAndCrawlSprint
{
    [BepInPlugin("TechedCrayon413.CrouchAndCrawlSprint", "CrouchAndCrawlSprint", "1.0.0")]
    public class Plugin : BaseUnityPlugin { }

    public static class Patch_PlayerController
    {
        // Runs after the game's controller update: crouched or crawling (no room to stand up), the
        // player moves at sprint speed.
        public static void Postfix(PlayerController __instance)
        {
            if (PlayerCollisionStand.instance.Blocked || CameraCrouchPosition.instance.Active)
                __instance.CrouchSpeed = __instance.SprintSpeed;
        }
    }
}
