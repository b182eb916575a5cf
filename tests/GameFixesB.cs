/*
 * Runs the connection-timeout, log-filter, enemy, extra-slot, extraction-point, voice, menu-slider
 * and pupil-size fixes through the game's own methods and checks both the resulting state and the
 * exact lines written to Run.Log. Each test starts with Run.Start, sometimes with settings text,
 * builds a scene with Run.Game and Run.Make, and advances time with World.Step, World.RunFor or
 * World.Run so that per-frame patches can act. Small helpers build the objects the game would
 * spawn: items named through PunManager, inventory slots, extraction points with views, voice
 * objects and streams, and menu sliders with profile buttons.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using Photon.Voice;
using Photon.Voice.PUN;
using Photon.Voice.Unity;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>The timeout and log-noise settings and the other game fixes, each run through the game's own methods.</summary>
public class GameFixesB
{
    /// <summary>
    /// Counts every captured line that contains the text anywhere, so a tagged or prefixed message
    /// still matches; each repeat of the same line adds one.
    /// </summary>
    private static int Count(string text) => Run.Log.Count(l => l.Contains(text));

    [Fact]
    public void ConnectionTimeoutRisesOnGameStartNeverLowersAndLogsOnce()
    {
        Run.Start(Run.Settings("Fixes.ConnectionTimeoutSeconds = 45"));
        Run.Game();
        // The voice peer exists before any room is joined, which is why the first step below must
        // leave its 10000 ms default untouched.
        var voice = Run.Make<PunVoiceClient>().Client.LoadBalancingPeer;
        World.Step(); // not connected: left alone
        Assert.Equal(10000, voice.DisconnectTimeout);

        // Joining a test room connects the game, and the GameDirector made after it starts the
        // game on the next step, which is when the timeout is applied.
        PhotonNetwork.JoinTestRoom(true);
        var game = PhotonNetwork.NetworkingClient.LoadBalancingPeer;
        // The game peer is raised to 60000 ms by hand, above the 45 s setting, so the asserts show
        // it is never lowered while the voice peer at its 10000 default is raised to 45000; both
        // get 10 resends.
        game.DisconnectTimeout = 60000;
        Run.Make<GameDirector>();
        World.Step();
        Assert.Equal((60000, 10), (game.DisconnectTimeout, game.SentCountAllowance));
        Assert.Equal((45000, 10), (voice.DisconnectTimeout, voice.SentCountAllowance));
        // A second GameDirector repeats the game start, yet the summary line must still appear
        // once, and it reports the game peer's 60 s rather than the 45 s setting.
        Run.Make<GameDirector>();
        World.Step();
        Assert.Equal(1, Count("[Connection timeout] Photon disconnect timeout set to 60s, resends to 10; voice chat 45s."));
    }

    [Fact]
    public void TimeoutOutside10To60IsClampedAnd10LeavesThePatchOut()
    {
        // Each tuple is setting, expected timeout in ms and expected resends: 99 is clamped down
        // to 60 s with 10 resends, while 10 leaves the peer at its 10000 ms and 7 resends, so the
        // patch stays out.
        foreach (var (set, timeout, resends) in new[] { ("99", 60000, 10), ("10", 10000, 7) })
        {
            Run.Start(Run.Settings("Fixes.ConnectionTimeoutSeconds = " + set));
            Run.Game(true);
            World.Step();
            var peer = PhotonNetwork.NetworkingClient.LoadBalancingPeer;
            Assert.Equal((timeout, resends), (peer.DisconnectTimeout, peer.SentCountAllowance));
        }
    }

    [Fact]
    public void KinematicVelocityWarningIsDroppedOtherLinesPass()
    {
        Run.Start();
        // Only the linear and angular Warning lines are expected to vanish; an unrelated kinematic
        // warning and the same text at Info level must pass with their level prefixes.
        const string noise = "Setting linear velocity of a kinematic body is not supported.";
        Debug.LogWarning(noise);
        Debug.LogWarning("Setting angular velocity of a kinematic body is not supported.");
        Debug.LogWarning("A kinematic body moved.");
        Debug.Log(noise);
        // Both dropped warnings start with "Setting", so one prefix check covers them.
        Assert.DoesNotContain(Run.Log, l => l.StartsWith("[Warning:Unity Log] Setting"));
        Assert.Contains("[Warning:Unity Log] A kinematic body moved.", Run.Log);
        Assert.Contains("[Info:Unity Log] " + noise, Run.Log);
    }

    [Fact]
    public void EnemiesWhosePlayerOrParentLeftStopInsteadOfThrowing()
    {
        Run.Start();
        Run.Game(true, true, 2);
        // Player 2's avatar is both the tumbler's chase target and an entry in the walker's
        // suck-in list.
        var gone = Run.Player(2);
        var tumbler = Tumbler(EnemyTumbler.State.Chase, gone);
        var walker = Run.Make<SlowWalkerAttack>();
        walker.suckInList.Add(gone);
        var mouth = Run.Make<EnemySlowMouthAttached>();
        mouth.enemySlowMouth = Run.Make<EnemySlowMouth>();
        var jaw = mouth.otherTopJawTransform = new GameObject("Jaw").transform;
        var parent = mouth.localParentTransform = new GameObject("Parent").transform;
        // Destroying the player and the mouth's EnemySlowMouth before any step leaves all three
        // enemies holding dead references.
        Object.Destroy(gone.gameObject);
        Object.Destroy(mouth.enemySlowMouth.gameObject);

        World.Step();
        // Called directly rather than through a step; the MissingReferenceException it hits on the
        // destroyed player must be suppressed and counted, not logged as an error.
        walker.SuckInListPlayerUpdate();
        Assert.Equal(EnemyTumbler.State.Roam, tumbler.currentState);
        // The tumbler whose target left drops from Chase to Roam instead of chasing a destroyed
        // avatar.
        Assert.True(Run.Logged("it stopped chasing (Chase -> Roam)"));
        // Unity's bool conversion is false for destroyed objects, so this shows the attached
        // mouth, its jaw and its parent transform were all destroyed.
        Assert.True(!mouth && !jaw && !parent);
        Assert.True(Run.Logged("Removed a Spewer mouth"));
        Assert.True(Run.Logged("Suppressed exception in SlowWalkerAttack.SuckInListPlayerUpdate (1 so far): MissingReferenceException"));
        // No line may start with "[Error", so none of the three enemies reached the log with an
        // exception.
        Assert.DoesNotContain(Run.Log, l => l.StartsWith("[Error"));
    }

    [Fact]
    public void TumblerThrownAfterStunIsDeactivatedByTheHostOnly()
    {
        Run.Start();
        Run.Game(true, false, 2);
        var gone = Run.Player(2);
        var tumbler = Tumbler(EnemyTumbler.State.StunThrown, gone);
        Object.Destroy(gone.gameObject);
        // This client is not the host, so the step must leave the StunThrown tumbler alone.
        World.Step();
        Assert.Equal(EnemyTumbler.State.StunThrown, tumbler.currentState);
        // Setting the master client to actor 1 makes this client the host, and the next step
        // deactivates the tumbler.
        PhotonNetwork.CurrentRoom.MasterClientId = 1;
        World.Step();
        Assert.Equal(EnemyTumbler.State.Deactivate, tumbler.currentState);
    }

    private static EnemyTumbler Tumbler(EnemyTumbler.State state, PlayerAvatar target)
    {
        // The state and target are set directly, so the tumbler starts mid-behaviour without going
        // through the game's own transitions.
        var tumbler = Run.Make<EnemyTumbler>();
        tumbler.currentState = state;
        tumbler.targetPlayer = target;
        return tumbler;
    }

    [Fact]
    public void ExtraSlotItemsGoBackLocalWhenTheSlotExistsRemoteAfter4Seconds()
    {
        Run.Start();
        Run.Game(true, true, 2);
        var me = Run.Player(1);
        var you = Run.Player(2);
        // Index 3 is the fourth slot, so the gun is logged as slot 4; the drone at index 4 belongs
        // to the other player and shows up as slot 5 when put back.
        StatsManager.instance.PlayerInventoryUpdate(me.steamID, "Item Gun", 3);
        StatsManager.instance.PlayerInventoryUpdate(you.steamID, "Item Drone", 4);
        Assert.True(Run.Logged("[Extra slots] Remembering 'Item Gun' in slot 4."));
        // Ending the scene makes the remembered records available to items spawned afterwards.
        StatsManager.instance.StuffNeedingResetAtTheEndOfAScene();
        var gun = Spawn("Item Gun");
        var drone = Spawn("Item Drone");
        Run.Make<Inventory>();
        // No InventorySpot with index 3 exists yet, so after two seconds the gun must still be
        // waiting, unequipped.
        World.RunFor(2);
        Assert.False(gun.IsEquipped());

        // Once the slot exists the local player's gun is equipped on the next step, while the
        // remote player's drone waits two more seconds, about four since it spawned.
        Slot(3);
        World.Step();
        Assert.Equal((3, me.photonView.ViewID), (gun.equippedSpot, gun.equippedBy));
        Assert.False(drone.IsEquipped());
        World.RunFor(2);
        Assert.Equal((4, you.photonView.ViewID), (drone.equippedSpot, drone.equippedBy));
        Assert.True(Run.Logged("Put 'Item Drone' back in slot 5"));
    }

    [Fact]
    public void ExtraSlotsGiveUpAfter10SecondsClaimOncePerSceneAndForgetOnRunReset()
    {
        Run.Start();
        Run.Game(true, true);
        var stats = StatsManager.instance;
        stats.PlayerInventoryUpdate(Run.Player(1).steamID, "Item Gun", 3);
        Spawn("Item Gun");
        // 10.5 s passes the 10 s limit with no slot of index 3, so the gun stays in the truck and
        // the giving-up message is logged.
        World.RunFor(10.5f);
        Assert.True(Run.Logged("Slot 4 never appeared; leaving 'Item Gun' in the truck."));

        Run.Make<Inventory>();
        Slot(3);
        var again = Spawn("Item Gun"); // the record was taken this level
        World.Step();
        Assert.False(again.IsEquipped());
        // A new scene lets the record be claimed again, so the next gun is equipped; after
        // ResetAllStats and another scene end the record is gone and a new gun stays unequipped.
        stats.StuffNeedingResetAtTheEndOfAScene();
        var next = Spawn("Item Gun");
        World.Step();
        Assert.True(next.IsEquipped());
        stats.ResetAllStats();
        stats.StuffNeedingResetAtTheEndOfAScene();
        var afterReset = Spawn("Item Gun");
        World.Step();
        Assert.False(afterReset.IsEquipped());
    }

    // An item spawned next level: its name is set as the game does.
    private static ItemEquippable Spawn(string name)
    {
        var go = new GameObject(name);
        var view = go.AddComponent<PhotonView>();
        var attributes = go.AddComponent<ItemAttributes>();
        var equippable = go.AddComponent<ItemEquippable>();
        // The name goes through the game's own SetItemNameLOGIC with the new view's id, so any
        // patch on that method runs as it would for a real spawn.
        PunManager.instance.SetItemNameLOGIC(name, view.ViewID, attributes);
        return equippable;
    }

    /// <summary>
    /// Creates a bare inventory slot whose zero-based index is all the extra-slot code is given.
    /// </summary>
    private static void Slot(int index) => new GameObject("Slot").AddComponent<InventorySpot>().inventorySpotIndex = index;

    private static ExtractionPoint Point(ExtractionPoint.State state = ExtractionPoint.State.Idle)
    {
        // Each point gets its own PhotonView so Id can read a view id, and starts Idle unless told
        // otherwise.
        var point = Run.Make<ExtractionPoint>();
        point.gameObject.AddComponent<PhotonView>();
        point.currentState = state;
        return point;
    }

    /// <summary>
    /// Throws NullReferenceException when the component has no PhotonView.
    /// </summary>
    private static int Id(Component c) => c.GetComponent<PhotonView>().ViewID;

    [Fact]
    public void HostRefusesAPlayersRequestForAFinishedExtractionPointAndStartsAReadyOne()
    {
        Run.Start();
        // This PhotonView is used only to execute the RPC with a sender attached.
        var rpc = Run.Game(true, true, 2).AddComponent<PhotonView>();
        var done = Point(ExtractionPoint.State.Complete);
        var ready = Point();
        // The message names actor 2 as sender, so the request counts as coming from a player
        // rather than the host.
        var from = new PhotonMessageInfo(PhotonNetwork.CurrentRoom.GetPlayer(2), 0, rpc);
        rpc.Execute("RequestExtractionPointActivationRPC", new object[] { Id(done) }, from);
        // A refused request leaves the round with no active extraction point and the ready point
        // unlocked.
        Assert.False(RoundDirector.instance.extractionPointActive);
        Assert.False(ready.isLocked);
        Assert.True(Run.Logged($"Ignored a request to start extraction point {Id(done)} (requested by a player): it is Complete, not ready."));

        // The ready point is accepted and becomes Active, and the Complete one is then locked.
        rpc.Execute("RequestExtractionPointActivationRPC", new object[] { Id(ready) }, from);
        Assert.Equal(ExtractionPoint.State.Active, ready.currentState);
        Assert.True(done.isLocked);
    }

    [Fact]
    public void ExtractionCheckLogsALockedPointOnlyWhenIdleAndLetsClientsAndUnknownViewsPass()
    {
        Run.Start();
        Run.Game(true, true, 2);
        var round = RoundDirector.instance;
        var first = Point();
        var locked = Point();
        // Activating the first point as host starts it, so the next activation is refused while it
        // runs.
        round.ExtractionPointActivate(Id(first));
        round.ExtractionPointActivate(Id(locked)); // refused silently while one runs
        Assert.Equal(ExtractionPoint.State.Idle, locked.currentState);
        Assert.False(Run.Logged("Ignored a request"));
        // Clearing the flag by hand lets the locked point reach the readiness check while nothing
        // runs, the case in which the host's refusal is logged.
        round.extractionPointActive = false;
        round.ExtractionPointActivate(Id(locked));
        Assert.True(Run.Logged($"extraction point {Id(locked)} (host): it is locked, not ready."));

        Assert.Throws<System.NullReferenceException>(() => round.ExtractionPointActivate(987654)); // the game's own failure
        // With actor 2 as master this client is no longer host, so the check lets the call through
        // and even the locked point becomes Active.
        PhotonNetwork.CurrentRoom.MasterClientId = 2;
        round.ExtractionPointActivate(Id(locked));
        Assert.Equal(ExtractionPoint.State.Active, locked.currentState);
    }

    // A player's voice object: view (given id or a new one), speaker, voice chat.
    private static (PlayerVoiceChat chat, Speaker speaker) Voice(int actor, int id = 0)
    {
        var go = new GameObject("Voice " + actor);
        var view = go.AddComponent<PhotonView>();
        view.OwnerActorNr = actor;
        // Zero keeps the id the new PhotonView got; passing an id already in use creates a second
        // object with the same view id.
        if (id != 0) view.ViewID = id;
        var speaker = go.AddComponent<Speaker>();
        return (go.AddComponent<PlayerVoiceChat>(), speaker);
    }

    private static RemoteVoiceLink Stream(PlayerVoiceChat chat, int actor, int voiceId) =>
        new RemoteVoiceLink(new VoiceInfo { UserData = chat.photonView.ViewID }, actor, voiceId);

    // The voice connection hands a stream to a speaker.
    private static bool Link(Speaker speaker, RemoteVoiceLink stream) =>
        (bool)AccessTools.Method(typeof(VoiceConnection), "LinkSpeaker").Invoke(PunVoiceClient.Instance, new object[] { speaker, stream });

    // The player talks: a frame of their stream arrives every frame.
    private static void Talk(RemoteVoiceLink stream, float seconds)
    {
        // Decodes a one-sample frame, then steps 0.1 s, until the given game time has passed; 4.5
        // s gives about 45 frames.
        for (float end = Time.time + seconds; Time.time < end; World.Step(0.1f)) stream.Decode(new float[1]);
    }

    [Fact]
    public void NewStreamOfAPlayerReplacesTheOldAndAStuckSpeakerGetsTheNewestCachedStream()
    {
        Run.Start();
        Run.Game(true, false, 2);
        var client = Run.Make<PunVoiceClient>();
        var (chat, speaker) = Voice(2);
        // Linking a second stream with a new voice id to the same speaker also succeeds and
        // replaces the first one.
        Assert.True(Link(speaker, Stream(chat, 2, 1)));
        var fresh = Stream(chat, 2, 2);
        Assert.True(Link(speaker, fresh));
        Assert.Same(fresh, speaker.RemoteVoice);
        Assert.True(Run.Logged("player2 restarted their voice stream before the old one ended"));

        var newest = Stream(chat, 2, 3);
        // The newest stream is only added to the client, not linked, so the speaker stays on the
        // older one.
        client.AddRemoteVoice(newest);
        chat.isTalking = true;
        // With the player marked talking, 3.5 s is not yet enough for the stuck-speaker check,
        // while one more second is, and the newest stream is linked.
        World.RunFor(3.5f);
        Assert.Same(fresh, speaker.RemoteVoice);
        World.RunFor(1f);
        Assert.Same(newest, speaker.RemoteVoice);
        Assert.True(Run.Logged("player2 was talking but you couldn't hear them; linked their current voice stream."));
    }

    [Fact]
    public void ArrivingVoiceThatDoesNotPlayIsRestartedAtMostOnceIn20Seconds()
    {
        Run.Start();
        Run.Game(true, true, 2);
        Run.Make<PunVoiceClient>();
        var (chat, speaker) = Voice(2);
        var stream = Stream(chat, 2, 1);
        Link(speaker, stream);
        chat.isTalking = true;
        // Stall stops playback while frames keep arriving; 4.5 s of talking is enough for the
        // first restart.
        speaker.Stall();
        Talk(stream, 4.5f);
        Assert.True(speaker.IsPlaying);
        // A second stall at about 4.5 s is within 20 s of the first restart, so 10 s more talking
        // brings no restart; 12 s later the 20 s are over and the second restart gives exactly two
        // messages.
        speaker.Stall();
        Talk(stream, 10f);
        Assert.False(speaker.IsPlaying);
        Talk(stream, 12f);
        Assert.True(speaker.IsPlaying);
        Assert.Equal(2, Count("player2's voice was arriving but not playing; restarted their voice playback."));
    }

    [Fact]
    public void OwnVoiceFromBeforeARejoinIsThrownAwayAndASecondCopyOfAPlayersVoiceIsKept()
    {
        Run.Start();
        var game = Run.Game(true, true, 2);
        var old = Voice(1).chat;
        World.Step();
        Assert.Same(old, PlayerVoiceChat.instance);
        PhotonNetwork.JoinTestRoom(true, 2).Name = "room 2"; // dropped out and joined again
        // The room now has a different name, so the old local voice object belongs to the previous
        // room; after the level-start step it must be destroyed and a fresh one becomes the
        // instance.
        game.AddComponent<NetworkManager>();
        World.Step(); // level start
        Assert.True(!old);
        var mine = Voice(1).chat;
        World.Step();
        Assert.Same(mine, PlayerVoiceChat.instance);
        Assert.True(Run.Logged("Your voice from before you rejoined was still loaded"));

        // The second voice object for player 2 reuses the first one's view id; the newer copy must
        // survive and the duplicate is logged.
        int id = Voice(2).chat.photonView.ViewID;
        var copy = Voice(2, id).chat;
        Assert.True(copy);
        Assert.True(Run.Logged($"player2's voice object arrived twice (voice {id}); kept the new copy."));
    }

    [Fact]
    public void CharacterWhoseVoiceObjectWasDestroyedWaitsAndIsRelinkedToTheCurrentOne()
    {
        Run.Start();
        Run.Game(true, true, 3);
        var avatar = Run.Player(3);
        var old = Voice(3).chat;
        avatar.UpdateMyPlayerVoiceChat(old.photonView.ViewID);
        // Destroying the voice object the avatar was linked to leaves it unlinked and waiting
        // after World.Run(3).
        Object.Destroy(old.gameObject);
        World.Run(3);
        Assert.False(avatar.voiceChatFetched);
        // A new voice object for actor 3 appears, and within World.Run(30) the avatar and it are
        // linked both ways without any error.
        var current = Voice(3).chat;
        World.Run(30);
        Assert.Same(current, avatar.voiceChat);
        Assert.Same(avatar, current.playerAvatar);
        Assert.True(avatar.voiceChatFetched);
        Assert.True(Run.Logged("player3's character lost its voice object (it was thrown away); linked it to their current one."));
        Assert.DoesNotContain(Run.Log, l => l.StartsWith("[Error"));
    }

    // A pause-menu slider with its pointer, pressed just past the end of its bar.
    private static MenuSlider Slider(Transform row, bool micGain)
    {
        var go = new GameObject("Slider");
        go.transform.SetParent(row);
        var slider = go.AddComponent<MenuSlider>();
        if (micGain) go.AddComponent<MenuSliderPlayerMicGain>();
        slider.barPointer = new GameObject("Pointer").transform;
        slider.barPointer.SetParent(go.transform);
        slider.mouseDown = true;
        // The press is set directly, mouse held with mouseX at 1.05, so the next step sees it
        // without any input.
        slider.mouseX = 1.05f;
        return slider;
    }

    private static MenuElementHover ProfileButton<T>(Transform parent) where T : Component
    {
        // Named "Steam" and given the button component T, then a hover component whose isHovering
        // the tests set to put the pointer over the button.
        var go = new GameObject("Steam");
        go.transform.SetParent(parent);
        go.AddComponent<T>();
        return go.AddComponent<MenuElementHover>();
    }

    [Fact]
    public void ClickOnAPlayersProfileButtonLeavesTheirVoiceSliderAndHidesItsPointer()
    {
        Run.Start();
        var row = Run.Make<MenuPlayerListed>().transform;
        var slider = Slider(row, true);
        // The hovered profile button is in the same row as the mic-gain slider, so the press is
        // the button's: the slider stays at 0.5 and its pointer is hidden at x -999.
        ProfileButton<MenuPlayerListedSteam>(row).isHovering = true;
        World.Step();
        Assert.Equal(0.5f, slider.currentValue);
        Assert.False(slider.barPointer.gameObject.activeSelf);
        Assert.Equal(-999f, slider.barPointer.localPosition.x);
    }

    [Fact]
    public void SliderWithoutMicGainOrProfileButtonNotHoveredMovesAsBefore()
    {
        Run.Start();
        var row = Run.Make<MenuPlayerListed>().transform;
        // This slider has no mic-gain component, so the hovered profile button beside it does not
        // stop it.
        var other = Slider(row, false);
        ProfileButton<MenuPlayerListedSteam>(row).isHovering = true;
        // This one has mic gain and a profile button of another type under it that is never
        // hovered; both sliders move to 2.
        var voice = Slider(new GameObject("Row 2").transform, true);
        ProfileButton<MenuElementSliderPlayerMicGainSteam>(voice.transform);
        World.Step();
        Assert.Equal((2f, 2f), (other.currentValue, voice.currentValue));
    }

    [Fact]
    public void PupilSizeSendsGoOutAtMostEveryTenthSecondHeldOnesGetNaNOneReportAMinute()
    {
        Run.Start();
        Run.Game(true, true, 2);
        var me = Run.Player(1);
        // Counts sent messages whose data array starts with the RPC name, one per
        // OverridePupilSizeRPC send.
        int Sends() => PhotonNetwork.Sent.Count(m => m.Data is object[] d && Equals(d[0], "OverridePupilSizeRPC"));
        var at = new List<float>();
        void Frames(int n)
        {
            // Each 0.02 s frame calls the activate method once, and a frame that sends nothing
            // must leave the network time NaN, marking the call as held.
            for (int i = 0; i < n; i++, World.Step(0.02f))
            {
                int before = Sends();
                me.OverridePupilSizeActivate(1.5f, 1, 0.5f);
                if (Sends() > before) at.Add(Time.time);
                else Assert.True(float.IsNaN(me.overridePupilNetworkTime));
            }
        }
        Frames(100);
        // 100 frames of 0.02 s span 2 s, so one send per 0.1 s gives about 20; 18 to 21 allows for
        // where the first send lands.
        Assert.InRange(at.Count, 18, 21);
        // Neighbouring send times are paired; 0.099 leaves room for float rounding.
        Assert.All(at.Zip(at.Skip(1)), p => Assert.True(p.Second - p.First >= 0.099f));
        Assert.Equal(1, Count("Pupil size messages: held back"));
        // After 59 s more in 1 s steps the minute is over, so 10 frames with held calls give a
        // second report.
        World.RunFor(59, 1f);
        Frames(10);
        Assert.Equal(2, Count("Pupil size messages: held back"));
    }
}
