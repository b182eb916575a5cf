/*
 * Checks the guards added to other mods' code: room property syncs, host-only kill and heal
 * requests, revival of dead heads near carts and extraction points, minimap name tags, card
 * clean-up, map icons and the talking-player name. Helpers build box colliders, a floor with a
 * cart on it and a dead player whose head sits at a given point; tests then call the mods' patched
 * methods directly or let World.Step and World.RunFor drive them.
 */
using System.Linq;
using BetterMapPatch;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Voice.Unity;
using RepoCasino;
using See_who_is_talking;
using UnityEngine;
using Xunit;
using GT = Zichen_GameTools.Plugin;

namespace Tests;

/// <summary>Fixes of GameTools, SoloHUD, RepoCasino, BetterMap Fixer and See who is talking.</summary>
public class ModGuardsB
{
    private static GameObject Box(string name, Vector3 at, Vector3 size)
    {
        var go = new GameObject(name);
        go.transform.position = at;
        // The box is centred on the object's position, so every position given is a centre.
        go.AddComponent<BoxCollider>().size = size;
        return go;
    }

    // A floor whose top is at y = 0 and a cart standing on it at the origin.
    private static Transform CartOnFloor()
    {
        // A 1 m thick floor centred at -0.5 has its top at y 0; the 1 m cart centred at 0.5 rests
        // on it, spanning y 0 to 1.
        Box("floor", new Vector3(0, -0.5f, 0), new Vector3(20, 1, 20));
        return Box("cart", new Vector3(0, 0.5f, 0), Vector3.one).AddComponent<PhysGrabCart>().transform;
    }

    private static (PlayerAvatar, PlayerDeathHead) DeadPlayer(Vector3 headAt)
    {
        // The avatar is marked dead and linked both ways with a head that carries a grab object
        // and a room volume check.
        var avatar = Run.Make<PlayerAvatar>();
        avatar.playerName = "Ann";
        avatar.deadSet = true;
        var go = new GameObject("head");
        go.transform.position = headAt;
        var head = avatar.playerDeathHead = go.AddComponent<PlayerDeathHead>();
        head.playerAvatar = avatar;
        head.physGrabObject = go.AddComponent<PhysGrabObject>();
        head.roomVolumeCheck = go.AddComponent<RoomVolumeCheck>();
        return (avatar, head);
    }

    [Fact]
    public void GuardsStayOutWithoutTheMods()
    {
        Run.Start();
        // Without mods no guard logs anything, while the patch summary still reports zero
        // failures.
        Assert.DoesNotContain(Run.Log, l => l.Contains("[Mod guards]"));
        Assert.Contains(Run.Log, l => l.Contains(" patches applied, 0 failed."));
    }

    [Fact]
    public void ProhibitOthersIsSentOnlyWhenItChanges()
    {
        Run.Start(mods: true);
        PhotonNetwork.JoinTestRoom(true);
        // Two syncs at false and two at true send only two room property updates, one per change
        // of value.
        GT.SyncProhibitOthersToRoom();
        GT.SyncProhibitOthersToRoom();
        GT.ProhibitOthers.Value = true;
        GT.SyncProhibitOthersToRoom();
        GT.SyncProhibitOthersToRoom();

        Assert.Equal(new object[] { false, true }, PhotonNetwork.Sent.Where(m => m.Kind == "SetRoomProperties")
            .Select(m => ((Hashtable)m.Data)["GT_ProhibitOthers"]));
    }

    [Fact]
    public void OnlyTheHostsKillAndHealRequestsAreActedOn()
    {
        Run.Start(mods: true);
        var room = PhotonNetwork.JoinTestRoom(false, 2, 3); // actor 2 is the host
        var me = Run.Make<PlayerAvatar>();
        var health = me.gameObject.AddComponent<PlayerHealth>();
        health.playerAvatar = me;
        health.health = 50;
        void Post(int actor, params string[] kinds)
        {
            var props = new Hashtable();
            // Each request is a player property named GT_Req, then the kind, then _1, posted by
            // the given actor; the step lets the mod react.
            foreach (var kind in kinds) props["GT_Req" + kind + "_1"] = true;
            room.GetPlayer(actor).InternalCacheProperties(props);
            World.Step();
        }

        Post(3, "Kill", "Heal");
        Post(2, "Kill", "Revive");
        Assert.False(me.deadSet);
        Assert.Equal(50, health.health);
        me.deadSet = true;
        Post(2, "Revive");
        Assert.True(me.deadSet);
        Post(2, "Heal");
        health.Hurt(30);
        World.Step();
        Assert.Equal(70, health.health);
        // Actor 3 is not the host, and the log must name its request as such.
        Assert.True(Run.Logged("aimed at you from player3 (not the host)"));

        // Once this client is host, Request returns true without sending anything.
        room.MasterClientId = 1;
        PhotonNetwork.Sent.Clear();
        Assert.True(GT.Request("Revive", room.GetPlayer(2)));
        Assert.Empty(PhotonNetwork.Sent);
    }

