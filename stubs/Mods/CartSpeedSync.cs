// Stand-in for the mod "CartSpeedSync" (discjenny.CartSpeedSync), which the guard in src/Compat.cs
// acts on: its plugin and the cart steer postfix that pushes velocity onto the cart.
using BepInEx;

namespace CartSpeedSync
{
    [BepInPlugin("discjenny.CartSpeedSync", "CartSpeedSync", "1.0.0")]
    public class Plugin : BaseUnityPlugin { }

    public static class PhysGrabCartPatches
    {
        // Runs after the game's cart steering: the cart is pushed to the speed of the player pulling it.
        public static void CartSteerPostfix(PhysGrabCart __instance) => __instance.rb.velocity *= 1.5f;
    }
}
