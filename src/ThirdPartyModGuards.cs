using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using Steamworks;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace REPOFixesPlus;

/// <summary>
/// Small fixes for some OTHER mods' bugs, applied when (and only when) one of those mods is loaded.
/// Each one safely does nothing if the mod or its API isn't there.
/// </summary>
internal static class ThirdPartyModGuards
{
    internal static int TryApply(Harmony harmony)
    {
        int applied = 0;

        if (CartSpeedSyncKinematicGuard.TryApply(harmony))
        {
            applied++;
            Plugin.Log.LogInfo("[Mod guards] CartSpeedSync found; skipping its cart steering on carts this machine doesn't simulate.");
        }
        if (GameToolsRoomSyncGuard.TryApply(harmony))
        {
            applied++;
            Plugin.Log.LogInfo("[Mod guards] GameTools found; ProhibitOthers is only re-sent to the room when it actually changes.");
        }
        if (CrouchCrawlLoadingGuard.TryApply(harmony))
        {
            applied++;
            Plugin.Log.LogInfo("[Mod guards] CrouchAndCrawlSprint found; its crawl is held while the level is loading.");
        }
        if (ToggleMuteUsesGameMute.TryApply(harmony))
        {
            applied++;
            ToggleMuteHudRetry.ShowIndicator = false; // the game's own mute sign shows the state
            Plugin.Log.LogInfo("[Mod guards] Toggle Mute found; its key now uses the game's own mute (the MUTED sign shows, and others see you're muted).");
        }
        if (ToggleMuteHudRetry.TryApply(harmony))
        {
            applied++;
            Plugin.Log.LogInfo(ToggleMuteHudRetry.ShowIndicator
                ? "[Mod guards] Toggle Mute found; its MUTED indicator is set up again once the HUD is ready."
                : "[Mod guards] Toggle Mute found; its on-screen MUTED text is turned off (ToggleMuteShowIndicator = false). Muting still works.");
        }
        if (GameToolsRemoteControlGuard.TryApply(harmony))
        {
            applied++;
            Plugin.Log.LogInfo("[Mod guards] GameTools found; only the host can remotely kill, revive or heal you, and a kill + revive requested at the same time is ignored.");
        }
        if (GameToolsExtractionReviveGuard.TryApply(harmony))
        {
            applied++;
            Plugin.Log.LogInfo("[Mod guards] GameTools found; its extraction-point auto revive waits while an extraction is running, so the game revives those players when it finishes.");
        }
        if (GameToolsCartReviveSpot.TryApply(harmony))
        {
            applied++;
            Plugin.Log.LogInfo("[Mod guards] GameTools found; a head revived on a cart is moved to the floor beside the cart first, so the player isn't revived inside it.");
        }
        if (GameToolsCartReviveGuard.TryApply(harmony))
        {
            applied++;
            Plugin.Log.LogInfo("[Mod guards] GameTools found; a player who dies in a cart is only cart-revived once their head has been taken out and put back.");
        }
        if (HaulerValuablesOnlyGuard.TryApply(harmony))
        {
            applied++;
            Plugin.Log.LogInfo("[Mod guards] Hauler Unlimited Storage found; the hauler only takes valuables again (non-valuables were being destroyed for $0).");
        }
        if (SoloHudNameTagGuard.TryApply(harmony))
        {
            applied++;
            Plugin.Log.LogInfo("[Mod guards] SoloHUD found; players' name tags show in levels again (its minimap keeps the map switched on, which hid them).");
        }
        if (AdminMenuJoinGuard.TryApply(harmony))
        {
            applied++;
            Plugin.Log.LogInfo("[Mod guards] Repo Admin Menu found; its per-player checks skip players whose Steam ID isn't known yet (they threw when someone joined).");
        }
        if (RepoCasinoCardCleanup.TryApply(harmony))
        {
            applied++;
            Plugin.Log.LogInfo("[Mod guards] RepoCasino found; blackjack cards are removed when a hand ends instead of piling up hidden.");
        }
        if (BetterMapFixerIconGuard.TryApply(harmony))
        {
            applied++;
            Plugin.Log.LogInfo("[Mod guards] BetterMap Fixer found; a player gets one map icon, not a new one for every revive message.");
        }
        if (TalkingNameGuard.TryApply(harmony))
        {
            applied++;
            Plugin.Log.LogInfo("[Mod guards] See who is talking found; it shows the talking player's real name.");
        }
        if (DamageShowWelcomeGuard.TryApply())
        {
            applied++;
            Plugin.Log.LogInfo("[Mod guards] XH DamageShow & EnemyHealthBar found; its welcome popup is hidden (health bars and damage numbers are unchanged).");
        }

        return applied;
    }
}

