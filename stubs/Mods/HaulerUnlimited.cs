// Stand-in for the mod "Hauler - Unlimited Storage" (repo.hauler.unlimited), which the guard in
// src/Compat.cs acts on: only its plugin (the guard patches the game's ItemValuableBox).
using BepInEx;

namespace HaulerUnlimited
{
    [BepInPlugin("repo.hauler.unlimited", "Hauler - Unlimited Storage", "1.0.0")]
    public class Plugin : BaseUnityPlugin { }
}
