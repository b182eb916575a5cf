/*
 * xUnit tests that drive the game's own methods through the fixes. Each test starts the harness
 * with Run.Start (Lobby does so too), often sets up a room with Run.Game, builds components, and
 * then calls methods, advances time with World.Step or World.RunFor, or delivers RPCs. Results are
 * read from component fields, from the messages recorded in PhotonNetwork.Sent and from log lines.
 * A handled failure shows up as a "Suppressed exception in" log line naming its site, which
 * Swallowed checks; an unhandled one comes back from Call or Rpc as the exception object, so tests
 * can tell the two apart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests;

/// <summary>Game fixes (enemy trackers, grab beam, revive item, join retry, level teardown): each runs the game's own method on the situation it fixes.</summary>
public class GameFixesA
{
    /// <summary>
    /// The site is followed by a space in the searched text, so the match ends at the site name.
    /// </summary>
    private static bool Swallowed(string site) => Run.Logged("Suppressed exception in " + site + " ");
    /// <summary>
    /// Tests assert this is false to show that no error reached Unity's log.
    /// </summary>
    private static bool UnityError() => Run.Logged("[Error:Unity Log]");

    /// <summary>
    /// Keeps only RPC messages, drops the 4-character "RPC:" prefix and appends the first data
    /// element; for example, Kind "RPC:Others" with data[0] "PhysGrabBeamActivateRPC" gives "Others
    /// PhysGrabBeamActivateRPC", as asserted in the grab beam test.
    /// </summary>
    private static List<string> Rpcs() => PhotonNetwork.Sent.Where(m => m.Kind.StartsWith("RPC:"))
        .Select(m => m.Kind.Substring(4) + " " + ((object[])m.Data)[0]).ToList();

    /// <summary>Calls a (private) game method; returns what it threw.</summary>
    private static Exception Call(object o, string method, params object[] args)
    {
        // AccessTools.Method also finds non-public methods. Reflection wraps whatever the target
        // throws in TargetInvocationException, so the inner exception is returned. A name that
        // isn't found gives a null method, and the resulting NullReferenceException is not caught
        // here.
        try { AccessTools.Method(o.GetType(), method).Invoke(o, args); return null; }
        catch (TargetInvocationException e) { return e.InnerException; }
    }

    /// <summary>Delivers an RPC from the given sender (null: a sender who has left); returns what it threw.</summary>
    private static Exception Rpc(Component c, string method, Player sender, params object[] args)
    {
        // Every exception is returned rather than thrown, so a test can assert null (the fix
        // handled it) or a specific type (left to the game).
        var view = c.GetComponent<PhotonView>();
        try { view.Execute(method, args, new PhotonMessageInfo(sender, 0, view)); return null; }
        catch (Exception e) { return e; }
    }

    /// <summary>
    /// The extra types come before T in the constructor, so those components already exist when T
    /// is added.
    /// </summary>
    private static T Make<T>(params Type[] first) where T : Component =>
        new GameObject(typeof(T).Name, first.Append(typeof(T)).ToArray()).GetComponent<T>();

    /// <summary>
    /// Gives the player's grabber a child grab point; tests that want a grabber that is not set up
    /// add PhysGrabber without this.
    /// </summary>
    private static PhysGrabber Grabber(int actor)
    {
        var grabber = Run.Player(actor).gameObject.AddComponent<PhysGrabber>();
        grabber.physGrabPoint = new GameObject("point").transform;
        grabber.physGrabPoint.SetParent(grabber.transform);
        return grabber;
    }

    [Fact]
    public void EnemyTrackerFix_PlayersAndTrackersRegisterEachOtherWhicheverWakesLater()
    {
        Run.Start();
        Run.Game(true, true, 2);
        // Both trackers exist before player 2 does, so this checks registration of a player who
        // woke later.
        var vision = Run.Make<EnemyVision>();
        var onScreen = Run.Make<EnemyOnScreen>();
        var late = Run.Player(2);
        int id = late.photonView.ViewID;
        Assert.True(vision.VisionTriggered.ContainsKey(id) && onScreen.OnScreenPlayer.ContainsKey(id));
        Assert.True(Run.Logged($"Registered player (viewID={id}) with 2 enemy trackers"));
        // The final assert, that nothing was suppressed, shows this avatar was skipped without
        // throwing.
        new GameObject("menu avatar").AddComponent<PlayerAvatar>(); // no photonView: left alone

        // This tracker wakes after the player, which is the other order.
        Assert.False(Run.Make<EnemyVision>().VisionCheck(late));
        // With the entry gone, GetOnScreen must answer false instead of failing on the missing
        // key.
        onScreen.OnScreenPlayer.Clear();
        Assert.False(onScreen.GetOnScreen(late));
        Assert.False(Run.Logged("Suppressed"));
    }

    [Fact]
    public void EnemyTrackerFix_StepsAsideWhileLateJoinPlusIsOn()
    {
        foreach (var on in new[] { true, false })
        {
            // The file is named after Late Join+'s plugin id, so its Enabled entry sets
            // ModConfig.On before the game starts.
            Run.Start(dir => File.WriteAllText(Path.Combine(dir, "brineno.repo.latejoinplus.cfg"), $"[General]\nEnabled = {on}\n"), true);
            Run.Game(true, true, 2);
            var vision = Run.Make<EnemyVision>();
            var player = Run.Player(2);
            // With Late Join+ on, the fix leaves registration to it and the key stays absent.
            Assert.Equal(!on, vision.VisionTriggered.ContainsKey(player.photonView.ViewID));
        }
    }

    [Fact]
    public void GrabBeamAntispam_BeamWithoutItsPointIsSkippedAndGrabErrorsAreSwallowed()
    {
        Run.Start();
        var point = new GameObject("point").transform;
        Object.Destroy(point.gameObject);
        var beam = Run.Make<PhysGrabBeam>();
        beam.PhysGrabPointOrigin = beam.PhysGrabPointPuller = beam.transform;
        beam.PhysGrabPoint = point;
        beam.DrawCurve();
        Assert.Null(beam.curve);

        var gone = Make<PhysGrabObject>(typeof(Rigidbody));
        Object.Destroy(gone.gameObject);
        var eyes = Run.Make<PlayerEyes>();
        eyes.lookAtObject = gone;
        eyes.LookAtTransform(null, true);
        eyes.ClosestPhysGrabPoint();
        var grabber = Run.Make<PhysGrabber>(); // its grab point was never set up
        grabber.grabbedPhysGrabObject = gone;
        grabber.OverrideDisableGrabLookAt(0.5f);
        // The override still takes effect, although the call logs a suppressed exception (checked
        // below).
        Assert.Equal(0.5f, grabber.overrideDisableLookAt);
        var held = Make<PhysGrabObject>(typeof(Rigidbody));
        held.playerGrabbing.Add(grabber);
        held.PhysicsGrabbingManipulation();

        foreach (var site in new[] { "PlayerEyes.LookAtTransform", "PlayerEyes.ClosestPhysGrabPoint",
                     "PhysGrabber.OverrideDisableGrabLookAt", "PhysGrabObject.PhysicsGrabbingManipulation" })
            Assert.True(Swallowed(site), site);
        Assert.False(Swallowed("PhysGrabBeam.DrawCurve"));
    }

    [Fact]
    public void InstantGrabBeam_OwnBeamSwitchesAtOnceAndOnlyOthersAreMessaged()
    {
        Run.Start();
        Run.Game(true, true, 2);
        var mine = Grabber(1);
        mine.PhysGrabBeamActivate();
        Assert.True(mine.physGrabBeamActive);
        // Nothing is sent for the second call, so the list below holds one Activate from this
        // grabber, not two.
        mine.PhysGrabBeamActivate(); // already on: not sent again
        mine.PhysGrabBeamDeactivate();
        Assert.False(mine.physGrabBeamActive);
        // Actor 2's grabber keeps the game's own path: one RPC to All and no immediate local
        // switch.
        Grabber(2).PhysGrabBeamActivate();
        Assert.Equal(new[] { "Others PhysGrabBeamActivateRPC", "Others PhysGrabBeamDeactivateRPC", "All PhysGrabBeamActivateRPC" }, Rpcs());
    }

    [Fact]
    public void ReviveItemFix_ATargetWhoLeftIsDroppedAndTheHostTellsEveryone()
    {
        Run.Start();
        Run.Game(true, true, 2);
        var left = Run.Player(2);
        var item = Make<ItemReviveItem>(typeof(PhotonView));
        item.hasTarget = true;
        item.playerTarget = left;
        Object.Destroy(left.gameObject);
        // One frame lets the fix notice that the target's object is gone.
        World.Step();
        Assert.False(item.hasTarget);
        Assert.Null(item.playerTarget);
        Assert.Equal(new[] { "All UpdatePlayerTargetRPC" }, Rpcs());
        // Single() shows that exactly one message went out. The second data entry is an array, and
        // its first element must be -1.
        Assert.Equal(-1, ((object[])((object[])PhotonNetwork.Sent.Single().Data)[1])[0]);
        Assert.True(Run.Logged("Revive item's target left the game"));
        Assert.False(UnityError());
    }

    private static NetworkConnect Lobby()
    {
        Run.Start();
        Run.Game();
        // Sets the private server name through Traverse so that Joins can count JoinRoom messages
        // aimed at "lobby".
        Traverse.Create(DataDirector.instance).Field("networkJoinServerName").SetValue("lobby");
        return Run.Make<NetworkConnect>();
    }

    private static void OnMaster() => PhotonNetwork.NetworkingClient.ChangeState(ClientState.ConnectedToMasterServer);
    private static int Joins() => PhotonNetwork.Sent.Count(m => m.Kind == "JoinRoom" && (string)m.Target == "lobby");

    [Fact]
    public void ServerListJoinRetry_ClosedOrFullIsRetriedEvery5sFourTimesThenTheGameGivesUp()
    {
        var connect = Lobby();
        OnMaster();
        // Not a closed or full room, so there is no retry.
        connect.OnJoinRoomFailed(ErrorCode.GameDoesNotExist, "Game does not exist");
        Assert.True(connect.joinFailed); // another error: the game's own failure at once
        connect.joinFailed = false;
        // Alternates GameClosed (odd i) and GameFull (even i). For i = 1, no join has been sent at
        // 4.5 s and one has been sent at 5.5 s, which brackets the 5 s delay.
        for (int i = 1; i <= 4; i++)
        {
            OnMaster();
            connect.OnJoinRoomFailed(i % 2 == 0 ? ErrorCode.GameFull : ErrorCode.GameClosed, "Game closed");
            Assert.False(connect.joinFailed);
            World.RunFor(4.5f);
            Assert.Equal(i - 1, Joins());
            World.RunFor(1f);
            Assert.Equal(i, Joins());
        }
        OnMaster();
        // The fifth failure exceeds four retries, so the game's failure runs and the level returns
        // to the main menu.
        connect.OnJoinRoomFailed(ErrorCode.GameClosed, "Game closed");
        Assert.True(connect.joinFailed);
        Assert.Equal("Menu Main", RunManager.instance.levelCurrent);
        Assert.True(Run.Logged("after 4 retries; giving up."));
    }

    [Fact]
    public void ServerListJoinRetry_AJoinResetsTheCountAndARetryThatCannotBeSentFailsAtOnce()
    {
        var connect = Lobby();
        OnMaster();
        connect.OnJoinRoomFailed(ErrorCode.GameFull, "Game full");
        World.RunFor(5.1f);
        // The successful join reports the retry count and resets it.
        connect.OnJoinedRoom();
        Assert.True(Run.Logged("Joined after 1 retry."));

        OnMaster();
        connect.OnJoinRoomFailed(ErrorCode.GameFull, "Game full");
        // "(1/4)" appears twice, once for each first retry, which shows that the count restarted.
        Assert.Equal(2, Run.Log.Count(l => l.Contains("(1/4)")));
        PhotonNetwork.NetworkingClient.ChangeState(ClientState.Disconnected);
        // The retry is due but the client is disconnected, so no JoinRoom goes out and the join
        // fails at once.
        World.RunFor(5.1f);
        Assert.Equal(1, Joins());
        Assert.True(connect.joinFailed);
    }

    [Fact]
    public void TeardownGuards_LeftoverLevelCodeThatThrowsIsSwallowed()
    {
        Run.Start();
        // A null RunManager stands for a level being torn down.
        RunManager.instance = null; // the level is being torn down
        Run.Make<EnemyDirector>();
        Run.Make<EnvironmentDirector>(); // its light went with the level
        Run.Make<PlayerNameChecker>(); // name tag not set up yet
        // One frame runs the update code of the three components above.
        World.Step();
        var spectate = Run.Make<SpectateCamera>();
        spectate.StopSpectate();
        // Unity's overloaded == is true for a destroyed object, so the camera is gone after the
        // call.
        Assert.True(spectate == null);
        var death = Run.Make<PlayerDeathEffects>(); // colours not arrived yet
        death.DeathEffect();
        // Without received colours, the death effect falls back to white and gray.
        Assert.Equal(new[] { Color.white, Color.gray }, death.deathColors.Select(k => k.color));
        Run.Make<ItemGunTranq>().SlowDownVoiceRPC(4242);
        // A null sender (one who has left) comes back as null: swallowed, not thrown.
        Assert.Null(Rpc(Make<PhysGrabber>(typeof(PhotonView)), "PhysGrabBeamDeactivateRPC", null));

        // EnvironmentDirector appears twice because both its light and fog logic fail.
        foreach (var site in new[] { "EnemyDirector.Start", "EnvironmentDirector.AmbientLightLogic", "EnvironmentDirector.FogLogic",
                     "PlayerNameChecker.Update", "SpectateCamera.StopSpectate", "PlayerDeathEffects.GetColors",
                     "ItemGunTranq.SlowDownVoiceRPC", "PhysGrabber.PhysGrabBeamDeactivateRPC" })
            Assert.True(Swallowed(site), site);
        Assert.False(UnityError());
    }

    [Fact]
    public void TeardownGuards_HealthWithoutAvatarIsSkippedAndAMenuAvatarBorrowsTheLocalOne()
    {
        Run.Start();
        var local = Run.Player(1);
        Run.Make<PlayerHealth>(); // its avatar never finished setting up
        var menu = Run.Make<PlayerHealth>();
        menu.isMenuAvatar = true;
        menu.health = 60;
        World.Step();
        // The menu avatar's health takes the local player's avatar.
        Assert.Same(local, menu.playerAvatar);
        Assert.Equal(40, menu.hurtColorShown);
        Assert.False(UnityError());
        // The health component without an avatar was skipped without any exception.
        Assert.False(Run.Logged("Suppressed"));
    }

    [Fact]
    public void TeardownGuards_GrabberSetUpWaitsForItsPlayersSteamIdAtMost30s()
    {
        Run.Start();
        var soon = Grabber(1);
        var never = Grabber(2);
        soon.playerAvatar.steamID = never.playerAvatar.steamID = null;
        // Without a Steam id, setup is still pending after 2 s.
        World.RunFor(2f);
        Assert.False(soon.lateStartDone);
        soon.playerAvatar.steamID = "76561001";
        World.RunFor(1f);
        Assert.Equal("76561001", soon.lateStartSteamID);
        // 2 + 1 + 26 = 29 s: still waiting. Three more seconds (32 s) pass the 30 s limit, and
        // setup finishes without an id.
        World.RunFor(26f);
        Assert.False(never.lateStartDone);
        World.RunFor(3f);
        Assert.True(never.lateStartDone);
    }

    [Fact]
    public void TeardownGuards_WorkForAPlayerWhoLeftIsSkipped()
    {
        Run.Start();
        Run.Game(true, true, 2);
        var stays = Grabber(1);
        var leaves = Grabber(2);
        var bar = Run.Make<StaticGrabObject>();
        bar.playerGrabbing.AddRange(new[] { stays, leaves });
        // The leaver's grabber is destroyed, and the next frame prunes it from the bar's list.
        Object.Destroy(leaves.gameObject);
        var machine = Run.Make<CosmeticShopMachine>();
        machine.stateCurrent = CosmeticShopMachine.State.SelectPick; // its player left
        var animator = Run.Make<CosmeticShopMachineAnimator>();
        animator.controller = machine;
        var thrower = Run.Make<EnemyValuableThrower>(); // its target left
        World.Step();
        Assert.Equal(new[] { stays }, bar.playerGrabbing);
        Assert.True(Run.Logged("Removed 1 player(s) who left from the grabbers of StaticGrabObject"));
        // Null means nothing escaped these calls, although their players are gone.
        Assert.Null(Call(animator, "TokenLogic"));
        Assert.Null(Call(thrower, "PlayerLookAt"));
        Assert.Null(Call(thrower, "StateGetValuable"));
        Assert.Equal(EnemyValuableThrower.State.GoToTarget, thrower.currentState);
        Assert.False(UnityError());
    }

    [Fact]
    public void TeardownGuards_GrabLinksAreSwallowedOnlyFromASenderWhoLeftOrToAGrabberNotSetUp()
    {
        Run.Start();
        Run.Game(true, true, 2);
        var there = PhotonNetwork.CurrentRoom.GetPlayer(2);
        var crate = Make<PhysGrabObject>(typeof(PhotonView), typeof(Rigidbody));
        var bar = Make<StaticGrabObject>(typeof(PhotonView));
        var fresh = Run.Player(2).gameObject.AddComponent<PhysGrabber>(); // no grab point here yet
        // No view has this id.
        const int left = 4242; // the grabber of a player who left
        Assert.Null(Rpc(crate, "GrabLinkRPC", null, left, Vector3.zero));
        Assert.Null(Rpc(crate, "GrabLinkRPC", there, fresh.photonView.ViewID, Vector3.zero));
        // The same unknown id from a sender still in the room is not swallowed.
        Assert.IsType<NullReferenceException>(Rpc(crate, "GrabLinkRPC", there, left, Vector3.zero));
        Assert.Null(Rpc(bar, "GrabLinkRPC", null, left));
        Assert.IsType<NullReferenceException>(Rpc(bar, "GrabLinkRPC", there, left));

        // With nothing grabbed, there is nothing to fail on.
        Assert.Null(Call(fresh, "ObjectTurning")); // nothing grabbed
        fresh.grabbedPhysGrabObject = crate;
        Object.Destroy(crate.gameObject);
        // With the grabbed crate destroyed, the exception reaches the caller.
        Assert.IsType<MissingReferenceException>(Call(fresh, "ObjectTurning"));
        Assert.True(Swallowed("PhysGrabObject.GrabLinkRPC (sender already left)"));
        Assert.True(Swallowed("PhysGrabObject.GrabLinkRPC (their grabber not set up here yet)"));
        Assert.True(Swallowed("PhysGrabber.ObjectTurning"));
    }

    [Fact]
    public void TeardownGuards_HingeBreakFromTheHostStillBreaksTheDoorAndMisfireIsSwallowedOnlyOffTheHost()
    {
        Run.Start();
        Run.Game(true, false, 2, 3); // joining; actor 2 hosts
        PhysGrabHinge Hinge() => Make<PhysGrabHinge>(typeof(PhotonView), typeof(PhysGrabObject), typeof(PhysGrabObjectImpactDetector));
        var room = PhotonNetwork.CurrentRoom;
        var door = Hinge();
        // Actor 2 hosts, so the break runs despite the missing sound and sets every flag checked
        // below.
        Assert.Null(Rpc(door, "HingeBreakRPC", room.GetPlayer(2))); // its break sound isn't there yet
        var detector = door.GetComponent<PhysGrabObjectImpactDetector>();
        Assert.True(door.Broken && !door.wallTagged && door.GetComponent<PhysGrabObject>().heavyBreakImpulse);
        Assert.True(detector.IsBrokenHinge && !detector.particleDisable);
        var other = Hinge();
        // A break from a non-host player is not swallowed, and the door stays whole.
        Assert.IsType<NullReferenceException>(Rpc(other, "HingeBreakRPC", room.GetPlayer(3)));
        Assert.False(other.Broken);

        var gun = Run.Make<ItemGun>(); // not set up here yet
        gun.Misfire();
        Assert.True(Swallowed("ItemGun.Misfire"));
        // Actor 1 now hosts, and Misfire's exception is no longer swallowed.
        room.MasterClientId = 1;
        Assert.Throws<NullReferenceException>(() => gun.Misfire());
    }
}