/// <summary>Repo Admin Menu's per-player checks use a player's Steam ID, which is still empty when a player has just
/// joined; they threw there. Guarding the Steam ID in those methods fixes it.</summary>
internal static class AdminMenuJoinGuard
{
    private static readonly AccessTools.FieldRef<PlayerAvatar, string> SteamID =
        AccessTools.FieldRefAccess<PlayerAvatar, string>("steamID");

    internal static bool TryApply(Harmony harmony)
    {
        System.Type? type = Plugin.ModLoaded("proferabg.REPO.RepoAdminMenu")
            ? AccessTools.TypeByName("RepoAdminMenu.Settings")
            : null;
        if (type == null) return false;

        int count = 0;
        foreach (MethodInfo method in AccessTools.GetDeclaredMethods(type))
        {
            ParameterInfo[] ps = method.GetParameters();
            if (method.IsStatic && method.ReturnType == typeof(bool) && method.Name.StartsWith("is", StringComparison.Ordinal)
                && ps.Length == 1 && ps[0].ParameterType == typeof(PlayerAvatar))
            {
                harmony.Patch(method, prefix: new HarmonyMethod(typeof(AdminMenuJoinGuard), nameof(Prefix)));
                count++;
            }
        }
        return count > 0;
    }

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

/// <summary>DamageShow & EnemyHealthBar shows a welcome popup once, guarded by its "once" flag. Setting that flag up
/// front means the popup never shows. Its health bars and damage numbers are unchanged.</summary>
internal static class DamageShowWelcomeGuard
{
    internal static bool TryApply()
    {
        if (!Plugin.ModLoaded("com.XhPlugin.Repo_Mod"))
        {
            return false;
        }

        BepInEx.BaseUnityPlugin? main = global::BepInEx.Bootstrap.Chainloader.PluginInfos["com.XhPlugin.Repo_Mod"].Instance;
        System.Type? patches = main != null
            ? main.GetType().Assembly.GetType("REPO_MOD.ExtractionPoint_Patches")
            : null;
        FieldInfo? once = patches != null ? AccessTools.Field(patches, "once") : null;
        if (once == null || once.FieldType != typeof(bool)) return false;

        once.SetValue(null, true);
        return true;
    }
}

/// <summary>Hauler Unlimited Storage lets non-valuables into the box's validObjectsInBox list, where they were destroyed
/// for $0. Keeping only the valuables in that list fixes it.</summary>
internal static class HaulerValuablesOnlyGuard
{
    private static readonly AccessTools.FieldRef<ItemValuableBox, System.Collections.Generic.List<PhysGrabObject>> ValidObjects =
        AccessTools.FieldRefAccess<ItemValuableBox, System.Collections.Generic.List<PhysGrabObject>>("validObjectsInBox");

    internal static bool TryApply(Harmony harmony)
    {
        MethodInfo? method = Plugin.ModLoaded("repo.hauler.unlimited")
            ? AccessTools.Method(typeof(ItemValuableBox), nameof(ItemValuableBox.OnObjectsFound))
            : null;
        if (method == null) return false;
        harmony.Patch(method, postfix: new HarmonyMethod(typeof(HaulerValuablesOnlyGuard), nameof(Postfix)));
        return true;
    }

    private static void Postfix(ItemValuableBox __instance)
    {
        try
        {
            ValidObjects(__instance)?.RemoveAll(o => o == null || o.GetComponent<ValuableObject>() == null);
        }
        catch (Exception e) { Suppressed.Report("Hauler valuables-only guard", e); }
    }
}

/// <summary>CrouchAndCrawlSprint runs its crouch tick while the level is being set up. Skipping the tick until the
/// level can be used holds its crawl while loading.</summary>
internal static class CrouchCrawlLoadingGuard
{
    internal static bool TryApply(Harmony harmony)
    {
        System.Type? type = Plugin.ModLoaded("TechedCrayon413.CrouchAndCrawlSprint")
            ? AccessTools.TypeByName("CrouchAndCrawlSprint.Patch_PlayerController")
            : null;
        MethodInfo? method = type != null ? AccessTools.Method(type, "Postfix") : null;
        if (method == null) return false;

        harmony.Patch(method, prefix: new HarmonyMethod(typeof(CrouchCrawlLoadingGuard), nameof(Prefix)));
        return true;
    }

