// Stand-in for the SoloHUD mod (com.solo.repo.solohud): its minimap keeps the game's map switched on.
using BepInEx;

namespace SoloHUD
{
    [BepInPlugin("com.solo.repo.solohud", "SoloHUD", "1.0.0")]
    public class SoloHudPlugin : BaseUnityPlugin
    {
        private void Update() { if (Map.Instance) Map.Instance.Active = true; }
    }
}
