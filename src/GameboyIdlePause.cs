/*
 * When the handheld emulator mod is loaded and has every member this code expects, TryApply
 * patches a prefix onto its host tick method. While this machine is the host and the controller
 * actor number is 0, the prefix skips the tick. When entering the pause it flushes the save,
 * blanks the screen, and sends a blank frame to other players. It then sends a status update once
 * per second. _pausedEmulator makes the entering steps run once for each emulator instance, and
 * any controller or authority change clears it.
 */
using System;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace REPOFixesPlus;

/// <summary>
/// Keeps the Game Boy emulator from running when nobody is controlling it.
/// </summary>
internal static class GameboyIdlePause
{
    private const byte FrameSyncEventCode = 192;

    /// <summary>
    /// Length of BlackFrame, and so of the frame sent on every pause.
    /// </summary>
    private const int PackedFrameBytes = 5760;

    private static System.Reflection.FieldInfo _hostEmulatorField;
    private static System.Reflection.FieldInfo _controllerField;
    private static System.Reflection.FieldInfo _lastPackedFrameField;
    private static System.Reflection.FieldInfo _broadcastFrameIdField;
    private static System.Reflection.MethodInfo _hasHostAuthority;
    private static System.Reflection.MethodInfo _broadcastStatus;
    private static System.Reflection.MethodInfo _clearDisplay;
    private static System.Reflection.MethodInfo _flushSave;
    /// <summary>
    /// The emulator instance last paused; comparing by reference means a new emulator instance is
    /// paused anew.
    /// </summary>
    private static object _pausedEmulator;
    /// <summary>
    /// Unscaled time after which the next status update may be sent.
    /// </summary>
    private static double _nextStatus;

    /// <summary>
    /// Built once and reused for every pause; every byte is 0xFF.
    /// </summary>
    private static readonly byte[] BlackFrame = CreateBlackFrame();

    private static byte[] CreateBlackFrame()
    {
        var frame = new byte[PackedFrameBytes];
        for (var i = 0; i < frame.Length; i++)
        {
            frame[i] = 0xFF;
        }
        return frame;
    }

    internal static bool TryApply(HarmonyLib.Harmony harmony)
    {
        // The type is looked up only when the mod's plugin is loaded; otherwise it is null and
        // nothing is patched.
        var type = Plugin.ModLoaded("com.empress.gameboy")
            ? AccessTools.TypeByName("EmpressGameboy.EmpressGameboyRuntime")
            : null;
        if (type is null)
        {
            return false;
        }

        var method = AccessTools.Method(type, "TickHostEmulator");
        var emulatorField = AccessTools.Field(type, "_hostEmulator");
        var controllerField = AccessTools.Field(type, "_controllerActorNumber");

        // Every member of the Game Boy mod is looked up by name; the patch is skipped if any is missing.
        var lastFrameField = AccessTools.Field(type, "_lastPackedFrame");
        var frameIdField = AccessTools.Field(type, "_broadcastFrameId");
        var hostAuthority = AccessTools.Method(type, "HasHostAuthority");
        // Overloads are pinned by parameter types, so a changed signature gives null here and the
        // check below rejects it.
        var broadcastStatus = AccessTools.Method(type, "BroadcastStatus", new[] { typeof(bool) });
        var clearDisplay = AccessTools.Method(type, "ClearDisplayTexture", new[] { typeof(Color32) });
        var flushSave = emulatorField is not null
            ? AccessTools.Method(emulatorField.FieldType, "FlushSave")
            : null;

        // Field types are checked as well as presence, so the casts made later in Prefix and
        // EnterPause match the real types.
        if (method is null || emulatorField is null || controllerField?.FieldType != typeof(int) ||
            lastFrameField?.FieldType != typeof(byte[]) ||
            frameIdField?.FieldType != typeof(int) || hostAuthority is null ||
            broadcastStatus is null || clearDisplay is null || flushSave is null)
        {
            Plugin.Log.LogWarning("[Gameboy idle pause] Empress Gameboy is installed but doesn't have the expected internals (different version?); leaving it alone.");
            return false;
        }

        // The handles are stored only after every check has passed, so Prefix never runs with a
        // partial set.
        _hostEmulatorField = emulatorField;
        _controllerField = controllerField;
        _lastPackedFrameField = lastFrameField;
        _broadcastFrameIdField = frameIdField;
        _hasHostAuthority = hostAuthority;
        _broadcastStatus = broadcastStatus;
        _clearDisplay = clearDisplay;
        _flushSave = flushSave;
        // Applied by hand rather than by attribute, since the target type exists only when the
        // other mod is loaded.
        harmony.Patch(method, prefix: new HarmonyMethod(typeof(GameboyIdlePause), nameof(Prefix)));
        return true;
    }

    /// <summary>
    /// Returning false skips TickHostEmulator for that frame; returning true lets it run.
    /// </summary>
    private static bool Prefix(object __instance)
    {
        try
        {
            var emulator = _hostEmulatorField.GetValue(__instance);
            // Without an emulator or host authority the tick runs, and the paused marker is
            // cleared.
            if (emulator is null || !(bool)_hasHostAuthority.Invoke(__instance, null))
            {
                _pausedEmulator = null;
                return true;
            }

            // A nonzero controller lets the tick run and clears the marker, so the next idle spell
            // flushes and blanks again.
            if ((int)_controllerField.GetValue(__instance) != 0)
            {
                _pausedEmulator = null;
                return true;
            }

            if (!ReferenceEquals(_pausedEmulator, emulator))
            {
                _pausedEmulator = emulator;
                EnterPause(__instance, emulator);
            }

            // While paused, the status is still sent once per second.
            var now = Time.unscaledTimeAsDouble;
            // Example: a pause at t = 5.2 s sends a status at once and sets the next time to 6.2
            // s; ticks before then send nothing.
            if (now >= _nextStatus)
            {
                _nextStatus = now + 1d;
                _broadcastStatus.Invoke(__instance, new object[] { false });
            }
            return false;
        }
        catch (Exception e)
        {
            Suppressed.Report("Gameboy idle pause", e);
            // On any error the tick is allowed to run, leaving the emulator unpaused.
            return true;
        }
    }

    private static void EnterPause(object runtime, object emulator)
    {
        _flushSave.Invoke(emulator, null); // Preserve SRAM while the machine is halted.
        _clearDisplay.Invoke(runtime, new object[] { new Color32(0, 0, 0, 255) });
        // The last packed frame is cleared on the runtime as well as the screen being blanked.
        _lastPackedFrameField.SetValue(runtime, null);
        if (PhotonNetwork.InRoom)
        {
            // The frame id is increased and written back before sending, so the blank frame
            // carries a newer id than the last frame sent.
            var frameId = (int)_broadcastFrameIdField.GetValue(runtime) + 1;
            _broadcastFrameIdField.SetValue(runtime, frameId);
            // Send a blank frame so the other players' screens go dark as well.
            PhotonNetwork.RaiseEvent(FrameSyncEventCode, new object[] { frameId, BlackFrame },
                new RaiseEventOptions { Receivers = ReceiverGroup.Others },
                ExitGames.Client.Photon.SendOptions.SendReliable);
        }
        Plugin.Log.LogInfo("[Gameboy idle pause] Nobody is playing; Game Boy paused and screen blanked.");
    }
}
