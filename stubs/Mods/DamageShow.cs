// Stand-in for the mod "XH DamageShow & EnemyHealthBar" (com.XhPlugin.Repo_Mod), which the guard in
// src/Compat.cs acts on: its plugin and, in the same assembly, the static flag that keeps its
// welcome popup from showing again.
using BepInEx;

namespace REPO_MOD
{
    [BepInPlugin("com.XhPlugin.Repo_Mod", "XH DamageShow & EnemyHealthBar", "1.0.0")]
    public class Plugin : BaseUnityPlugin { }

    public static class ExtractionPoint_Patches
    {
        public static bool once;
    }
}