    /// <summary>Only run the crouch tick once the player, the crouch helpers and a non-menu level are there.</summary>
    private static bool Prefix(PlayerController __0)
    {
        try
        {
            return __0 != null && __0.playerAvatarScript != null
                && PlayerCollisionStand.instance != null && CameraCrouchPosition.instance != null
                && !SemiFunc.MenuLevel();
        }
        catch (Exception e) { Suppressed.Report("CrouchAndCrawlSprint guard", e); return false; }
    }
}

/// <summary>Toggle Mute mutes players' voices on its own key. This makes the key switch the game's own mute instead,
/// which turns on the MUTED sign and shows others you're muted. Only its voice chat update Postfix is replaced.</summary>
internal static class ToggleMuteUsesGameMute
{
    private static readonly AccessTools.FieldRef<DataDirector, bool> GameMute =
        AccessTools.FieldRefAccess<DataDirector, bool>("toggleMute");
    private static PropertyInfo? _state;
    private static PropertyInfo? _chatObject;
    private static PropertyInfo? _enabled;
    private static bool _synced;

    internal static bool TryApply(Harmony harmony)
    {
        System.Type? chatPatches = Plugin.ModLoaded("soundedsquash.togglemute")
            ? AccessTools.TypeByName("MuteToggle.Patches.PlayerVoiceChatPatches")
            : null;
        System.Type? settings = chatPatches != null ? AccessTools.TypeByName("MuteToggle.Settings") : null;
        MethodInfo? chatUpdate = chatPatches != null
            ? AccessTools.Method(chatPatches, "PlayerVoiceChatUpdatePostfix")
            : null;
        _state = settings != null ? AccessTools.Property(settings, "MuteToggleState") : null;
        _chatObject = settings != null ? AccessTools.Property(settings, "ChatGameObject") : null;
        _enabled = settings != null ? AccessTools.Property(settings, "IsToggleMuteModEnabled") : null;
        if (chatUpdate == null || _state == null || _enabled == null) return false;

        harmony.Patch(chatUpdate, prefix: new HarmonyMethod(typeof(ToggleMuteUsesGameMute), nameof(Prefix)));
        return true;
    }

    /// <summary>Use the game's mute on the key; skip Toggle Mute's own mute. While chat is open the key does nothing.
    /// Its mute readout (MuteToggleState) stays in step.</summary>
    private static bool Prefix(bool __1)
    {
        try
        {
            if (_enabled!.GetValue(null) is not BepInEx.Configuration.ConfigEntry<bool> enabled || !enabled.Value) return false;
            DataDirector? director = DataDirector.instance;
            if (director == null || !__1) return false;
            if (!_synced)
            {
                _synced = true;
                if (_state!.GetValue(null) is bool s && !s) GameMute(director) = true;
            }
            GameObject? chat = _chatObject?.GetValue(null) as GameObject;
            if (!(chat != null && chat.activeSelf) && SemiFunc.InputDown(InputKey.Mute)) // chat is typing otherwise
                GameMute(director) = !GameMute(director);
            _state!.SetValue(null, !GameMute(director));
        }
        catch (Exception e) { Suppressed.Report("Toggle Mute key", e); }
        return false;
    }
}

/// <summary>Toggle Mute's MUTED sign is set up on HUDCanvas.Awake, which runs before the game's energy HUD has been made.
/// This runs its HUD setup again on EnergyUI.Start, which runs a moment later, so the sign is set up.
/// Only needed when the indicator is wanted.</summary>
internal static class ToggleMuteHudRetry
{
    /// <summary>True: set up the MUTED sign once the HUD is ready. False: skip Toggle Mute's HUD setup and point its
    /// chat object at the game's chat text instead.</summary>
    internal static bool ShowIndicator = true;
    private static MethodInfo? _setup;
    private static PropertyInfo? _chatObject;
    private static bool _reported;

