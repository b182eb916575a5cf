using System;
using HarmonyLib;
using UnityEngine;

namespace REPOFixesPlus
{
    // Unity's "Setting linear/angular velocity of a kinematic body is not supported" warning
    // fires constantly and changes nothing in game, so that one warning is hidden before
    // BepInEx's Unity log source writes it out.
    internal static class LogNoiseFilter
    {
        private static int _hidden;

        internal static bool TryApply(HarmonyLib.Harmony harmony)
        {
            var unity = AccessTools.TypeByName("BepInEx.Logging.UnityLogSource");
            var m = unity != null
                ? AccessTools.Method(unity, "OnUnityLogMessageReceived")
                : null;
            if (m == null)
            {
                return false;
            }
            harmony.Patch(m, prefix: new HarmonyMethod(typeof(LogNoiseFilter), nameof(Prefix)));
            return true;
        }

        private static bool Prefix(string message, LogType type)
        {
            if (type != LogType.Warning
                || message == null
                || !message.StartsWith("Setting ", StringComparison.Ordinal)
                || !message.EndsWith("velocity of a kinematic body is not supported.",
                    StringComparison.Ordinal))
            {
                return true;
            }
            _hidden++;
            return false;
        }
    }
}
