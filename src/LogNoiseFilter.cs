/*
 * Hides one repeated physics warning by prefixing the log source that forwards Unity log messages,
 * which is found by type name. Returning false drops a message only when it is a warning that
 * starts with "Setting " and ends with the kinematic-body velocity text. Everything else passes
 * through.
 */
using HarmonyLib;
using UnityEngine;

namespace REPOFixesPlus;

internal static class LogNoiseFilter
{
    private static int _hidden;

    internal static bool TryApply(Harmony harmony)
    {
        var unity = AccessTools.TypeByName("BepInEx.Logging.UnityLogSource");
        var handler = unity != null
            ? AccessTools.Method(unity, "OnUnityLogMessageReceived")
            : null;
        if (handler == null) return false;

        harmony.Patch(handler, prefix: new HarmonyMethod(typeof(LogNoiseFilter), nameof(Prefix)));
        return true;
    }

    private static bool Prefix(string message, LogType type)
    {
        if (type != LogType.Warning || message == null)
            return true;
        if (!message.StartsWith("Setting ", System.StringComparison.Ordinal)
            || !message.EndsWith("velocity of a kinematic body is not supported.", System.StringComparison.Ordinal))
            return true;

        _hidden++;
        return false;
    }
}