    [Fact]
    public void ExtractionAutoReviveWaitsForTheRunningExtraction()
    {
        Run.Start(mods: true);
        var (avatar, head) = DeadPlayer(Vector3.zero);
        head.triggered = true; // died away from carts
        head.roomVolumeCheck.inExtractionPoint = true;
        var point = Run.Make<ExtractionPoint>();
        Run.Make<RoundDirector>().extractionPointCurrent = point;

        // The revive waits while the current extraction point is Extracting and happens once it is
        // back to Idle.
        point.currentState = ExtractionPoint.State.Extracting;
        GT.PlayerDeathHead_Update_Patch.Postfix(head);
        Assert.True(avatar.deadSet);
        point.currentState = ExtractionPoint.State.Idle;
        GT.PlayerDeathHead_Update_Patch.Postfix(head);
        Assert.False(avatar.deadSet);
    }

    [Fact]
    public void HeadOnACartIsMovedBesideItThenRevived()
    {
        Run.Start(mods: true);
        CartOnFloor();
        // The head at y 1.1 sits on top of the cart, whose top is at y 1.
        var (avatar, head) = DeadPlayer(new Vector3(0, 1.1f, 0));

        GT.HandleReviveAndTeleport(avatar);
        Assert.True(avatar.deadSet);
        var spot = head.transform.position;
        Assert.True(Vector3.Distance(spot, new Vector3(0, 0.35f, 1.2f)) < 0.1f, spot.ToString()); // on the floor, 1.2 m off
        // The player stays dead until a second later and is then revived exactly where the head
        // was moved.
        World.RunFor(1f);
        Assert.False(avatar.deadSet);
        Assert.Equal(spot, avatar.transform.position);
    }

    [Fact]
    public void CartWalledInFrontAndBehindGetsTheHeadMovedToItsSide()
    {
        Run.Start(mods: true);
        CartOnFloor().rotation = Quaternion.Euler(0, 90, 0); // the cart faces +x
        // Walls 0.8 m from the cart on either side along x block its front and back, so the head
        // goes to its side at z -1.2.
        Box("wall ahead", new Vector3(0.8f, 1.5f, 0), new Vector3(0.2f, 3, 6));
        Box("wall behind", new Vector3(-0.8f, 1.5f, 0), new Vector3(0.2f, 3, 6));
        var (avatar, head) = DeadPlayer(new Vector3(0, 1.1f, 0));

        GT.HandleReviveAndTeleport(avatar);
        var spot = head.transform.position;
        Assert.True(Vector3.Distance(spot, new Vector3(0, 0.35f, -1.2f)) < 0.1f, spot.ToString()); // 1.2 m off its side
        World.RunFor(1f);
        Assert.False(avatar.deadSet);
        Assert.Equal(spot, avatar.transform.position);
    }

    [Fact]
    public void PlayerWhoDiedInACartIsRevivedOnlyAfterTheHeadLeftIt()
    {
        Run.Start(mods: true);
        CartOnFloor();
        // y 0.6 lies inside the cart's box, which spans 0 to 1.
        var inCart = new Vector3(0, 0.6f, 0);
        var (avatar, head) = DeadPlayer(inCart);
        head.triggered = true;
        head.triggeredPosition = inCart;

        GT.PlayerDeathHead_Update_Patch.Postfix(head);
        World.RunFor(1f);
        Assert.True(avatar.deadSet);
        // Moving the head 3 m away counts as leaving the cart; after it comes back the revive
        // still happens a second later.
        head.transform.position = new Vector3(3, 0.2f, 0);
        GT.PlayerDeathHead_Update_Patch.Postfix(head);
        head.transform.position = inCart;
        GT.PlayerDeathHead_Update_Patch.Postfix(head);
        World.RunFor(1f);
        Assert.False(avatar.deadSet);
    }