    internal static bool TryApply(Harmony harmony)
    {
        System.Type? hudPatches = Plugin.ModLoaded("soundedsquash.togglemute")
            ? AccessTools.TypeByName("MuteToggle.Patches.HUDCanvasPatches")
            : null;
        _setup = hudPatches != null ? AccessTools.Method(hudPatches, "HUDCanvasAwakePostfix") : null;
        if (_setup == null || _setup.GetParameters().Length != 0) return false;

        if (!ShowIndicator)
        {
            System.Type? settings = AccessTools.TypeByName("MuteToggle.Settings");
            _chatObject = settings != null ? AccessTools.Property(settings, "ChatGameObject") : null;
            harmony.Patch(_setup, prefix: new HarmonyMethod(typeof(ToggleMuteHudRetry), nameof(SkipIndicatorPrefix)));
            return true;
        }

        System.Type energyUi = typeof(EnergyUI);
        MethodInfo? start = AccessTools.Method(energyUi, "Start");
        if (start == null) return false;

        harmony.Patch(start, postfix: new HarmonyMethod(typeof(ToggleMuteHudRetry), nameof(Postfix)));
        return true;
    }

    /// <summary>Instead of Toggle Mute's HUD setup: point its chat object at the game's chat text, then skip the setup.</summary>
    private static bool SkipIndicatorPrefix()
    {
        try
        {
            GameObject? chat = GameObject.Find("UI/HUD/HUD Canvas/HUD/Chat/Chat Text");
            if (chat != null && _chatObject != null) _chatObject.SetValue(null, chat);
        }
        catch (Exception e) { Suppressed.Report("Toggle Mute indicator skip", e); }
        return false;
    }

    private static void Postfix()
    {
        try
        {
            if (GameObject.Find("MutedText") != null) return; // its own attempt (which runs too early) worked
            bool energyReady = GameObject.Find("EnergyMax") != null;
            if (energyReady) _setup!.Invoke(null, null);
            if (!_reported)
            {
                _reported = true;
                Plugin.Log.LogInfo(GameObject.Find("MutedText") != null
                    ? "[Mod guards] Toggle Mute's MUTED indicator set up (its own attempt at HUD start runs too early; the error it logs just before this can be ignored)."
                    : $"[Mod guards] Toggle Mute's MUTED indicator still couldn't be set up (EnergyMax text found: {energyReady}).");
            }
        }
        catch (Exception e) { Suppressed.Report("Toggle Mute HUD retry", e); }
    }
}

/// <summary>CartSpeedSync's steering Postfix ran on every cart on the level, even ones this machine doesn't simulate.
/// Limiting its work to the carts this machine simulates fixes it.</summary>
internal static class CartSpeedSyncKinematicGuard
{
    private static readonly AccessTools.FieldRef<PhysGrabCart, Rigidbody> CartRb =
        AccessTools.FieldRefAccess<PhysGrabCart, Rigidbody>("rb");

    internal static bool TryApply(Harmony harmony)
    {
        System.Type? patch = Plugin.ModLoaded("discjenny.CartSpeedSync")
            ? AccessTools.TypeByName("CartSpeedSync.PhysGrabCartPatches")
            : null;
        MethodInfo? steer = patch != null ? AccessTools.Method(patch, "CartSteerPostfix") : null;
        if (steer == null) return false;

        harmony.Patch(steer, prefix: new HarmonyMethod(typeof(CartSpeedSyncKinematicGuard), nameof(Prefix)));
        return true;
    }

    private static bool Prefix(PhysGrabCart __0)
    {
        try
        {
            PhysGrabCart cart = __0;
            if (cart == null || !SemiFunc.IsMasterClientOrSingleplayer()) return false;
            Rigidbody? body = CartRb(cart);
            return body != null && !body.isKinematic;
        }
        catch (Exception e) { Suppressed.Report("CartSpeedSync guard", e); return true; } // on a problem, let the original run
    }
}

/// <summary>GameTools re-sends "ProhibitOthers" to the room each time it syncs. It's sent to the room only when it
/// really changes.</summary>
internal static class GameToolsRoomSyncGuard
{
    private const string Key = "GT_ProhibitOthers";
    private static Func<bool>? _isEnabled;

