/*
 * Installs independent Harmony patches and field writes that change how other loaded plugins
 * behave, each only when its plugin is present and the members it needs are found by reflection.
 * ThirdPartyModGuards.TryApply runs every guard through TryGuard, so an exception or a missing
 * member in one guard returns false without stopping the others, and returns how many took hold.
 * Most guards add a prefix that decides whether another plugin's method runs, or a postfix that
 * filters game state after a method. Reflected members and flags are kept in static fields filled
 * during each TryApply and read by the patch methods on every call. The two mute guards depend on
 * order: ToggleMuteUsesGameMute must succeed before ToggleMuteHudRetry runs, because it clears
 * ShowIndicator, which switches the HUD guard into its skip mode.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using Steamworks;
using UnityEngine;

namespace REPOFixesPlus;

// Guards against other mods' behaviour that goes wrong in specific spots. Each guard is applied
// separately, so a missing or changed mod only skips its own guard.
internal static class ThirdPartyModGuards
{
    /// <summary>
    /// Each guard's TryApply returns true only when it installed its patch or wrote its field, and
    /// those successes are summed; with only two of the target plugins loaded, the result is at
    /// most 2.
    /// </summary>
    internal static int TryApply(Harmony harmony)
    {
        var applied = 0;

        if (TryGuard("CartSpeedSyncKinematicGuard", () => CartSpeedSyncKinematicGuard.TryApply(harmony)))
        {
            applied++;
            Plugin.Log.LogInfo("[Mod guards] CartSpeedSync found; skipping its cart steering on carts this machine doesn't simulate.");
        }

        if (TryGuard("GameToolsRoomSyncGuard", () => GameToolsRoomSyncGuard.TryApply(harmony)))
        {
            applied++;
            Plugin.Log.LogInfo("[Mod guards] GameTools found; ProhibitOthers is only re-sent to the room when it actually changes.");
        }

        if (TryGuard("CrouchCrawlLoadingGuard", () => CrouchCrawlLoadingGuard.TryApply(harmony)))
        {
            applied++;
            Plugin.Log.LogInfo("[Mod guards] CrouchAndCrawlSprint found; its crawl is held while the level is loading.");
        }

        // ShowIndicator is cleared here so that the next guard, which reads it inside its own
        // TryApply, installs the skip prefix instead of the EnergyUI retry; swapping these two
        // blocks would break that.
        if (TryGuard("ToggleMuteUsesGameMute", () => ToggleMuteUsesGameMute.TryApply(harmony)))
        {
            applied++;
            ToggleMuteHudRetry.ShowIndicator = false;
            Plugin.Log.LogInfo("[Mod guards] Toggle Mute found; its key now uses the game's own mute (the MUTED sign shows, and others see you're muted).");
        }

        // The log line depends on ShowIndicator, which the block above may already have cleared.
        if (TryGuard("ToggleMuteHudRetry", () => ToggleMuteHudRetry.TryApply(harmony)))
        {
            applied++;
            Plugin.Log.LogInfo(ToggleMuteHudRetry.ShowIndicator
                ? "[Mod guards] Toggle Mute found; its MUTED indicator is set up again once the HUD is ready."
                : "[Mod guards] Toggle Mute found; its on-screen MUTED text is turned off (ToggleMuteShowIndicator = false). Muting still works.");
        }

        if (TryGuard("GameToolsRemoteControlGuard", () => GameToolsRemoteControlGuard.TryApply(harmony)))
        {
            applied++;
            Plugin.Log.LogInfo("[Mod guards] GameTools found; only the host can remotely kill, revive or heal you, and a kill + revive requested at the same time is ignored.");
        }

        if (TryGuard("GameToolsExtractionReviveGuard", () => GameToolsExtractionReviveGuard.TryApply(harmony)))
        {
            applied++;
            Plugin.Log.LogInfo("[Mod guards] GameTools found; its extraction-point auto revive waits while an extraction is running, so the game revives those players when it finishes.");
        }

        if (TryGuard("GameToolsCartReviveSpot", () => GameToolsCartReviveSpot.TryApply(harmony)))
        {
            applied++;
            Plugin.Log.LogInfo("[Mod guards] GameTools found; a head revived on a cart is moved to the floor beside the cart first, so the player isn't revived inside it.");
        }

        if (TryGuard("GameToolsCartReviveGuard", () => GameToolsCartReviveGuard.TryApply(harmony)))
        {
            applied++;
            Plugin.Log.LogInfo("[Mod guards] GameTools found; a player who dies in a cart is only cart-revived once their head has been taken out and put back.");
        }

        if (TryGuard("HaulerValuablesOnlyGuard", () => HaulerValuablesOnlyGuard.TryApply(harmony)))
        {
            applied++;
            Plugin.Log.LogInfo("[Mod guards] Hauler Unlimited Storage found; the hauler only takes valuables again (non-valuables were being destroyed for $0).");
        }

        if (TryGuard("SoloHudNameTagGuard", () => SoloHudNameTagGuard.TryApply(harmony)))
        {
            applied++;
            Plugin.Log.LogInfo("[Mod guards] SoloHUD found; players' name tags show in levels again (its minimap keeps the map switched on, which hid them).");
        }

        if (TryGuard("AdminMenuJoinGuard", () => AdminMenuJoinGuard.TryApply(harmony)))
        {
            applied++;
            Plugin.Log.LogInfo("[Mod guards] Repo Admin Menu found; its per-player checks skip players whose Steam ID isn't known yet (they threw when someone joined).");
        }

        if (TryGuard("RepoCasinoCardCleanup", () => RepoCasinoCardCleanup.TryApply(harmony)))
        {
            applied++;
            Plugin.Log.LogInfo("[Mod guards] RepoCasino found; blackjack cards are removed when a hand ends instead of piling up hidden.");
        }

        if (TryGuard("BetterMapFixerIconGuard", () => BetterMapFixerIconGuard.TryApply(harmony)))
        {
            applied++;
            Plugin.Log.LogInfo("[Mod guards] BetterMap Fixer found; a player gets one map icon, not a new one for every revive message.");
        }

        if (TryGuard("TalkingNameGuard", () => TalkingNameGuard.TryApply(harmony)))
        {
            applied++;
            Plugin.Log.LogInfo("[Mod guards] See who is talking found; it shows the talking player's real name.");
        }

        // This guard needs no Harmony instance because it only writes a static field of the other
        // plugin.
        if (TryGuard("DamageShowWelcomeGuard", () => DamageShowWelcomeGuard.TryApply()))
        {
            applied++;
            Plugin.Log.LogInfo("[Mod guards] XH DamageShow & EnemyHealthBar found; its welcome popup is hidden (health bars and damage numbers are unchanged).");
        }

        return applied;
    }

    /// <summary>
    /// Any exception during a guard's installation, such as a patch failure or a reflection type
    /// mismatch, is logged as a warning with the guard's name and counted as not applied, so later
    /// guards still run. Patches a guard installed before throwing stay in place.
    /// </summary>
    private static bool TryGuard(string name, Func<bool> apply)
    {
        try
        {
            return apply();
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[Mod guards] " + name + " could not apply: " + e);
            return false;
        }
    }
}

// "Repo Admin Menu" (RepoAdminMenu.Settings): its static is<Something>(PlayerAvatar) checks throw for a
// player whose steamID isn't known yet, as happens right after someone joins. Such players are
// answered with false instead.
internal static class AdminMenuJoinGuard
{
    /// <summary>
    /// Compiled reference to the private steamID field, so the prefix can read it cheaply on every
    /// call.
    /// </summary>
    private static readonly AccessTools.FieldRef<PlayerAvatar, string> SteamID =
        AccessTools.FieldRefAccess<PlayerAvatar, string>("steamID");

    internal static bool TryApply(Harmony harmony)
    {
        if (!Plugin.ModLoaded("proferabg.REPO.RepoAdminMenu"))
        {
            return false;
        }

        var settings = AccessTools.TypeByName("RepoAdminMenu.Settings");
        if (settings == null)
        {
            return false;
        }

        var patched = 0;
        // Every static bool method of the settings type whose name starts with "is" and takes
        // exactly one PlayerAvatar gets the same prefix; the guard counts as applied only if at
        // least one such method matched.
        foreach (var method in AccessTools.GetDeclaredMethods(settings))
        {
            var parameters = method.GetParameters();
            if (!method.IsStatic || method.ReturnType != typeof(bool) || !method.Name.StartsWith("is", StringComparison.Ordinal)
                || parameters.Length != 1 || parameters[0].ParameterType != typeof(PlayerAvatar))
            {
                continue;
            }

            harmony.Patch(method, prefix: new HarmonyMethod(typeof(AdminMenuJoinGuard), nameof(Prefix)));
            patched++;
        }
        return patched > 0;
    }

    /// <summary>
    /// Harmony binds __0 to the first argument whatever its name, so one prefix serves every
    /// matched method. A null avatar or a null or empty steamID skips the original and answers
    /// false; otherwise true lets the original compute its own result.
    /// </summary>
    private static bool Prefix(PlayerAvatar __0, ref bool __result)
    {
        if (__0 == null || string.IsNullOrEmpty(SteamID(__0)))
        {
            __result = false;
            return false;
        }
        return true;
    }
}

// "XH DamageShow & EnemyHealthBar" (REPO_MOD.ExtractionPoint_Patches.once): a static flag that guards
// its welcome popup. Setting it keeps the popup from showing; its health bars and damage numbers
// are unaffected.
internal static class DamageShowWelcomeGuard
{
    internal static bool TryApply()
    {
        if (!Plugin.ModLoaded("com.XhPlugin.Repo_Mod"))
        {
            return false;
        }

        var instance = BepInEx.Bootstrap.Chainloader.PluginInfos["com.XhPlugin.Repo_Mod"].Instance;
        // The type is looked up in the plugin instance's own assembly, not by name across all
        // assemblies, so a same-named type elsewhere is never picked.
        var patches = instance != null ? instance.GetType().Assembly.GetType("REPO_MOD.ExtractionPoint_Patches") : null;
        var field = patches != null ? AccessTools.Field(patches, "once") : null;
        // A missing field or one of another type makes the guard report not applied instead of
        // writing.
        if (field == null || field.FieldType != typeof(bool))
        {
            return false;
        }
        // The target is null because the field is static; it is set once at start-up and no code
        // in this guard sets it back.
        field.SetValue(null, true);
        return true;
    }
}

// "Hauler - Unlimited Storage" (repo.hauler.unlimited): its box takes every found object, and the
// non-valuables among them were destroyed for $0. Removing everything without a ValuableObject from
// validObjectsInBox after OnObjectsFound keeps the box to valuables.
internal static class HaulerValuablesOnlyGuard
{
    private static readonly AccessTools.FieldRef<ItemValuableBox, List<PhysGrabObject>> ValidObjects =
        AccessTools.FieldRefAccess<ItemValuableBox, List<PhysGrabObject>>("validObjectsInBox");

    internal static bool TryApply(Harmony harmony)
    {
        if (!Plugin.ModLoaded("repo.hauler.unlimited"))
        {
            return false;
        }

        var onObjectsFound = AccessTools.Method(typeof(ItemValuableBox), "OnObjectsFound");
        if (onObjectsFound == null)
        {
            return false;
        }

        // A postfix on the game's own method, so the filter sees the list after the original body
        // has filled it.
        harmony.Patch(onObjectsFound, postfix: new HarmonyMethod(typeof(HaulerValuablesOnlyGuard), nameof(Postfix)));
        return true;
    }

    private static void Postfix(ItemValuableBox __instance)
    {
        try
        {
            // Entries are dropped when null, which for Unity components also covers destroyed
            // objects, or when they lack a ValuableObject component; from three entries where one
            // is destroyed and one has no ValuableObject, one stays. A null list is left alone.
            ValidObjects(__instance)?.RemoveAll(o =>
                o == null || o.GetComponent<ValuableObject>() == null);
        }
        catch (Exception e)
        {
            // Exceptions are caught so they never propagate out of the game's OnObjectsFound call.
            Suppressed.Report("Hauler valuables-only guard", e);
        }
    }
}

// "CrouchAndCrawlSprint": its Patch_PlayerController.Postfix uses PlayerCollisionStand.instance and
// CameraCrouchPosition.instance, which don't exist yet while the level is loading. It is skipped until
// both exist and outside menu levels.
internal static class CrouchCrawlLoadingGuard
{
    internal static bool TryApply(Harmony harmony)
    {
        if (!Plugin.ModLoaded("TechedCrayon413.CrouchAndCrawlSprint"))
        {
            return false;
        }

        var patches = AccessTools.TypeByName("CrouchAndCrawlSprint.Patch_PlayerController");
        var postfix = patches != null ? AccessTools.Method(patches, "Postfix") : null;
        if (postfix == null)
        {
            return false;
        }

        // A prefix on the other plugin's postfix: returning false skips that postfix for the call.
        harmony.Patch(postfix, prefix: new HarmonyMethod(typeof(CrouchCrawlLoadingGuard), nameof(Prefix)));
        return true;
    }

    private static bool Prefix(PlayerController __0)
    {
        try
        {
            // All of these must hold: the controller and its avatar exist, both instances are set,
            // and the level isn't a menu level. Any one missing returns false, so the postfix is
            // skipped rather than run against a null instance.
            return __0 != null && __0.playerAvatarScript != null
                && PlayerCollisionStand.instance != null
                && CameraCrouchPosition.instance != null
                && !SemiFunc.MenuLevel();
        }
        catch (Exception e)
        {
            Suppressed.Report("CrouchAndCrawlSprint guard", e);
            // On an exception the postfix is skipped too, matching the missing-object case.
            return false;
        }
    }
}

// "Toggle Mute" (soundedsquash.togglemute) keeps a mute state of its own, so the game's own mute
// (DataDirector.toggleMute, which shows the MUTED sign and tells the others) never changed. Its voice
// chat update postfix is replaced: the game's mute is taken from the mod's state once, after that the
// mute key flips the game's mute while the mod is enabled and its chat isn't open, and the mod's state
// follows the game's mute.
internal static class ToggleMuteUsesGameMute
{
    /// <summary>
    /// Reference to the game's private toggleMute flag, which this prefix both reads and writes.
    /// </summary>
    private static readonly AccessTools.FieldRef<DataDirector, bool> GameMute =
        AccessTools.FieldRefAccess<DataDirector, bool>("toggleMute");

    private static PropertyInfo _state;
    private static PropertyInfo _chatObject;
    private static PropertyInfo _enabled;
    /// <summary>
    /// Static and never reset, so the one-time copy of the other plugin's state into the game's
    /// flag happens once per process, on the first call that passes the enabled and input checks.
    /// </summary>
    private static bool _synced;

    internal static bool TryApply(Harmony harmony)
    {
        if (!Plugin.ModLoaded("soundedsquash.togglemute"))
        {
            return false;
        }

        var patches = AccessTools.TypeByName("MuteToggle.Patches.PlayerVoiceChatPatches");
        var settings = patches != null ? AccessTools.TypeByName("MuteToggle.Settings") : null;
        var postfix = patches != null ? AccessTools.Method(patches, "PlayerVoiceChatUpdatePostfix") : null;
        _state = settings != null ? AccessTools.Property(settings, "MuteToggleState") : null;
        _chatObject = settings != null ? AccessTools.Property(settings, "ChatGameObject") : null;
        _enabled = settings != null ? AccessTools.Property(settings, "IsToggleMuteModEnabled") : null;
        // The chat object property is optional: when it can't be found, the prefix treats chat as
        // closed.
        if (postfix == null || _state == null || _enabled == null)
        {
            return false;
        }

        harmony.Patch(postfix, prefix: new HarmonyMethod(typeof(ToggleMuteUsesGameMute), nameof(Prefix)));
        return true;
    }

    /// <summary>
    /// Replaces the other plugin's postfix outright: every path returns false, so the original body
    /// never runs. Nothing happens unless the second argument, __1, is true.
    /// </summary>
    private static bool Prefix(bool __1)
    {
        try
        {
            // The property must hold a ConfigEntry<bool>; any other value, or false, skips all
            // logic and leaves the game's mute untouched.
            if (_enabled.GetValue(null) is not ConfigEntry<bool> enabled || !enabled.Value)
            {
                return false;
            }

            var director = DataDirector.instance;
            if (director == null || !__1)
            {
                return false;
            }

            if (!_synced)
            {
                _synced = true;
                // The plugin's state is read as true meaning unmuted, matching the write below
                // that stores the inverse of the game's flag. A starting state of false therefore
                // sets the game's mute to true, while a starting state of true leaves the game's
                // flag as it was rather than clearing it.
                if (_state.GetValue(null) is bool started && !started)
                {
                    GameMute(director) = true;
                }
            }

            var chatObject = _chatObject?.GetValue(null) as UnityEngine.GameObject;
            // The key is ignored while the chat object is active; a null chat object counts as
            // closed. Example: game mute false, key pressed, chat closed, so the flag becomes true
            // and the state below is written as false.
            if ((chatObject == null || !chatObject.activeSelf) && SemiFunc.InputDown(InputKey.ToggleMute))
            {
                GameMute(director) = !GameMute(director);
            }
            // Written on every call, even without a key press, so the plugin's state always
            // mirrors the inverse of the game's flag, including changes made to that flag
            // elsewhere.
            _state.SetValue(null, !GameMute(director));
        }
        catch (Exception e)
        {
            // After an exception the final return false is still reached, so the original postfix
            // stays skipped.
            Suppressed.Report("Toggle Mute key", e);
        }
        return false;
    }
}

// "Toggle Mute" also shows a MUTED indicator next to the energy display. Its own set-up can run before
// the HUD is ready, so it is run again after EnergyUI.Start once "EnergyMax" exists. With the indicator
// turned off (ShowIndicator = false), the mod's HUD set-up is skipped and the mod is only handed the
// game's chat text object.
internal static class ToggleMuteHudRetry
{
    private static MethodInfo _setup;
    private static PropertyInfo _chatObject;
    /// <summary>
    /// Limits the outcome log to the first EnergyUI.Start that gets past the MutedText check.
    /// </summary>
    private static bool _reported;

    /// <summary>
    /// Read only during TryApply, so it must be set before that call; changing it afterwards does
    /// not change which patch is installed.
    /// </summary>
    internal static bool ShowIndicator = true;

    internal static bool TryApply(Harmony harmony)
    {
        if (!Plugin.ModLoaded("soundedsquash.togglemute"))
        {
            return false;
        }

        var patches = AccessTools.TypeByName("MuteToggle.Patches.HUDCanvasPatches");
        _setup = patches != null ? AccessTools.Method(patches, "HUDCanvasAwakePostfix") : null;
        // The set-up must take no parameters because the postfix invokes it with a null argument
        // array.
        if (_setup == null || _setup.GetParameters().Length != 0)
        {
            return false;
        }

        // In this mode the set-up itself is prefixed to be skipped and EnergyUI is not patched;
        // _chatObject may stay null, in which case the prefix only skips.
        if (!ShowIndicator)
        {
            var settings = AccessTools.TypeByName("MuteToggle.Settings");
            _chatObject = settings != null ? AccessTools.Property(settings, "ChatGameObject") : null;
            harmony.Patch(_setup, prefix: new HarmonyMethod(typeof(ToggleMuteHudRetry), nameof(SkipIndicatorPrefix)));
            return true;
        }

        var start = AccessTools.Method(typeof(EnergyUI), "Start");
        if (start == null)
        {
            return false;
        }

        harmony.Patch(start, postfix: new HarmonyMethod(typeof(ToggleMuteHudRetry), nameof(Postfix)));
        return true;
    }

    // Skips the mod's HUD set-up and hands it the game's chat text object instead.
    private static bool SkipIndicatorPrefix()
    {
        try
        {
            // Looked up by its full hierarchy path; if it isn't found or the property wasn't
            // resolved, the set-up is still skipped and the other plugin's chat object stays as it
            // was.
            var chat = GameObject.Find("UI/HUD/HUD Canvas/HUD/Chat/Chat Text");
            if (chat != null && _chatObject != null)
            {
                _chatObject.SetValue(null, chat);
            }
        }
        catch (Exception e)
        {
            Suppressed.Report("Toggle Mute indicator skip", e);
        }
        // Always false, so the plugin's own set-up never runs in this mode, even after an
        // exception.
        return false;
    }

    private static void Postfix()
    {
        try
        {
            // An existing MutedText means the indicator is already placed, so it isn't built
            // twice; this early return also happens before the one-time report, leaving it for a
            // later Start.
            if (GameObject.Find("MutedText") != null)
            {
                return;
            }
            // Without EnergyMax the set-up isn't invoked, and the report below records that
            // EnergyMax was missing.
            var energyReady = GameObject.Find("EnergyMax") != null;
            if (energyReady)
            {
                _setup.Invoke(null, null);
            }
            // The result is reported once.
            if (!_reported)
            {
                _reported = true;
                // Checked again after the invoke, so the log reflects whether the set-up actually
                // produced MutedText.
                var placed = GameObject.Find("MutedText") != null;
                Plugin.Log.LogInfo(placed
                    ? "[Mod guards] Toggle Mute's MUTED indicator set up (its own attempt at HUD start runs too early; the error it logs just before this can be ignored)."
                    : $"[Mod guards] Toggle Mute's MUTED indicator still couldn't be set up (EnergyMax text found: {energyReady}).");
            }
        }
        catch (Exception e)
        {
            Suppressed.Report("Toggle Mute HUD retry", e);
        }
    }
}

// "CartSpeedSync": its PhysGrabCart steer postfix only runs on the host (or in singleplayer), and only
// for carts whose rigidbody is not kinematic.
internal static class CartSpeedSyncKinematicGuard
{
    private static readonly AccessTools.FieldRef<PhysGrabCart, Rigidbody> CartRb =
        AccessTools.FieldRefAccess<PhysGrabCart, Rigidbody>("rb");

    internal static bool TryApply(Harmony harmony)
    {
        // An absent plugin and a renamed type both end in a null postfix and a not-applied result.
        var patches = Plugin.ModLoaded("discjenny.CartSpeedSync") ? AccessTools.TypeByName("CartSpeedSync.PhysGrabCartPatches") : null;
        var postfix = patches != null ? AccessTools.Method(patches, "CartSteerPostfix") : null;
        if (postfix == null)
        {
            return false;
        }

        harmony.Patch(postfix, prefix: new HarmonyMethod(typeof(CartSpeedSyncKinematicGuard), nameof(Prefix)));
        return true;
    }

    /// <summary>
    /// Returning false skips the other plugin's steer postfix. On a multiplayer client it is always
    /// skipped; on the host or in singleplayer it runs only when the cart's rb is set and not
    /// kinematic.
    /// </summary>
    private static bool Prefix(PhysGrabCart __0)
    {
        try
        {
            if (__0 == null || !SemiFunc.IsMasterClientOrSingleplayer())
            {
                return false;
            }
            var rb = CartRb(__0);
            return rb != null && !rb.isKinematic;
        }
        catch (Exception e)
        {
            Suppressed.Report("CartSpeedSync guard", e);
            // Unlike CrouchCrawlLoadingGuard, an exception here lets the postfix run, so a failed
            // check leaves the other plugin's steering as it was.
            return true;
        }
    }
}

// "GameTools" (zichen.gametools): SyncProhibitOthersToRoom is skipped when the room's
// GT_ProhibitOthers property already equals the local setting.
internal static class GameToolsRoomSyncGuard
{
    internal static bool TryApply(Harmony harmony)
    {
        var plugin = Plugin.ModLoaded("zichen.gametools") ? AccessTools.TypeByName("Zichen_GameTools.Plugin") : null;
        // Type.EmptyTypes selects the parameterless overloads; IsProhibitOthersEnabled must return
        // bool so that it can be bound to a Func<bool>.
        var sync = plugin != null ? AccessTools.Method(plugin, "SyncProhibitOthersToRoom", Type.EmptyTypes) : null;
        var isEnabled = plugin != null ? AccessTools.Method(plugin, "IsProhibitOthersEnabled", Type.EmptyTypes) : null;
        if (sync == null || isEnabled == null || isEnabled.ReturnType != typeof(bool))
        {
            return false;
        }

        // Binding without a target requires a static method; anything else throws here and is
        // caught by TryGuard. It is assigned before the patch, so the prefix never sees it null.
        _isEnabled = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), isEnabled);
        harmony.Patch(sync, prefix: new HarmonyMethod(typeof(GameToolsRoomSyncGuard), nameof(Prefix)));
        return true;
    }

    private const string Key = "GT_ProhibitOthers";
    private static Func<bool> _isEnabled;

    private static bool Prefix()
    {
        try
        {
            var room = PhotonNetwork.CurrentRoom;
            // The sync runs unless the room already holds a bool under the key equal to the local
            // setting. Example: the room holds true and the setting is true, so the sync is
            // skipped; no room, no key, a non-bool value, or a different bool all let it run.
            return room == null || room.CustomProperties == null || !room.CustomProperties.TryGetValue(Key, out var current)
                || current is not bool b || b != _isEnabled();
        }
        catch (Exception e)
        {
            Suppressed.Report("GameTools room sync guard", e);
            // On an exception the sync runs as normal.
            return true;
        }
    }
}

// "GameTools" (zichen.gametools) lets players post kill, revive and heal requests for another player
// in their own Photon properties (GT_ReqKill_/GT_ReqRevive_/GT_ReqHeal_ followed by the target's actor
// number or Steam id). Requests aimed at this player are dropped unless they come from the host; the
// host's plain revive request is dropped too (the host's own revive does it), and a kill + revive from
// the host at the same time is dropped. A host heal request is acted on once: after the local player
// is healed, the leftover keys are removed.
internal static class GameToolsRemoteControlGuard
{
    /// <summary>
    /// The target id is whatever follows one of these prefixes in a string key.
    /// </summary>
    private static readonly string[] Kinds = ["GT_ReqKill_", "GT_ReqRevive_", "GT_ReqHeal_"];
    private static readonly AccessTools.FieldRef<PlayerHealth, PlayerAvatar> HealthAvatar =
        AccessTools.FieldRefAccess<PlayerHealth, PlayerAvatar>("playerAvatar");
    /// <summary>
    /// Each flag lets its message be logged only the first time in the process.
    /// </summary>
    private static bool _loggedBlock, _loggedLoop, _loggedSelfRevive, _loggedHostStrip, _loggedHealOnce;
    private static Photon.Realtime.Player _healFrom;
    /// <summary>
    /// A pending heal request found by Postfix from the host; HealPostfix consumes it after the
    /// local player is healed and then clears both fields.
    /// </summary>
    private static System.Collections.Generic.List<object> _healKeys;

    internal static bool TryApply(Harmony harmony)
    {
        if (!Plugin.ModLoaded("zichen.gametools"))
        {
            return false;
        }
        // Photon uses this method to merge a player's property changes into CustomProperties, so
        // the postfix edits that cached table in place after each update.
        var internalCache = AccessTools.Method(typeof(Photon.Realtime.Player), nameof(Photon.Realtime.Player.InternalCacheProperties));
        if (internalCache == null)
        {
            return false;
        }
        harmony.Patch(internalCache, postfix: new HarmonyMethod(typeof(GameToolsRemoteControlGuard), nameof(Postfix)));
        // The heal and host-side patches are optional: the guard counts as applied once the cache
        // postfix is installed, even if these methods aren't found.
        var heal = AccessTools.Method(typeof(PlayerHealth), nameof(PlayerHealth.Heal));
        if (heal != null)
        {
            harmony.Patch(heal, postfix: new HarmonyMethod(typeof(GameToolsRemoteControlGuard), nameof(HealPostfix)));
        }
        var setProps = AccessTools.Method(typeof(Photon.Realtime.Player), nameof(Photon.Realtime.Player.SetCustomProperties));
        if (setProps != null)
        {
            harmony.Patch(setProps, prefix: new HarmonyMethod(typeof(GameToolsRemoteControlGuard), nameof(HostSetPrefix)));
        }
        return true;
    }

    /// <summary>
    /// Acts only while a host heal is pending and the healed avatar is the local player. It then
    /// removes the pending keys from this machine's cached copy of the host's properties, so the
    /// request no longer appears there, and clears the pending state.
    /// </summary>
    private static void HealPostfix(PlayerHealth __instance)
    {
        try
        {
            if (_healKeys == null || __instance == null)
            {
                return;
            }
            var target = HealthAvatar(__instance);
            if (target == null || target != SemiFunc.PlayerAvatarLocal())
            {
                return;
            }
            // If the stored player is null, no keys are removed, but the pending state is still
            // cleared.
            var props = _healFrom?.CustomProperties;
            if (props != null)
            {
                foreach (var key in _healKeys)
                {
                    props.Remove(key);
                }
            }
            _healFrom = null;
            _healKeys = null;
            if (!_loggedHealOnce)
            {
                _loggedHealOnce = true;
                Plugin.Log.LogInfo("[Mod guards] The host's GameTools heal request healed you once; its leftover request is ignored (it kept healing you to full 10 times a second).");
            }
        }
        catch (Exception e)
        {
            Suppressed.Report("GameTools heal-once guard", e);
        }
    }

    // Host only: revive requests are taken out of the properties the host posts. When nothing else is
    // left, the call is skipped and reported as done.
    private static bool HostSetPrefix(Photon.Realtime.Player __instance, ExitGames.Client.Photon.Hashtable propertiesToSet, ref bool __result)
    {
        try
        {
            // Only posts made by the local player while this machine is master client are
            // filtered; any other call, or an empty table, goes through untouched.
            if (__instance == null || !__instance.IsLocal || !PhotonNetwork.IsMasterClient || propertiesToSet == null || propertiesToSet.Count == 0)
            {
                return true;
            }
            System.Collections.Generic.List<object> revives = null;
            // Keys are collected first and removed afterwards, because removing from the Hashtable
            // while enumerating its Keys would throw. A revive key with a null value is kept,
            // because in Photon a null value deletes a property, so clearing an earlier request
            // still goes out.
            foreach (var key in propertiesToSet.Keys)
            {
                if (key is string s && s.StartsWith("GT_ReqRevive_", StringComparison.Ordinal) && propertiesToSet[key] != null)
                {
                    (revives ??= []).Add(key);
                }
            }
            if (revives == null)
            {
                return true;
            }
            foreach (var key in revives)
            {
                // The caller's table is changed in place, so the removal also shows in any table
                // the caller reuses.
                propertiesToSet.Remove(key);
            }
            if (!_loggedHostStrip)
            {
                _loggedHostStrip = true;
                Plugin.Log.LogInfo("[Mod guards] GameTools revives players with the host's own revive only; its extra self-revive request (which looped for players with GameTools) isn't posted.");
            }
            // If only revive keys were posted, the table is now empty, so the original is skipped
            // and true is reported as if sending succeeded. A table holding a revive key and one
            // other key sends only the other key.
            if (propertiesToSet.Count == 0)
            {
                __result = true;
                return false;
            }
        }
        catch (Exception e)
        {
            Suppressed.Report("GameTools host revive request guard", e);
        }
        // After an exception the original runs with whatever removals were already made.
        return true;
    }

    /// <summary>
    /// For each remote player, this finds request keys aimed at this machine and then decides by
    /// sender: a non-host loses all of them. From the host, a heal is remembered for HealPostfix, a
    /// lone revive is dropped, kill plus revive drops both but keeps the heal, and a lone kill
    /// stays.
    /// </summary>
    private static void Postfix(Photon.Realtime.Player __instance)
    {
        try
        {
            if (__instance == null || __instance.IsLocal || __instance.CustomProperties == null)
            {
                return;
            }

            var actorId = PhotonNetwork.LocalPlayer?.ActorNumber.ToString();
            // The Steam id is null when the Steam client isn't initialised, so then only
            // actor-number keys match.
            var steamId = SteamClient.IsValid ? SteamClient.SteamId.ToString() : null;
            var props = __instance.CustomProperties;
            var ours = new List<object>();
            var kill = false;
            var revive = false;

            // Matching keys are collected into ours and removed only after this loop, since
            // removing while enumerating Keys would throw.
            foreach (var key in props.Keys)
            {
                if (key is not string text)
                {
                    continue;
                }
                foreach (var kind in Kinds)
                {
                    if (!text.StartsWith(kind, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    var target = text.Substring(kind.Length);
                    // && binds tighter than ||, so this is an actor match or a Steam match; local
                    // actor 3 matches GT_ReqKill_3 but not GT_ReqKill_31.
                    if (actorId != null && target == actorId || steamId != null && target == steamId)
                    {
                        ours.Add(key);
                        kill |= kind == "GT_ReqKill_";
                        revive |= kind == "GT_ReqRevive_";
                    }
                }
            }

            if (ours.Count == 0)
            {
                return;
            }

            // Heal keys are recorded before the removals below and are never removed by them, so
            // HealPostfix can clear them later; a newer host update overwrites any pending heal.
            if (__instance.IsMasterClient)
            {
                var heals = ours.FindAll(k => k is string s && s.StartsWith("GT_ReqHeal_", StringComparison.Ordinal));
                if (heals.Count > 0)
                {
                    _healFrom = __instance;
                    _healKeys = heals;
                }
            }

            if (!__instance.IsMasterClient)
            {
                // Every matching key from a non-host is removed, so no request aimed at this
                // player is left in the cached properties.
                foreach (var key in ours)
                {
                    props.Remove(key);
                }
                if (!_loggedBlock)
                {
                    _loggedBlock = true;
                    Plugin.Log.LogInfo("[Mod guards] Ignored a GameTools kill/revive/heal request aimed at you from " + __instance.NickName + " (not the host).");
                }
            }
            else if (revive && !kill)
            {
                // From the host, a revive on its own is dropped while any heal key stays.
                foreach (var key in ours)
                {
                    if (key is string s && s.StartsWith("GT_ReqRevive_", StringComparison.Ordinal))
                    {
                        props.Remove(key);
                    }
                }
                if (!_loggedSelfRevive)
                {
                    _loggedSelfRevive = true;
                    Plugin.Log.LogInfo("[Mod guards] Ignored the host's GameTools revive request for you; the host's own revive does it (a self-revive only works on your screen and loops).");
                }
            }
            else if (kill && revive)
            {
                // Kill and revive together: both are removed and any heal is kept for HealPostfix.
                foreach (var key in ours)
                {
                    if (key is string s && !s.StartsWith("GT_ReqHeal_", StringComparison.Ordinal))
                    {
                        props.Remove(key);
                    }
                }
                if (!_loggedLoop)
                {
                    _loggedLoop = true;
                    Plugin.Log.LogInfo("[Mod guards] Ignored a GameTools kill + revive requested at the same time by the host (" + __instance.NickName + "); that combination loops.");
                }
            }
        }
        catch (Exception e)
        {
            Suppressed.Report("GameTools remote control guard", e);
        }
    }
}