    [Fact]
    public void NameTagsShowWhileTheMinimapKeepsTheMapOn()
    {
        Run.Start(mods: true);
        var map = Run.Make<Map>();
        var tool = Run.Make<MapToolController>();
        var tag = Run.Make<PlayerNameChecker>();
        tag.playerAvatar = Run.Make<PlayerAvatar>();
        tag.playerAvatar.playerName = "Ann";

        // With the map tool not held the tag shows the name and the map is active; holding the
        // tool clears the shown name.
        World.Step();
        Assert.Equal("Ann", tag.shownName);
        Assert.True(map.Active);
        Traverse.Create(tool).Field("Active").SetValue(true); // the player holds the map tool
        World.Step();
        Assert.Null(tag.shownName);
    }

    [Fact]
    public void FinishedHandsCardsAreRemovedByTheHost()
    {
        Run.Start(mods: true);
        Run.Game(multiplayer: true, host: true, 2);
        var room = PhotonNetwork.CurrentRoom;
        var table = Run.Make<CardSpawn>();
        Transform[] Hand()
        {
            // Two cards are added and the table reset, and the cards are returned so the test can
            // see what became of them.
            var cards = new[] { new GameObject("card").transform, new GameObject("card").transform };
            table.Cards.AddRange(cards);
            table.ResetRpc();
            return cards;
        }

        var hostHand = Hand();
        // The first hand was reset as host, so its cards are destroyed with two Destroy messages;
        // after master passes to actor 2 the second hand is only deactivated.
        room.MasterClientId = 2;
        var clientHand = Hand();
        Assert.All(hostHand, c => Assert.True(c == null));
        Assert.Equal(2, PhotonNetwork.Sent.Count(m => m.Kind == "Destroy"));
        Assert.All(clientHand, c => Assert.False(c.gameObject.activeSelf));
    }

    [Fact]
    public void PlayerKeepsOneMapIcon()
    {
        Run.Start(mods: true);
        var ann = Run.Make<PlayerAvatar>();
        ann.playerName = "Ann";

        Manager.AddPlayerToMapFix(ann);
        World.Step();
        // A second add must not add another MapCustom; after the icon entity is destroyed, adding
        // again rebuilds it so one of each remains, and removing clears both.
        Manager.AddPlayerToMapFix(ann);
        Assert.Single(ann.GetComponents<MapCustom>());
        Object.Destroy(Object.FindObjectOfType<MapCustomEntity>().gameObject); // its icon went with the old map
        Manager.AddPlayerToMapFix(ann);
        World.Step();
        Assert.Single(ann.GetComponents<MapCustom>());
        Assert.Single(Object.FindObjectsOfType<MapCustomEntity>());
        Manager.RemovePlayerFromMapFix(ann);
        Assert.Empty(ann.GetComponents<MapCustom>());
        Assert.Empty(Object.FindObjectsOfType<MapCustomEntity>());
    }

    [Fact]
    public void TalkingPlayerIsShownByTheirCurrentName()
    {
        Run.Start(mods: true);
        Run.Make<RunManager>();
        var voice = new GameObject("voice");
        voice.AddComponent<PhotonView>();
        var speaker = voice.AddComponent<Speaker>();
        var chat = voice.AddComponent<PlayerVoiceChat>();
        chat.playerAvatar = Run.Make<PlayerAvatar>();
        chat.playerAvatar.playerName = "Ann";

        World.Step();
        SpeakerPatch.Prefix(speaker);
        Assert.Equal("Ann", VoiceDisplayManager.Shown);
        // After the name changes, 1.2 s later the prefix shows the new name, so the shown name is
        // refreshed rather than kept.
        chat.playerAvatar.playerName = "Ann B";
        World.RunFor(1.2f);
        SpeakerPatch.Prefix(speaker);
        Assert.Equal("Ann B", VoiceDisplayManager.Shown);
    }
}