    internal static bool TryApply(Harmony harmony)
    {
        System.Type? plugin = Plugin.ModLoaded("zichen.gametools")
            ? AccessTools.TypeByName("Zichen_GameTools.Plugin")
            : null;
        MethodInfo? sync = plugin != null ? AccessTools.Method(plugin, "SyncProhibitOthersToRoom") : null;
        MethodInfo? enabled = plugin != null ? AccessTools.Method(plugin, "IsProhibitOthersEnabled") : null;
        if (sync == null || enabled == null || enabled.ReturnType != typeof(bool)) return false;

        _isEnabled = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), enabled);
        harmony.Patch(sync, prefix: new HarmonyMethod(typeof(GameToolsRoomSyncGuard), nameof(Prefix)));
        return true;
    }

    /// <summary>Skip the re-sync unless the room's current value (or its absence) differs from the new one.</summary>
    private static bool Prefix()
    {
        try
        {
            Photon.Realtime.Room? room = Photon.Pun.PhotonNetwork.CurrentRoom;
            if (room == null || room.CustomProperties == null) return true;
            bool changed = !(room.CustomProperties.TryGetValue(Key, out object? old) && old is bool b && b == _isEnabled!());
            return changed; // true -> the original syncs; false -> nothing to do
        }
        catch (Exception e) { Suppressed.Report("GameTools room sync guard", e); return true; }
    }
}

/// <summary>GameTools can be asked, through a player's properties, to kill / revive / heal another player. This removes
/// such a request aimed at this player unless it comes from the host. Of the host's requests, a revive alone (the host's
/// own revive does it) and a kill plus a revive at the same time (that loops) are removed, and a heal request heals
/// only once.</summary>
internal static class GameToolsRemoteControlGuard
{
    private static readonly string[] Kinds = { "GT_ReqKill_", "GT_ReqRevive_", "GT_ReqHeal_" };
    private static readonly AccessTools.FieldRef<PlayerHealth, PlayerAvatar> HealthAvatar =
        AccessTools.FieldRefAccess<PlayerHealth, PlayerAvatar>("playerAvatar");
    private static bool _loggedBlock;
    private static bool _loggedLoop;
    private static bool _loggedSelfRevive;
    private static bool _loggedHostStrip;
    private static bool _loggedHealOnce;
    private static Photon.Realtime.Player? _healFrom;
    private static List<object>? _healKeys;

    internal static bool TryApply(Harmony harmony)
    {
        if (!Plugin.ModLoaded("zichen.gametools"))
            return false;

        MethodInfo? method = AccessTools.Method(typeof(Photon.Realtime.Player), "InternalCacheProperties");
        if (method == null)
            return false;

        harmony.Patch(method, postfix: new HarmonyMethod(typeof(GameToolsRemoteControlGuard), nameof(Postfix)));

        // Once the host's heal request has healed this player, its leftover request is dropped.
        MethodInfo? heal = AccessTools.Method(typeof(PlayerHealth), nameof(PlayerHealth.Heal));
        if (heal != null)
            harmony.Patch(heal, postfix: new HarmonyMethod(typeof(GameToolsRemoteControlGuard), nameof(HealPostfix)));

        // The host's own revive request posted by GameTools is dropped; the host's usual revive does it.
        MethodInfo? set = AccessTools.Method(typeof(Photon.Realtime.Player), nameof(Photon.Realtime.Player.SetCustomProperties));
        if (set != null)
            harmony.Patch(set, prefix: new HarmonyMethod(typeof(GameToolsRemoteControlGuard), nameof(HostSetPrefix)));
        return true;
    }

    private static void HealPostfix(PlayerHealth __instance)
    {
        try
        {
            if (_healKeys == null || __instance == null)
                return;
            PlayerAvatar avatar = HealthAvatar(__instance);
            if (avatar == null || avatar != SemiFunc.PlayerAvatarLocal())
                return;

            Hashtable? props = _healFrom?.CustomProperties;
            if (props != null)
            {
                foreach (object key in _healKeys)
                    props.Remove(key);
            }

            _healFrom = null;
            _healKeys = null;
            if (!_loggedHealOnce)
            {
                _loggedHealOnce = true;
                Plugin.Log.LogInfo("[Mod guards] The host's GameTools heal request healed you once; its leftover request is ignored (it kept healing you to full 10 times a second).");
            }
        }
        catch (Exception e) { Suppressed.Report("GameTools heal-once guard", e); }
    }

