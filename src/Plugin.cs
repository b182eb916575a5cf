/*
 * Loads the whole fix collection. Awake first carries over any settings file saved under the
 * earlier plugin id, then binds one switch per fix. Each enabled group of patch classes goes to
 * Apply, or to a helper's TryApply when the fix depends on another mod being present. Both paths
 * add to running applied and failed counts that end in one summary line. Start then looks for a
 * second copy loaded under the earlier id, removes its patches and disables it. The file also
 * holds Suppressed, a shared per-site counter for swallowed exceptions, plus two self-contained
 * patches: one for the pause-menu voice slider and one that rate-limits pupil-size sends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace REPOFixesPlus
{
    /// <summary>
    /// The plugin id is GUID, which also names the Harmony instance in Awake, so every patch this
    /// mod makes is registered under that one id. The soft dependencies below only put the listed
    /// mods ahead of this one in load order; a missing one never stops this plugin from loading.
    /// </summary>
    [BepInPlugin(GUID, "R.E.P.O Fixes+", "1.3.10")]
    // soft dependencies so these mods load first when they are installed
    [BepInDependency("zichen.latejoinnow", BepInDependency.DependencyFlags.SoftDependency)]  // Late Join Now
    [BepInDependency("discjenny.CartSpeedSync", BepInDependency.DependencyFlags.SoftDependency)] // Cart Speed Sync
    [BepInDependency("zichen.gametools", BepInDependency.DependencyFlags.SoftDependency)]     // Game Tools
    [BepInDependency("com.empress.gameboy", BepInDependency.DependencyFlags.SoftDependency)] //Empress Gameboy Emulator
    [BepInDependency("TechedCrayon413.CrouchAndCrawlSprint", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("soundedsquash.togglemute", BepInDependency.DependencyFlags.SoftDependency)] //Toggle Mute
    [BepInDependency("repo.hauler.unlimited", BepInDependency.DependencyFlags.SoftDependency)] //Hauler Unlimited Storage
    [BepInDependency("brineno.repo.latejoinplus", BepInDependency.DependencyFlags.SoftDependency)] //R.E.P.O Late Join+
    [BepInDependency("com.XhPlugin.Repo_Mod", BepInDependency.DependencyFlags.SoftDependency)] //XH DamageShow & EnemyHealthBar
    [BepInDependency("XiaoLei_See_who_is_talking", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("BetterMap.Fixer", BepInDependency.DependencyFlags.SoftDependency)] //BetterMap
    [BepInDependency("y_meny_IJJu3a.Casino", BepInDependency.DependencyFlags.SoftDependency)] //Casino
    [BepInDependency("com.solo.repo.solohud", BepInDependency.DependencyFlags.SoftDependency)] //SoloHUD
    [BepInDependency("proferabg.REPO.RepoAdminMenu", BepInDependency.DependencyFlags.SoftDependency)] //Admin Menu
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves as both the plugin id and the Harmony id; changing it would orphan existing
        /// settings files and break the duplicate-copy check, which tells the two copies apart by
        /// id.
        /// </summary>
        public const string GUID = "brineno.repo.fixes";
        /// <summary>
        /// Used twice: to find the earlier settings file's name pattern and to find and unpatch a
        /// second copy that is still installed under this id.
        /// </summary>
        private const string OldGuid = "brineno.repo.fixesplus"; // the pre-rename GUID, used by the double-install guard
        /// <summary>
        /// Set at the very start of Awake, because KeepOldSettings, Apply and the patch classes all
        /// log through it.
        /// </summary>
        internal static ManualLogSource Log;
        internal static Plugin Instance;

        /// <summary>
        /// Looks up the chainloader's table of loaded plugins by exact id, so it only sees plugins
        /// that loaded through the chainloader.
        /// </summary>
        internal static bool ModLoaded(string guid)
        {
            // A plugin that failed to load or was never installed has no entry, so this returns
            // false for both.
            return Chainloader.PluginInfos.ContainsKey(guid);
        }

        // LateJoinPlus publishes its conflict list; when it keeps the other copy of a
        // conflicting method, our copy stands down
        internal static bool LateJoinPlusActive()
        {
            // Returns true only when the late-join mod is loaded and none of its published
            // conflicts is marked KeepOther. Awake installs the extraction softlock patches only
            // when this returns false.
            if (!ModLoaded("brineno.repo.latejoinplus")) return false;
            // AppDomain data is a process-wide key/value slot, which lets the two plugins exchange
            // this list without referencing each other's assembly. The is-pattern is false when
            // the key is unset or holds another type, and then the method falls through to true.
            if (AppDomain.CurrentDomain.GetData("BrineNo.LJP.Conflicts") is string[][] conflicts)
                foreach (string[] c in conflicts)
                    if (c.Length > 2 && AppDomain.CurrentDomain.GetData("BrineNo.LJP.Conflict." + c[2]) as string == "KeepOther")
                        return false;
            // Example: the mod is loaded and publishes one entry whose third element is X. If the
            // data under key prefix plus X is the string KeepOther, the result is false and the
            // extraction patches apply; with any other value, or no entries, the result is true
            // and they are skipped.
            return true;
        }

        // copies this mod's pre-rename cfg over the new file when the new file doesn't exist yet
        private void KeepOldSettings()
        {
            // Any failure, such as a locked or unreadable file, is logged as a warning and Awake
            // continues with whatever the current file or the defaults hold.
            try
            {
                string oldCfg = Path.Combine(Paths.ConfigPath, "brineno.repo.fixesplus.cfg");
                // Copies only when the new file is absent, so an existing new-format file is never
                // overwritten and the copy happens at most once per install.
                if (File.Exists(oldCfg) && !File.Exists(Config.ConfigFilePath))
                {
                    // File.Copy is called without overwrite, so if the new file appeared between
                    // the check and here, it throws into the catch instead of replacing it.
                    File.Copy(oldCfg, Config.ConfigFilePath);
                    // The config object has already read its (missing) file, so it must be
                    // reloaded from disk for the copied values to be seen by the Bind calls that
                    // follow.
                    Config.Reload();
                    Log.LogInfo("Kept your settings from the old settings file.");
                }
            }
            catch (Exception e)
            {
                Log.LogWarning("Could not keep your old settings: " + e.Message);
            }
        }

        /// <summary>
        /// The order matters: the logger and instance are set first, old settings are migrated
        /// second, and only then are settings bound. Static settings read by patches are assigned
        /// before any patch is installed.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            Instance = this;

            // Must come before the first Config.Bind; a setting bound before the reload would keep
            // its default instead of the carried-over value.
            KeepOldSettings();

            var cfgEnemyTracker = Config.Bind("Fixes", "EnemyTrackerFix", true, "Fixes the KeyNotFoundException spam and stutter when a player joins mid-match, or an enemy spawns after they joined. Restart the game after changing.");
            var cfgGrabAntispam = Config.Bind("Fixes", "GrabBeamAntispam", true, "Stops the NullReferenceException log spam from the grab beam and player eye-tracking when a grabbed object is destroyed. Restart the game after changing.");
            var cfgGrabInstant = Config.Bind("Fixes", "InstantGrabBeam", true, "Makes your own grab beam turn on and off instantly in multiplayer instead of waiting on a network round-trip. Restart the game after changing.");
            var cfgRevive = Config.Bind("Fixes", "ReviveItemFix", true, "Stops the revive item getting stuck (and spamming errors every frame) when the dead player it locked onto leaves the game. Restart the game after changing.");
            var cfgJoinRetry = Config.Bind("Fixes", "ServerListJoinRetry", true, "When joining a lobby from the server list fails with \"Game closed\" or \"Game full\" (late-join hosts close their room for a few seconds while a level loads), retry the same lobby every 5 seconds, up to 4 times, instead of going back to the main menu. Restart the game after changing.");
            var cfgTeardownGuards = Config.Bind("Fixes", "LevelTeardownErrorGuards", true, "Stops error spam from game code that keeps running for a moment after a level is torn down (currently: the room lighting and fog right after you leave a match or get kicked), and from a player avatar that never finished setting up, which otherwise throws an error every frame (seen when someone in the lobby is on a different game version). Also lets the spectator camera clean up properly when you are revived, so the rest of the revive is not skipped. Restart the game after changing.");
            var cfgEnemyAttack = Config.Bind("Fixes", "EnemyAttackFix", true, "Stops a Tumbler freezing mid-chase (and throwing an error every frame) when the player it chases leaves the game (host), a Slow Walker (Trudge) getting stuck mid-attack and throwing an error every frame when a player in its vacuum range leaves or is cleaned up, and a Spewer's mouth staying stuck on a player (throwing an error every frame) after the level changes mid-attack. Restart the game after changing.");
            var cfgOtherMods = Config.Bind("Fixes", "OtherModGuards", true, "Skips wasted work in other mods, only if they're installed: CartSpeedSync pushing velocity onto carts this machine doesn't simulate (log spam that grows with level); GameTools re-sending its Prohibit Others room setting every 3 seconds when it hasn't changed, and GameTools letting any player remotely kill/revive/heal you (now only the host can, and a kill + revive at the same time, which loops, is ignored), and GameTools reviving heads at an extraction point while the extraction is running (the tube then killed them again, and the game's own revive at the end missed them); CrouchAndCrawlSprint running while the level loads; Toggle Mute's MUTED indicator missing; Hauler Unlimited Storage destroying non-valuables; and XH DamageShow & EnemyHealthBar's welcome popup. Restart the game after changing.");
            // read by ToggleMuteHudRetry
            ToggleMuteHudRetry.ShowIndicator = Config.Bind("Fixes", "ToggleMuteShowIndicator", true, "Requires Toggle Mute. On: its red MUTED text is fixed so it shows up. Off: the MUTED text isn't made at all (and Toggle Mute's \"Could not find text to clone\" error goes away); the mute toggle itself still works. Restart the game after changing.").Value;
            // The acceptable-value range keeps the setting between 10 and 60 seconds. Awake
            // installs the timeout patch only when the value is above 10, so the default of 30
            // patches and a value of 10 leaves the game untouched.
            var cfgConnectionTimeout = Config.Bind("Fixes", "ConnectionTimeoutSeconds", 30, new ConfigDescription("How long a network hiccup can last before Photon disconnects you (the game's default is 10). Raising it keeps short Wi-Fi/internet blips from kicking you out of a lobby - including your own. Only affects your own connection. Set to 10 to keep the game's default. Restart the game after changing.", new AcceptableValueRange<int>(10, 60)));
            var cfgQuiet = Config.Bind("Performance", "HideKinematicVelocityWarnings", true, "Hides Unity's \"Setting linear/angular velocity of a kinematic body is not supported\" warnings. Cosmetics (hair and outfit pieces) trigger them constantly; they change nothing in game but fill the log with thousands of lines. Restart the game after changing.");
            var cfgStackTraces = Config.Bind("Performance", "NoStackTracesOnInfoAndWarnings", true, "Stops Unity capturing a full stack trace every time the game or a mod writes an ordinary log line or warning. That capture allocates memory on every call and is a common source of garbage-collection stutter in heavily modded games. Errors keep their stack traces, so crash logs stay just as useful. Restart the game after changing.");
            var cfgExtraSlots = Config.Bind("Fixes", "ExtraSlotsKeepItems", true, "For mods that add inventory slots (e.g. ExtraSlots): the game only remembers slots 1-3 between levels, so items in slot 4+ end up loose in the truck. This remembers the extra slots too and puts those items back. Only matters on the host. Restart the game after changing.");
            var cfgGameboy = Config.Bind("Fixes", "GameboyPauseWhenIdle", true, "Requires Empress Gameboy Emulator. Pauses the host's Game Boy when nobody is at the controls instead of emulating and streaming its screen to every player all session. Resumes exactly where it left off when someone presses E. Does nothing if that mod isn't installed. Restart the game after changing.");
            var cfgSpawned = Config.Bind("Fixes", "SpawnedItemsKeep", true, "Host only. Items spawned by a mod (e.g. Repo Admin Menu's spawn menu) count as owned, like shop items: they come back in the truck next level and no longer take over items players already have in their slots. Restart the game after changing.");
            var cfgTruckItems = Config.Bind("Fixes", "TruckItemsKeep", true, "Host only, with NoItemSpawnLimit. When there are more bought items than the truck has spots for, NoItemSpawnLimit puts the extras next to a spawn point, which can be outside the truck or inside a wall. They are put on top of spots in the truck instead. Restart the game after changing.");
            var cfgExtractionSoftlock = Config.Bind("Fixes", "ExtractionSoftlockFix", true, "Host only. Stops a softlock where no extraction point can be opened: a player who joins mid-level can make the host restart an extraction point that's already finished (their game auto-presses the nearest point when they first see someone outside the truck), which locks every other point for the rest of the level. The host now only starts a point that is unlocked and ready. Works for players without the mod. Restart the game after changing.");
            var cfgStuckVoice = Config.Bind("Fixes", "StuckVoiceFix", true, "Fixes a player's voice going silent for you alone (everyone else still hears them) until they leave and rejoin. It happens when their game restarts its voice stream and the new stream reaches you before the old one ends. The new stream now replaces the old one, and if someone is talking but nothing plays for 4 seconds, their voice is re-linked. Only changes what you hear; works whatever mods the other player has. Restart the game after changing.");
            var cfgRejoinVoice = Config.Bind("Fixes", "RejoinVoiceFix", true, "Fixes nobody hearing you after you drop out of a lobby and rejoin without restarting the game (you can still hear everyone). Your old voice chat object from before you dropped out could stay loaded and keep your microphone tied to your old connection; it is now thrown away so a fresh one is used. Also: when another player's voice object reaches you twice (their old copy or a resend), the game threw both copies away, so you couldn't hear them and their character errored every frame; the new copy is now kept and their character relinked. And when your voice chat connection drops and reconnects by itself (for example after the game was in the background), your microphone is restarted, which fixes nobody hearing you until you switched microphones. Only changes your own machine; works whatever the host has. Restart the game after changing.");
            var cfgProfileVolume = Config.Bind("Fixes", "ProfileButtonVolumeFix", true, "In the pause menu, clicking a player's Steam profile button no longer turns their voice up to 200%. The game's volume slider reacted to the mouse a little past its end, where the profile button sits. Only changes your own menu. Restart the game after changing.");
            var cfgExtraSlotLabel = Config.Bind("Fixes", "ExtraSlotLabelFix", true, "Inventory slots added by a mod like ExtraSlots show their own number and sit in one even row. Since v0.5.0 the game's key labels put the third slot's 3 back on all of them, and its layout only spaced its own three slots. Only changes your own screen. Restart the game after changing.");
            var cfgVoiceLogCrash = Config.Bind("Fixes", "VoiceLogCrashFix", true, "Stops a voice chat error from crashing the game. Photon Voice (the game's voice chat) builds some of its log lines in a way that throws a second error when the first one's text contains { or }; on a voice's decode thread nothing catches that, which can close the game. Those lines are now written safely, so the real voice error shows in the log instead. Only changes logging. Restart the game after changing.");
            // Every switch is read only here in Awake, which is why each description asks for a
            // restart: toggling a value later changes nothing already patched.
            var cfgPupilCap = Config.Bind("Fixes", "PupilSizeMessageLimit", true, "Your game sends at most 10 pupil-size messages a second. When two eye effects are active at once (a tranquilizer dart, the gumball, the time glass, the ceiling eye, a walkie-talkie), the game can send one every frame to every player, which can trip a host's flood protection. Pupils look the same for everyone, at most a tenth of a second later. Only changes what your own game sends. Restart the game after changing.");

            // One Harmony instance for all fixes, under GUID, so all patches here share one owner
            // id.
            var harmony = new Harmony(GUID);
            // Counted per patch class, not per fix group: a group of four classes where one throws
            // adds 3 to applied and 1 to failed.
            int applied = 0, failed = 0;

            // Each fix below is gated only by its own switch, and each group goes through Apply,
            // so a class that cannot be patched in one group never stops the others.
            if (cfgEnemyTracker.Value) Apply(harmony, "Enemy tracker fix", ref applied, ref failed,
                typeof(PlayerAvatarAwakePatch), typeof(EnemyVisionAwakePatch),
                typeof(EnemyOnScreenAwakePatch), typeof(GetOnScreenPatch));

            // guards against the grab beam NRE spam on destroyed objects
            if (cfgGrabAntispam.Value) Apply(harmony, "Grab beam antispam", ref applied, ref failed,
                typeof(DrawCurveNullGuardPatch), typeof(LookAtTransformFinalizerPatch),
                typeof(ClosestPhysGrabPointFinalizerPatch), typeof(PhysicsGrabbingManipulationFinalizerPatch),
                typeof(OverrideDisableGrabLookAtFinalizerPatch));

            // local grab beam on/off without waiting on the network
            if (cfgGrabInstant.Value) Apply(harmony, "Instant grab beam", ref applied, ref failed,
                typeof(PhysGrabBeamActivateInstantPatch), typeof(PhysGrabBeamDeactivateInstantPatch));

            // revive item stuck once its locked player leaves
            if (cfgRevive.Value) Apply(harmony, "Revive item fix", ref applied, ref failed,
                typeof(ReviveItemUpdatePatch), typeof(ReviveItemFixedUpdatePatch));

            // error spam from leftover game code while a level is being torn down
            if (cfgTeardownGuards.Value) Apply(harmony, "Level teardown error guards", ref applied, ref failed,
                typeof(PlayerHealthUpdateFinalizerPatch), typeof(StopSpectateFinalizerPatch),
                typeof(AmbientLightLogicFinalizerPatch), typeof(FogLogicFinalizerPatch), typeof(EnemyDirectorStartFinalizerPatch),
                typeof(DeathColorsFinalizerPatch), typeof(GrabberLateStartPatch), typeof(StaticGrabLeftPlayerPatch),
                typeof(PlayerNameCheckerFinalizerPatch), typeof(GrabBeamOffFromLeftPlayerPatch), typeof(GrabLinkFromLeftPlayerPatch),
                typeof(StaticGrabLinkFromLeftPlayerPatch), typeof(TranqVoiceOnMissingPlayerPatch), typeof(CosmeticMachineLeftPlayerPatch),
                typeof(ValuableThrowerLeftPlayerPatch), typeof(ValuableThrowerLookAtLeftPlayerPatch), typeof(ObjectTurningFinalizerPatch),
                typeof(HingeBreakOnJoinPatch), typeof(GunMisfireOnJoinPatch));

            // retry the same lobby a few times when "Game closed"/"Game full" comes back
            if (cfgJoinRetry.Value) Apply(harmony, "Server list join retry", ref applied, ref failed,
                typeof(LobbyJoinRetry.JoinFailedPatch), typeof(LobbyJoinRetry.JoinedPatch));

            // spam and lockups for specific enemy types
            if (cfgEnemyAttack.Value) Apply(harmony, "Enemy attack fix", ref applied, ref failed,
                typeof(SlowWalkerSuckInFinalizerPatch), typeof(SlowMouthAttachedUpdateFinalizerPatch),
                typeof(TumblerTargetLeftPatch));

            // The third-party guards decide for themselves which of the other mods are installed
            // and patch only those.
            if (cfgOtherMods.Value)
            {
                // TryApply returns how many patches it made, which is added directly. An exception
                // from it counts as a single failure, whatever number of patches it had already
                // placed.
                try { applied += ThirdPartyModGuards.TryApply(harmony); }
                catch (Exception e) { failed++; Log.LogError("[Mod guards] could not apply: " + e.Message); }
            }

            // voice arriving twice for one player leaves them silent for you only
            if (cfgStuckVoice.Value) Apply(harmony, "Stuck voice fix", ref applied, ref failed,
                typeof(StuckVoiceFix.SpeakerLinkPatch), typeof(StuckVoiceFix.WatchdogPatch));

            // throw away a leftover voice chat object from before a dropout so the
            // microphone isn't left tied to the old connection
            if (cfgRejoinVoice.Value) Apply(harmony, "Rejoin voice fix", ref applied, ref failed,
                typeof(RejoinVoiceFix.NetworkManagerStartPatch), typeof(RejoinVoiceFix.VoiceAwakePatch),
                typeof(RejoinVoiceFix.VoiceStartPatch), typeof(RejoinVoiceFix.AvatarVoicePatch),
                typeof(VoiceReconnectFix.StatePatch), typeof(VoiceReconnectFix.RestartPatch));

            // the volume slider reads the mouse just past its end, where the Steam profile
            // button sits in the pause menu
            if (cfgProfileVolume.Value) Apply(harmony, "Profile button volume fix", ref applied, ref failed,
                typeof(ProfileButtonVolumeFix.PointerPatch));

            // extra inventory slots get their own number and an even row
            if (cfgExtraSlotLabel.Value) Apply(harmony, "Extra slot label fix", ref applied, ref failed,
                typeof(ExtraSlotLabelFix.RefreshPatch), typeof(ExtraSlotRowFix.StartPatch));

            // Photon Voice log lines that can throw on { or } in their text
            if (cfgVoiceLogCrash.Value) Apply(harmony, "Voice log crash fix", ref applied, ref failed,
                typeof(VoiceLogFix.LogPatch));

            // at most 10 pupil-size messages a second
            if (cfgPupilCap.Value) Apply(harmony, "Pupil size message limit", ref applied, ref failed,
                typeof(PupilSizeSendLimitPatch));

            // noisy-but-harmless Unity/PhysX warnings recognised by their message text
            if (cfgQuiet.Value)
            {
                // TryApply returns a bool, so the whole filter counts as one applied patch; false
                // leaves both counters unchanged.
                try { if (LogNoiseFilter.TryApply(harmony)) applied++; }
                catch (Exception e) { failed++; Log.LogError("[Log filter] could not apply: " + e.Message); }
            }

            // no stack-trace capture for ordinary log lines and warnings
            if (cfgStackTraces.Value)
            {
                // Only ordinary log lines and warnings lose their stack traces; error, assert and
                // exception types are not changed here.
                Application.SetStackTraceLogType(LogType.Log, StackTraceLogType.None);
                // These settings are process-wide for Unity, so they also cover every other mod's
                // log calls, not just this plugin's.
                Application.SetStackTraceLogType(LogType.Warning, StackTraceLogType.None);
            }

            // longer PUN disconnect window; only applied above the game default (10)
            if (cfgConnectionTimeout.Value > 10)
            {
                // The static value is set before patching, so the patch has the configured seconds
                // from its first call.
                ConnectionTimeoutPatch.TimeoutSeconds = cfgConnectionTimeout.Value;
                // Not reached for a value of 10. Example: a value of 45 is greater than 10, so the
                // patch is installed with 45.
                Apply(harmony, "Connection timeout", ref applied, ref failed, typeof(ConnectionTimeoutPatch));
            }

            // extra-slot items stay in their extra slot when each level ends
            if (cfgExtraSlots.Value) Apply(harmony, "Extra slots keep items", ref applied, ref failed,
                typeof(ExtraSlotsRecordPatch), typeof(ExtraSlotsReequipPatch), typeof(ExtraSlotsSceneResetPatch), typeof(ExtraSlotsRunResetPatch));

            // pause the host's Game Boy when it sits idle
            if (cfgGameboy.Value)
            {
                // TryApply returning false means the emulator mod was not found; nothing is
                // counted and no message is logged in that case.
                try { if (GameboyIdlePause.TryApply(harmony)) { applied++; Log.LogInfo("[Gameboy idle pause] Empress Gameboy found; it will pause when nobody is playing."); } }
                catch (Exception e) { failed++; Log.LogError("[Gameboy idle pause] could not apply: " + e.Message); }
            }

            // stop a late joiner's client from restarting an already-finished extraction point
            if (cfgExtractionSoftlock.Value && !LateJoinPlusActive()) Apply(harmony, "Extraction softlock fix", ref applied, ref failed,
                typeof(RequestExtractionActivationPatch), typeof(HostExtractionActivationPatch));

            // items spawned through REPOLib count as owned
            if (cfgSpawned.Value)
            {
                // False here means its required library is missing: the fix is skipped with an
                // info line, not counted as a failure.
                try { if (SpawnedItemsKeep.TryApply(harmony)) applied++; else Log.LogInfo("[Spawned items] REPOLib not found; nothing to do."); }
                catch (Exception e) { failed++; Log.LogError("[Spawned items] could not apply: " + e.Message); }
            }

            // NoItemSpawnLimit's spawn-point fallback for bought items that don't fit the truck
            if (cfgTruckItems.Value)
            {
                // Same pattern as above: a false return from TryApply is silent, and only a thrown
                // exception counts as failed.
                try
                {
                    // True only when the spawn-limit mod it targets is present and its patch went
                    // in.
                    if (TruckItemsKeep.TryApply(harmony))
                    {
                        applied++;
                        Log.LogInfo("[Truck items] NoItemSpawnLimit found; bought items that don't fit the truck's spots are put on top of spots in the truck.");
                    }
                }
                catch (Exception e) { failed++; Log.LogError("[Truck items] could not apply: " + e.Message); }
            }

            // The totals include every path above: per-class counts from Apply, the count returned
            // by the third-party guards, and one each for the bool-returning helpers.
            Log.LogInfo($"R.E.P.O Fixes+ loaded: {applied} patches applied, {failed} failed.");
        }

        /// <summary>
        /// Runs after this plugin's own Awake has patched everything, and only acts when the
        /// chainloader also holds a plugin under the earlier id.
        /// </summary>
        private void Start()
        {
            // With no earlier copy present, this returns before touching Harmony at all.
            if (!Chainloader.PluginInfos.TryGetValue(OldGuid, out var old)) return;
            // Any failure is logged as a warning and leaves both copies running; this plugin's own
            // patches are unaffected.
            try
            {
                // undo the older copy's patches by id, then switch it off
                Harmony.UnpatchID(OldGuid);
                // The instance can be absent, for example if that plugin failed partway through
                // loading; then only its patches are removed.
                if (old.Instance != null)
                {
                    // Coroutines are stopped as well as the component being disabled, because a
                    // disabled component's already-started coroutines keep running in Unity.
                    old.Instance.StopAllCoroutines();
                    old.Instance.enabled = false;
                }
                // The version comes from the other copy's own plugin metadata, so the warning
                // names the copy that was switched off.
                Log.LogWarning("An older R.E.P.O Fixes+ (" + old.Metadata.Version + ") is installed too, so every fix ran twice. It's switched off for this game; remove it in r2modman so only one copy loads.");
            }
            catch (Exception e) { Log.LogWarning("Couldn't switch off the older R.E.P.O Fixes+ copy: " + e.Message); }
        }

        /// <summary>
        /// Each class is passed to PatchAll separately rather than as one batch, so a class whose
        /// target method is missing or changed fails alone. The others in the group still apply.
        /// </summary>
        private void Apply(Harmony harmony, string group, ref int applied, ref int failed, params Type[] patchClasses)
        {
            foreach (var patchClass in patchClasses)
            {
                // applied is incremented only after PatchAll returns, so a class that throws is
                // counted once, as failed.
                try { harmony.PatchAll(patchClass); applied++; }
                catch (Exception e)
                {
                    failed++;
                    // Logs the group label and class name together, so a failure can be traced to
                    // both its setting and its class.
                    Log.LogError($"[{group}] could not apply {patchClass.Name}: {e.Message}");
                }
            }
        }
    }

    // counts suppressed exceptions per site and logs the first one and every thousandth
    internal static class Suppressed
    {
        /// <summary>
        /// Keyed by the site string that callers pass in; a site keeps counting for the whole
        /// session and is never reset.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, int> Counts
            = new System.Collections.Generic.Dictionary<string, int>();

        /// <summary>
        /// Callable from any thread; only the counter update is locked.
        /// </summary>
        internal static void Report(string site, Exception e)
        {
            // Starts at 0 via TryGetValue for an unseen site, so the first report for a site makes
            // it 1.
            int n;
            // The lock covers only the read and increment, so two threads reporting the same site
            // each get a distinct count and neither waits on logging.
            lock (Counts)
            {
                Counts.TryGetValue(site, out n);
                Counts[site] = ++n;
            }
            // Logs the 1st, 1000th, 2000th and so on report per site. Example: 2500 reports of one
            // site give three warnings, at counts 1, 1000 and 2000.
            if (n == 1 || n % 1000 == 0)
            {
                // Any exception from logging is swallowed, so reporting never throws into the
                // patch that called it.
                try { Plugin.Log.LogWarning($"Suppressed exception in {site} ({n} so far): {e.GetType().Name}: {e.Message}"); }
                catch { }
            }
        }
    }

    // Clicking a player's Steam profile button in the pause menu set the voice slider to
    // 200%: the slider reacts to the mouse just past its end, where the profile button sits
    internal static class ProfileButtonVolumeFix
    {
        /// <summary>
        /// Resolved once by reflection when the class is first used. If the property getter cannot
        /// be found it is null, and every hover check below returns false.
        /// </summary>
        private static readonly System.Reflection.MethodInfo IsHovering =
            AccessTools.PropertyGetter(typeof(MenuElementHover), "isHovering");

        /// <summary>
        /// True only for an active, existing button whose hover component reports that it is
        /// hovered. A null or hidden button, a missing component, a non-bool result or any
        /// exception gives false.
        /// </summary>
        private static bool Hovered(Component button)
        {
            // activeInHierarchy also excludes a button whose parent is hidden, so a profile button
            // on a closed menu never counts.
            if (button == null || !button.gameObject.activeInHierarchy) return false;
            var hover = button.GetComponent<MenuElementHover>();
            // The getter is invoked twice: once to test the result is a bool, once to read it. The
            // null-conditional makes a missing getter give null, which fails the bool test.
            try { return hover != null && IsHovering?.Invoke(hover, null) is bool && (bool)IsHovering.Invoke(hover, null); }
            catch { return false; }
        }

        // check the slider's own Steam button child, then the listed player its row is nested in
        private static bool OnProfileButton(MenuSlider slider)
        {
            // The first check covers a profile button placed under the slider itself; the second
            // covers the button on the player row that contains the slider.
            if (Hovered(slider.GetComponentInChildren<MenuElementSliderPlayerMicGainSteam>())) return true;
            MenuPlayerListed listed = slider.GetComponentInParent<MenuPlayerListed>();
            // Returns false when the slider is not inside a listed-player row.
            return listed != null && Hovered(listed.GetComponentInChildren<MenuPlayerListedSteam>());
        }

        [HarmonyPatch(typeof(MenuSlider), "PointerLogic")]
        internal static class PointerPatch
        {
            /// <summary>
            /// Returning false skips the game's PointerLogic for this frame, so the slider value
            /// cannot change while the mouse is over a profile button.
            /// </summary>
            private static bool Prefix(MenuSlider __instance)
            {
                // Only player voice sliders are affected: any slider without the mic-gain
                // component, or with the mouse elsewhere, runs the original unchanged.
                if (__instance.GetComponent<MenuSliderPlayerMicGain>() == null || !OnProfileButton(__instance))
                    return true;

                // hide the bar pointer too, moved off the bar
                Transform pointer = __instance.barPointer;
                // The pointer is moved and hidden only while it is still active, so it is not
                // moved again on the following frames.
                if (pointer != null && pointer.gameObject.activeSelf)
                {
                    // Keeps the y and z coordinates and pushes x far off the bar, so a visible
                    // pointer never sits over the profile button.
                    pointer.localPosition = new Vector3(-999f, pointer.localPosition.y, pointer.localPosition.z);
                    pointer.gameObject.SetActive(false);
                }

                return false; // skip the whole drag logic this click
            }
        }
    }

    // limits the local player's pupil-size sends to one per tenth of a second; a held
    // send is retried on a later frame
    [HarmonyPatch(typeof(PlayerAvatar), "OverridePupilSizeActivate")]
    internal static class PupilSizeSendLimitPatch
    {
        /// <summary>
        /// The minimum spacing between two sends from this client.
        /// </summary>
        internal const float Gap = 0.1f; // a tenth of a second, 10 sends a second
        /// <summary>
        /// The earliest real time at which the next send may go out; 0 at start, so the first send
        /// always passes.
        /// </summary>
        private static float _next;
        /// <summary>
        /// Sends held back since the last report; cleared each time a report is written.
        /// </summary>
        private static int _held;
        /// <summary>
        /// The earliest time for the next report. It starts at 0, so the first report can be
        /// written as soon as anything has been held.
        /// </summary>
        private static float _reportAt;

        /// <summary>
        /// Only the local player in a multiplayer session is limited; single-player and other
        /// players' avatars run the original every time.
        /// </summary>
        private static bool Prefix(bool ___isLocal, ref float ___overridePupilNetworkTime)
        {
            if (!___isLocal || !SemiFunc.IsMultiplayer()) return true;
            // Real time since startup is unaffected by time scale, so slowing or pausing game time
            // does not change the limit.
            float now = Time.realtimeSinceStartup;
            // Example: a send passes at 5.00 and sets the next allowed time to 5.10. A call at
            // 5.05 is held; a call at 5.12 passes and sets it to 5.22.
            if (now < _next)
            {
                // NaN is written into the game's pupil network timer for this held call, and then
                // the original method is skipped, so no send goes out from this call.
                ___overridePupilNetworkTime = float.NaN;
                _held++;
                return false;
            }
            // Spacing is measured from the send that passed, not from a fixed grid, so sends never
            // go out closer than 0.1 seconds apart.
            _next = now + Gap;
            // The report is checked only when a send passes, so held calls are counted silently
            // until the next allowed send comes after the report time.
            if (_held > 0 && now >= _reportAt)
            {
                Plugin.Log.LogInfo("Pupil size messages: held back " + _held + " in the last minute (at most 10 a second go out).");
                _held = 0;
                // Reports at most once per 60 seconds of real time, however much is held.
                _reportAt = now + 60f;
            }
            // Passing through lets the game's own send logic run as usual.
            return true;
        }
    }
}
