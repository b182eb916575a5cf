// Stand-in for Late Join+: its on switch (ModConfig.On) and the list of patches it shares with
// other plugins, published through AppDomain data with the choice made in its cfg for each.
using System;
using BepInEx;

namespace LateJoinPlus
{
    [BepInPlugin("brineno.repo.latejoinplus", "Late Join+", "1.0.0")]
    public class LateJoinPlusPlugin : BaseUnityPlugin
    {
        // Each: the other plugin, the game method both patch, the conflict's name.
        private static readonly string[][] Conflicts =
            { new[] { "brineno.repo.fixes", "RoundDirector.RequestExtractionPointActivationRPC", "ExtractionSoftlock" } };

        private void Awake()
        {
            Core.ModConfig.On = Config.Bind("General", "Enabled", true, "Late Join+ on.").Value;
            AppDomain.CurrentDomain.SetData("BrineNo.LJP.Conflicts", Conflicts);
            foreach (var c in Conflicts)
                AppDomain.CurrentDomain.SetData("BrineNo.LJP.Conflict." + c[2],
                    Config.Bind("Conflicts", c[2], "KeepMine", "KeepMine or KeepOther").Value);
        }
    }
}

namespace LateJoinPlus.Core
{
    public static class ModConfig
    {
        public static bool On { get; set; }
    }
}