    private static bool HostSetPrefix(Photon.Realtime.Player __instance, Hashtable propertiesToSet, ref bool __result)
    {
        try
        {
            if (__instance == null || !__instance.IsLocal || !Photon.Pun.PhotonNetwork.IsMasterClient
                || propertiesToSet is not { Count: > 0 })
                return true;

            List<object>? stripped = null;
            foreach (object? key in propertiesToSet.Keys)
                if (key is string k && k.StartsWith("GT_ReqRevive_", StringComparison.Ordinal) && propertiesToSet[key] != null)
                    (stripped ??= new List<object>()).Add(key);
            if (stripped == null) return true;

            foreach (object key in stripped)
                propertiesToSet.Remove(key);
            if (!_loggedHostStrip)
            {
                _loggedHostStrip = true;
                Plugin.Log.LogInfo("[Mod guards] GameTools revives players with the host's own revive only; its extra self-revive request (which looped for players with GameTools) isn't posted.");
            }

            if (propertiesToSet.Count == 0) // nothing else in this change: skip it rather than send an empty one
            {
                __result = true;
                return false;
            }
        }
        catch (Exception e) { Suppressed.Report("GameTools host revive request guard", e); }
        return true;
    }

    private static void Postfix(Photon.Realtime.Player __instance)
    {
        try
        {
            if (__instance == null || __instance.IsLocal || __instance.CustomProperties == null)
                return;

            string? mine = Photon.Pun.PhotonNetwork.LocalPlayer?.ActorNumber.ToString();
            string? steam = SteamClient.IsValid ? SteamClient.SteamId.ToString() : null;
            Hashtable props = __instance.CustomProperties;
            List<object> mineKeys = new List<object>();
            bool asksKill = false, asksRevive = false;
            foreach (object? raw in props.Keys)
            {
                if (raw is not string key) continue;
                foreach (string kind in Kinds)
                {
                    if (!key.StartsWith(kind, StringComparison.Ordinal)) continue;
                    string target = key.Substring(kind.Length);
                    if ((mine != null && target == mine) || (steam != null && target == steam))
                    {
                        mineKeys.Add(raw);
                        asksKill |= kind == "GT_ReqKill_";
                        asksRevive |= kind == "GT_ReqRevive_";
                    }
                }
            }
            if (mineKeys.Count == 0)
                return;

            if (__instance.IsMasterClient)
            {
                List<object> heals = mineKeys.FindAll(k => k is string s && s.StartsWith("GT_ReqHeal_", StringComparison.Ordinal));
                if (heals.Count > 0)
                {
                    _healFrom = __instance;
                    _healKeys = heals;
                }
            }

            if (!__instance.IsMasterClient)
            {
                foreach (object key in mineKeys) props.Remove(key);
                if (!_loggedBlock)
                {
                    _loggedBlock = true;
                    Plugin.Log.LogInfo($"[Mod guards] Ignored a GameTools kill/revive/heal request aimed at you from {__instance.NickName} (not the host).");
                }
            }
            else if (asksRevive && !asksKill) // host revives already give the game's own revive each time
            {
                foreach (object key in mineKeys)
                    if (key is string s && s.StartsWith("GT_ReqRevive_", StringComparison.Ordinal)) props.Remove(key);
                if (!_loggedSelfRevive)
                {
                    _loggedSelfRevive = true;
                    Plugin.Log.LogInfo("[Mod guards] Ignored the host's GameTools revive request for you; the host's own revive does it (a self-revive only works on your screen and loops).");
                }
            }
            else if (asksKill && asksRevive) // a kill plus a revive loops
            {
                foreach (object key in mineKeys)
                    if (key is string s && !s.StartsWith("GT_ReqHeal_", StringComparison.Ordinal)) props.Remove(key);
                if (!_loggedLoop)
                {
                    _loggedLoop = true;
                    Plugin.Log.LogInfo($"[Mod guards] Ignored a GameTools kill + revive requested at the same time by the host ({__instance.NickName}); that combination loops.");
                }
            }
        }
        catch (Exception e) { Suppressed.Report("GameTools remote control guard", e); }
    }
}
