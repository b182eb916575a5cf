/*
 * Calls the patches that guard other mods' code directly and checks the game or mod state each
 * leaves behind: cart steering, crouch sprint, the mute key and its indicator, the item box, the
 * admin god-mode check and a one-time flag. Most tests load the mods with Run.Start(mods: true);
 * two use Run.Prepare and then Load so that something happens first, either a Harmony patch hooked
 * to assembly load or a flag reset.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests;

// Guards on other mods (cart steer, crawl sprint, Toggle Mute, Hauler, Admin Menu, DamageShow), with the mods' stand-ins loaded.
public class ModGuardsA
{
    [Fact]
    public void CartSteerRunsOnlyOnTheHostForCartsItSimulates()
    {
        Run.Start(mods: true);
        var cart = new GameObject("cart", typeof(Rigidbody), typeof(PhysGrabCart)).GetComponent<PhysGrabCart>();
        cart.rb.velocity = Vector3.forward; // the game's steering
        // While the body is kinematic the postfix leaves velocity alone; once it simulates,
        // velocity is scaled by 1.5.
        cart.rb.isKinematic = true;
        CartSpeedSync.PhysGrabCartPatches.CartSteerPostfix(cart);
        Assert.Equal(Vector3.forward, cart.rb.velocity);
        cart.rb.isKinematic = false;
        CartSpeedSync.PhysGrabCartPatches.CartSteerPostfix(cart);
        Assert.Equal(Vector3.forward * 1.5f, cart.rb.velocity);

        // As a client, not host, another call leaves velocity at 1.5 forward instead of scaling
        // again to 2.25.
        Run.Game(multiplayer: true, host: false, 2);
        CartSpeedSync.PhysGrabCartPatches.CartSteerPostfix(cart);
        Assert.Equal(Vector3.forward * 1.5f, cart.rb.velocity);
    }

    [Fact]
    public void CrawlSprintWaitsWhileTheLevelLoads()
    {
        Run.Start(mods: true);
        var controller = Run.Make<PlayerController>();
        controller.playerAvatarScript = Run.Make<PlayerAvatar>();
        CrouchAndCrawlSprint.Patch_PlayerController.Postfix(controller); // would throw: no instances yet
        // Once the stand collider and an active crouch camera exist, the postfix sets crouch speed
        // equal to sprint speed.
        Run.Make<PlayerCollisionStand>();
        Run.Make<CameraCrouchPosition>().Active = true;
        Assert.NotEqual(controller.SprintSpeed, controller.CrouchSpeed);
        CrouchAndCrawlSprint.Patch_PlayerController.Postfix(controller);
        Assert.Equal(controller.SprintSpeed, controller.CrouchSpeed);
    }

    [Fact]
    public void MuteKeyFlipsTheGamesMute()
    {
        Run.Start(mods: true);
        var director = Run.Game().GetComponent<DataDirector>();
        // The pressed key is cleared in finally so it cannot leak into other tests even if the
        // postfix throws.
        InputManager.Down.Add(InputKey.ToggleMute);
        try { MuteToggle.Patches.PlayerVoiceChatPatches.PlayerVoiceChatUpdatePostfix(Run.Make<PlayerVoiceChat>(), true); }
        finally { InputManager.Down.Clear(); }
        // toggleMute is read by reflection; it turns true while the mod's own toggle state stays
        // false, so the game's mute is what flipped.
        Assert.True(Traverse.Create(director).Field<bool>("toggleMute").Value);
        Assert.False(MuteToggle.Settings.MuteToggleState);
    }

    [Fact]
    public void IndicatorSetUpAgainAfterEnergyUiStart()
    {
        // A Toggle Mute whose key the mute guard can't take over (its voice chat postfix not found) leaves the indicator on.
        var run = Run.Prepare();
        // When the fix assembly loads, its mute guard's TryApply gets the NotApplied prefix, so
        // the guard counts as not applied.
        AssemblyLoadEventHandler noMuteGuard = (_, e) =>
        {
            var muteGuard = e.LoadedAssembly.GetType("REPOFixesPlus.ToggleMuteUsesGameMute");
            if (muteGuard != null) new Harmony("tests").Patch(AccessTools.Method(muteGuard, "TryApply"), new HarmonyMethod(typeof(ModGuardsA), nameof(NotApplied)));
        };
        // The handler is removed in finally so later assembly loads are not patched.
        AppDomain.CurrentDomain.AssemblyLoad += noMuteGuard;
        try { run.Load(mods: true); }
        finally { AppDomain.CurrentDomain.AssemblyLoad -= noMuteGuard; }

        MuteToggle.Patches.HUDCanvasPatches.HUDCanvasAwakePostfix(); // its own attempt, too early
        Assert.True(Run.Logged("Could not find text to clone"));
        // EnergyMax and an EnergyUI plus a step give the indicator a second set-up, after which
        // MutedText exists.
        new GameObject("EnergyMax");
        Run.Make<EnergyUI>();
        World.Step();
        Assert.NotNull(GameObject.Find("MutedText"));
        Assert.True(Run.Logged("MUTED indicator set up"));
    }

    /// <summary>
    /// As a Harmony prefix, returning false skips TryApply, and the result set by ref makes it
    /// report false.
    /// </summary>
    private static bool NotApplied(ref bool __result) => __result = false;

    [Fact]
    public void IndicatorOffSkipsHudSetUpAndHandsOverTheChatText()
    {
        Run.Start(Run.Settings("Fixes.ToggleMuteShowIndicator = false"), mods: true);
        Transform parent = null;
        // Builds the nested chain UI/HUD/HUD Canvas/HUD/Chat/Chat Text, leaving parent on Chat
        // Text.
        foreach (var name in "UI/HUD/HUD Canvas/HUD/Chat/Chat Text".Split('/'))
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent);
            parent = go.transform;
        }
        new GameObject("EnergyMax");
        // With the indicator off, the postfix only hands over the chat text object and creates no
        // MutedText.
        MuteToggle.Settings.ChatGameObject = null;
        MuteToggle.Patches.HUDCanvasPatches.HUDCanvasAwakePostfix();
        Assert.Same(parent.gameObject, MuteToggle.Settings.ChatGameObject);
        Assert.Null(GameObject.Find("MutedText"));
    }

    [Fact]
    public void HaulerBoxKeepsOnlyValuables()
    {
        Run.Start(mods: true);
        var box = Run.Make<ItemValuableBox>();
        var valuable = new GameObject("gem", typeof(PhysGrabObject), typeof(ValuableObject)).GetComponent<PhysGrabObject>();
        var gone = Run.Make<PhysGrabObject>();
        Object.Destroy(gone.gameObject);
        // Of a valuable, a plain grab object and a destroyed one, only the valuable is kept in
        // validObjectsInBox.
        box.OnObjectsFound([valuable, Run.Make<PhysGrabObject>(), gone]);
        Assert.Same(valuable, Assert.Single(Traverse.Create(box).Field<List<PhysGrabObject>>("validObjectsInBox").Value));
    }

    [Fact]
    public void AdminMenuChecksAnswerFalseWithoutSteamId()
    {
        Run.Start(mods: true);
        var joining = Run.Make<PlayerAvatar>();
        Assert.False(RepoAdminMenu.Settings.isGodMode(joining)); // would throw on the null id
        joining.steamID = "7656";
        RepoAdminMenu.Settings.godMode["7656"] = true;
        Assert.True(RepoAdminMenu.Settings.isGodMode(joining));
    }

    [Fact]
    public void DamageShowWelcomeFlagSet()
    {
        var run = Run.Prepare();
        // The flag is cleared before loading so the assertion shows that loading set it.
        REPO_MOD.ExtractionPoint_Patches.once = false;
        run.Load(mods: true);
        Assert.True(REPO_MOD.ExtractionPoint_Patches.once);
    }
}
