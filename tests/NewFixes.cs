/*
 * Checks four things: voice log lines that contain braces, the microphone restart after the voice
 * client reconnects, how the inventory slot row is numbered and spaced, and what happens when a
 * layout field lookup returns nothing. State drives the voice client's room and state. Slots
 * builds an InventoryUI with n spots through Traverse and steps the world once so the layout code
 * runs.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Photon.Realtime;
using Photon.Voice;
using Photon.Voice.PUN;
using Photon.Voice.Unity;
using TMPro;
using UnityEngine;
using Xunit;

namespace Tests;

public class NewFixes
{
    [Fact]
    public void AVoiceLogLineWithBracesIsWrittenAsItIs()
    {
        Run.Start();
        // A message with braces and no arguments must come out unchanged. The next call shows that
        // placeholders are still filled when arguments are given.
        new VoiceLogger().Log(LogLevel.Error, "[PV] decode failed: {\"frame\": 3}");
        new VoiceLogger().Log(LogLevel.Info, "[PV] {0} joined", "voice 7");
        Assert.True(Run.Logged("[PV] decode failed: {\"frame\": 3}"));
        Assert.True(Run.Logged("[PV] voice 7 joined"));
    }

    private static void State(VoiceConnection voice, ClientState state, Room room = null)
    {
        // The room is set before the state change so that code reacting to Joined sees the new
        // room. Passing null keeps the current room.
        if (room != null) voice.Client.CurrentRoom = room;
        voice.Client.ChangeState(state);
    }

    [Fact]
    public void AfterTheVoiceConnectionDropsAndComesBackTheMicrophoneIsRestartedOnce()
    {
        Run.Start();
        var voice = Run.Make<PunVoiceClient>();
        var mic = voice.gameObject.AddComponent<Recorder>();
        var first = new Room("room");
        State(voice, ClientState.Joined, first);
        Assert.Same(first, mic.VoiceRoom);
        Assert.False(Run.Logged("restarted your microphone"));

        // The client drops on a timeout and then joins a new room. The second Joined call, with no
        // new room, checks that the restart message is written only once.
        voice.Client.DisconnectedCause = DisconnectCause.ClientTimeout;
        State(voice, ClientState.Disconnected);
        var again = new Room("room");
        State(voice, ClientState.Joined, again);
        State(voice, ClientState.Joined);
        Assert.Same(again, mic.VoiceRoom);
        Assert.Single(Run.Log, l => l.Contains("[Voice fix] Your voice chat dropped and reconnected by itself; restarted your microphone"));
    }

    private static InventorySpot[] Slots(int n)
    {
        // Traverse writes InventoryUI's private fields. slotPositionsX is all zeros and
        // slotCenterX is 100, so after World.Step the spot positions come from the layout code.
        var ui = Traverse.Create(Run.Make<InventoryUI>());
        var spots = Enumerable.Range(0, n).Select(i =>
        {
            var spot = Run.Make<InventorySpot>();
            spot.inventorySpotIndex = i;
            return spot;
        }).ToArray();
        ui.Field("inventorySpots").SetValue(spots);
        ui.Field("bindingLabels").SetValue(spots.Select(s => s.gameObject.AddComponent<TextMeshProUGUI>()).ToArray());
        ui.Field("slotPositionsX").SetValue(new float[n]);
        ui.Field("slotCenterX").SetValue(100f);
        World.Step();
        return spots;
    }

    [Fact]
    public void AddedSlotsShowTheirOwnNumberAndAllSitInOneEvenRow()
    {
        Run.Start();
        var spots = Slots(5);
        Assert.Equal(new[] { "1", "2", "3", "4", "5" }, spots.Select(s => s.GetComponent<TextMeshProUGUI>().text));
        // The five slots are 40 apart and centred on 100. The first sits at 100 − 2·40 = 20 and
        // the last at 100 + 2·40 = 180.
        Assert.Equal(new[] { 20f, 60f, 100f, 140f, 180f }, spots.Select(s => s.transform.localPosition.x));
    }

    /// <summary>
    /// This Harmony prefix makes AccessTools.Field return null for InventoryUI.slotCenterX.
    /// Returning false skips the original method. Any other lookup returns true and runs normally.
    /// </summary>
    private static bool NoSlotCenterX(Type type, string name, ref FieldInfo __result)
    {
        if (type != typeof(InventoryUI) || name != "slotCenterX") return true;
        __result = null;
        return false;
    }

    [Fact]
    public void WithAnInventoryUIFieldMissingTheRowIsLeftAsTheGameLaidItOutWithOneWarning()
    {
        Run.Start();
        new Harmony("tests").Patch(AccessTools.Method(typeof(AccessTools), nameof(AccessTools.Field), new[] { typeof(Type), typeof(string) }),
            prefix: new HarmonyMethod(typeof(NewFixes), nameof(NoSlotCenterX)));
        var spots = Slots(5);
        // With the field lookup failing, the first three slots stay at 60, 100 and 140 and the two
        // added ones stay at 0. Exactly one warning is logged.
        Assert.Equal(new[] { 60f, 100f, 140f, 0f, 0f }, spots.Select(s => s.transform.localPosition.x));
        Assert.Single(Run.Log, l => l.Contains("[Warning:") && l.Contains("[ExtraSlotRowFix] InventoryUI's layout fields were not found"));
    }
}
