/*
 * Reads every switch from the BepInEx config once in Awake. For each switch that is on, it hooks
 * the matching fixes into the game through a single Harmony instance. Fixes come in two shapes:
 * groups of attribute-driven patch classes, which go to Apply and count one per class, and helpers
 * with a TryApply method, which look for another mod and count once when they return true. Every
 * group runs inside its own try or a per-class try, so a failure is logged and counted while the
 * rest still load. The totals are logged in one line at the end.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace REPOFixesPlus
{
    // R.E.P.O Fixes+ - bug fixes for the base game and a few other mods,
    // patched at runtime with Harmony so the game's own files (and anything
    // other mods did to them) are never overwritten.
    [BepInPlugin(GUID, "R.E.P.O Fixes+", "1.3.8")]
    [BepInDependency("zichen.latejoinnow", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("discjenny.CartSpeedSync", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("zichen.gametools", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.empress.gameboy", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("TechedCrayon413.CrouchAndCrawlSprint", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("soundedsquash.togglemute", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("repo.hauler.unlimited", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("brineno.repo.latejoinplus", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.XhPlugin.Repo_Mod", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("XiaoLei_See_who_is_talking", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("BetterMap.Fixer", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("y_meny_IJJu3a.Casino", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves as the plugin's BepInEx id in the attribute above and as the Harmony instance id,
        /// so every patch made here is registered under this one id.
        /// </summary>
        public const string GUID = "brineno.repo.fixesplus";
        /// <summary>
        /// Assigned first thing in Awake, before any patch is applied, so patched methods and
        /// helpers that log through Plugin.Log, such as Suppressed.Report, find it already set.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Set in Awake alongside Log and stays null until the plugin component wakes.
        /// </summary>
        internal static Plugin Instance;

        /// <summary>
        /// True when the Chainloader has a plugin registered under this GUID. The soft dependencies
        /// listed on the class make BepInEx load those mods ahead of this one when they are
        /// installed, so a check made during Awake can see them.
        /// </summary>
        internal static bool ModLoaded(string guid)
        {
            return Chainloader.PluginInfos.ContainsKey(guid);
        }

        /// <summary>
        /// Order matters here. Log and Instance are set before anything can log, all settings are
        /// bound before the Harmony instance is created, and patches go in only after that, in the
        /// fixed order below. Each setting's Value is read only in this method, which is why every
        /// description asks for a restart.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            Instance = this;
            // Bind returns the saved value when the key exists in the config file; otherwise it
            // writes the default, here true. Every switch below works the same way and gates one
            // block further down.
            var enemyTrackerFix = Config.Bind("Fixes", "EnemyTrackerFix", true,
                "Fixes the KeyNotFoundException spam and stutter when a player joins mid-match, " +
                "or an enemy spawns after they joined. Restart the game after changing.");
            var grabBeamAntispam = Config.Bind("Fixes", "GrabBeamAntispam", true,
                "Stops the NullReferenceException log spam from the grab beam and player " +
                "eye-tracking when a grabbed object is destroyed. Restart the game after changing.");
            var instantGrabBeam = Config.Bind("Fixes", "InstantGrabBeam", true,
                "Makes your own grab beam turn on and off instantly in multiplayer instead of " +
                "waiting on a network round-trip. Restart the game after changing.");
            var reviveItemFix = Config.Bind("Fixes", "ReviveItemFix", true,
                "Stops the revive item getting stuck (and spamming errors every frame) when the " +
                "dead player it locked onto leaves the game. Restart the game after changing.");
            var lateJoinNowEquippedItemFix = Config.Bind("Fixes", "LateJoinNowEquippedItemFix", true,
                "Requires LateJoinNow. Stops LateJoinNow's level-change cleanup from destroying " +
                "items players currently have equipped, which otherwise makes purchased gear " +
                "vanish when loading into the next level. Does nothing if LateJoinNow isn't " +
                "installed. Restart the game after changing.");
            var latejoinnowVoiceFix = Config.Bind("Fixes", "LateJoinNowVoiceFix", true,
                "Requires LateJoinNow. When a player without LateJoinNow joins mid-level, " +
                "LateJoinNow tries to send them the other players' voice chat objects, but Photon " +
                "refused that message every time, so the step never happened. This sends it the " +
                "way Photon accepts. Does nothing if LateJoinNow isn't installed. Restart the " +
                "game after changing.");
            var latejoinnowPrivateLobbyFix = Config.Bind("Fixes", "LateJoinNowPrivateLobbyFix", true,
                "Requires LateJoinNow. In a private (friends-only) game LateJoinNow mistakes the " +
                "open lobby for a locked one and re-opens it with Steam every 5 seconds for the " +
                "whole session. This makes its check use whether the lobby was really last locked " +
                "or unlocked. Does nothing if LateJoinNow isn't installed. Restart the game " +
                "after changing.");
            var serverListJoinRetry = Config.Bind("Fixes", "ServerListJoinRetry", true,
                "When joining a lobby from the server list fails with \"Game closed\" or " +
                "\"Game full\" (late-join hosts close their room for a few seconds while a level " +
                "loads), retry the same lobby every 5 seconds, up to 4 times, instead of going " +
                "back to the main menu. Restart the game after changing.");
            // A single switch for many unrelated guard patches; its block below patches each of
            // those classes separately.
            var levelTeardownErrors = Config.Bind("Fixes", "LevelTeardownErrorGuards", true,
                "Stops error spam from game code that keeps running for a moment after a level " +
                "is torn down (currently: the tumble wings upgrade and the room lighting and fog " +
                "right after you leave a match or get kicked), and from a player avatar that " +
                "never finished setting up, which otherwise throws an error every frame (seen " +
                "when someone in the lobby is on a different game version). Also lets the " +
                "spectator camera clean up properly when you are revived, so the rest of the " +
                "revive is not skipped. Restart the game after changing.");
            var enemyAttackFixes = Config.Bind("Fixes", "EnemyAttackFix", true,
                "Stops a Tumbler freezing mid-chase (and throwing an error every frame) when " +
                "the player it chases leaves the game (host), a Slow Walker (Trudge) getting " +
                "stuck mid-attack and throwing an error every frame when a player in its " +
                "vacuum range leaves or is cleaned up, and a Spewer's mouth staying stuck on a " +
                "player (throwing an error every frame) after the level changes mid-attack. " +
                "Restart the game after changing.");
            // Gates a single TryApply call that reports how many guards it installed, rather than
            // a plain yes or no.
            var otherModGuards = Config.Bind("Fixes", "OtherModGuards", true,
                "Skips wasted work in other mods, only if they're installed: CartSpeedSync pushing " +
                "velocity onto carts this machine doesn't simulate (log spam that grows with " +
                "level); GameTools re-sending its Prohibit Others room setting every 3 seconds " +
                "when it hasn't changed, and GameTools letting any player remotely " +
                "kill/revive/heal you (now only the host can, and a kill + revive at the same " +
                "time, which loops, is ignored), and GameTools reviving heads at an extraction " +
                "point while the extraction is running (the tube then killed them again, and the " +
                "game's own revive at the end missed them); CrouchAndCrawlSprint " +
                "running while the level loads; Toggle Mute's MUTED indicator missing; Hauler " +
                "Unlimited Storage destroying non-valuables; and XH DamageShow & EnemyHealthBar's " +
                "welcome popup. Restart the game after changing.");
            // Unlike the other switches, this one decides nothing about patching in Awake. Its
            // Value is copied straight into a static flag on ToggleMuteHudRetry and is not read
            // here again.
            ToggleMuteHudRetry.ShowIndicator = Config.Bind("Fixes", "ToggleMuteShowIndicator", true,
                "Requires Toggle Mute. On: its red MUTED text is fixed so it shows up. Off: the " +
                "MUTED text isn't made at all (and Toggle Mute's \"Could not find text to clone\" " +
                "error goes away); the mute toggle itself still works. Restart the game after changing.").Value;
            // AcceptableValueRange keeps the number between 10 and 60, and BepInEx clamps an
            // out-of-range value from the file into that range. The value is acted on only when it
            // is above 10, so 10 leaves the game's timeout untouched.
            var connectionTimeoutSeconds = Config.Bind("Fixes", "ConnectionTimeoutSeconds", 30,
                new ConfigDescription(
                    "How long a network hiccup can last before Photon disconnects you (the game's " +
                    "default is 10). Raising it keeps short Wi-Fi/internet blips from kicking you " +
                    "out of a lobby - including your own. Only affects your own connection. Set to " +
                    "10 to keep the game's default. Restart the game after changing.",
                    new AcceptableValueRange<int>(10, 60)));
            // Acted on below through LogNoiseFilter.TryApply, which hooks BepInEx's Unity log
            // source rather than Unity itself.
            var hideKinematicWarnings = Config.Bind("Performance", "HideKinematicVelocityWarnings", true,
                "Hides Unity's \"Setting linear/angular velocity of a kinematic body is not " +
                "supported\" warnings. Cosmetics (hair and outfit pieces) trigger them constantly; " +
                "they change nothing in game but fill the log with thousands of lines. Restart the " +
                "game after changing.");
            // Acted on below by calling Unity's Application.SetStackTraceLogType directly, not
            // through Harmony, so it never shows up in the applied or failed counts.
            var stackTraceLogging = Config.Bind("Performance", "NoStackTracesOnInfoAndWarnings", true,
                "Stops Unity capturing a full stack trace every time the game or a mod writes an " +
                "ordinary log line or warning. That capture allocates memory on every call and is " +
                "a common source of garbage-collection stutter in heavily modded games. Errors " +
                "keep their stack traces, so crash logs stay just as useful. Restart the game " +
                "after changing.");
            var extraSlotsKeepItems = Config.Bind("Fixes", "ExtraSlotsKeepItems", true,
                "For mods that add inventory slots (e.g. ExtraSlots): the game only remembers " +
                "slots 1-3 between levels, so items in slot 4+ end up loose in the truck. This " +
                "remembers the extra slots too and puts those items back. Only matters on the " +
                "host. Restart the game after changing.");
            var gameboyIdlePause = Config.Bind("Fixes", "GameboyPauseWhenIdle", true,
                "Requires Empress Gameboy Emulator. Pauses the host's Game Boy when nobody is at " +
                "the controls instead of emulating and streaming its screen to every player all " +
                "session. Resumes exactly where it left off when someone presses E. Does nothing " +
                "if that mod isn't installed. Restart the game after changing.");
            var spawnedItemsKeep = Config.Bind("Fixes", "SpawnedItemsKeep", true,
                "Host only. Items spawned by a mod (e.g. Repo Admin Menu's spawn menu) count as " +
                "owned, like shop items: they come back in the truck next level and no longer take " +
                "over items players already have in their slots. Restart the game after changing.");
            var truckItemsKeep = Config.Bind("Fixes", "TruckItemsKeep", true,
                "Host only, with NoItemSpawnLimit. When there are more bought items than the " +
                "truck has spots for, NoItemSpawnLimit puts the extras next to a spawn point, " +
                "which can be outside the truck or inside a wall. They are put on top of spots " +
                "in the truck instead. Restart the game after changing.");
            // Also skipped when a particular other plugin is loaded; see the ModLoaded check where
            // this fix is applied.
            var extractionSoftlockFix = Config.Bind("Fixes", "ExtractionSoftlockFix", true,
                "Host only. Stops a softlock where no extraction point can be opened: a player " +
                "who joins mid-level can make the host restart an extraction point that's " +
                "already finished (their game auto-presses the nearest point when they first see " +
                "someone outside the truck), which locks every other point for the rest of the " +
                "level. The host now only starts a point that is unlocked and ready. Works for " +
                "players without the mod. Restart the game after changing.");
            var stuckVoiceFix = Config.Bind("Fixes", "StuckVoiceFix", true,
                "Fixes a player's voice going silent for you alone (everyone else still hears " +
                "them) until they leave and rejoin. It happens when their game restarts its " +
                "voice stream and the new stream reaches you before the old one ends. The new " +
                "stream now replaces the old one, and if someone is talking but nothing plays " +
                "for 4 seconds, their voice is re-linked. Only changes what you hear; works " +
                "whatever mods the other player has. Restart the game after changing.");
            var rejoinVoiceFix = Config.Bind("Fixes", "RejoinVoiceFix", true,
                "Fixes nobody hearing you after you drop out of a lobby and rejoin without " +
                "restarting the game (you can still hear everyone). Your old voice chat object " +
                "from before you dropped out could stay loaded and keep your microphone tied to " +
                "your old connection; it is now thrown away so a fresh one is used. Also: when " +
                "another player's voice object reaches you twice (their old copy or a resend), " +
                "the game threw both copies away, so you couldn't hear them and their character " +
                "errored every frame; the new copy is now kept and their character relinked. " +
                "Only changes your own machine; works whatever the host has. Restart the game " +
                "after changing.");
            var profileButtonVolumeFix = Config.Bind("Fixes", "ProfileButtonVolumeFix", true,
                "In the pause menu, clicking a player's Steam profile button no longer turns " +
                "their voice up to 200%. The game's volume slider reacted to the mouse a little " +
                "past its end, where the profile button sits. Only changes your own menu. " +
                "Restart the game after changing.");
            var voiceLogCrashFix = Config.Bind("Fixes", "VoiceLogCrashFix", true,
                "Stops a voice chat error from crashing the game. Photon Voice (the game's voice " +
                "chat) builds some of its log lines in a way that throws a second error when " +
                "the first one's text contains { or }; on a voice's decode thread nothing " +
                "catches that, which can close the game. Those lines are now written safely, so " +
                "the real voice error shows in the log instead. Only changes logging. Restart " +
                "the game after changing.");

            // One instance serves every fix, so all Patch and PatchAll calls below register their
            // changes under GUID.
            var harmony = new Harmony(GUID);
            // applied grows by one for each patch class Apply patched and for each TryApply that
            // returned true, plus whatever count the mod guards report. failed grows by one for
            // each exception caught. A TryApply that returns false, meaning its target mod or
            // method was not found, adds to neither counter.
            int applied = 0, failed = 0;
            // Each of these four classes is patched and counted on its own, so a fully successful
            // run adds 4 to applied.
            if (enemyTrackerFix.Value)
                Apply(harmony, "Enemy tracker fix", ref applied, ref failed,
                    typeof(PlayerAvatarAwakePatch),
                    typeof(EnemyVisionAwakePatch),
                    typeof(EnemyOnScreenAwakePatch),
                    typeof(GetOnScreenPatch));
            if (grabBeamAntispam.Value)
                Apply(harmony, "Grab beam antispam", ref applied, ref failed,
                    typeof(DrawCurveNullGuardPatch),
                    typeof(LookAtTransformFinalizerPatch),
                    typeof(ClosestPhysGrabPointFinalizerPatch),
                    typeof(PhysicsGrabbingManipulationFinalizerPatch),
                    typeof(OverrideDisableGrabLookAtFinalizerPatch));
            if (instantGrabBeam.Value)
                Apply(harmony, "Instant grab beam", ref applied, ref failed,
                    typeof(PhysGrabBeamActivateInstantPatch),
                    typeof(PhysGrabBeamDeactivateInstantPatch));
            if (reviveItemFix.Value)
                Apply(harmony, "Revive item fix", ref applied, ref failed,
                    typeof(ReviveItemUpdatePatch),
                    typeof(ReviveItemFixedUpdatePatch));
            // Exceptions thrown inside TryApply are caught here, so a change in the other mod
            // cannot stop the remaining fixes from loading. Unlike the next two blocks, this one
            // also logs the false case.
            if (lateJoinNowEquippedItemFix.Value)
                try
                {
                    if (LateJoinNowEquipFix.TryApply(harmony))
                    {
                        applied++;
                        Log.LogInfo("[LateJoinNow equipped-item fix] LateJoinNow found; " +
                                    "equipped gear will survive level changes.");
                    }
                    else
                        Log.LogInfo("[LateJoinNow equipped-item fix] LateJoinNow not installed; " +
                                    "nothing to do.");
                }
                catch (Exception e)
                {
                    // Only the exception's message is logged, without its stack trace.
                    failed++;
                    Log.LogError("[LateJoinNow equipped-item fix] could not apply: " + e.Message);
                }
            // A false result is silent here; only success or an exception leaves a log line.
            if (latejoinnowVoiceFix.Value)
                try
                {
                    if (LateJoinNowVoiceFix.TryApply(harmony))
                    {
                        applied++;
                        Log.LogInfo("[LateJoinNow voice fix] LateJoinNow found; its voice setup " +
                                    "for joiners without the mod is sent the way Photon accepts.");
                    }
                }
                catch (Exception e)
                {
                    failed++;
                    Log.LogError("[LateJoinNow voice fix] could not apply: " + e.Message);
                }
            if (latejoinnowPrivateLobbyFix.Value)
                try
                {
                    if (LateJoinNowLobbyFix.TryApply(harmony))
                    {
                        applied++;
                        Log.LogInfo("[LateJoinNow lobby fix] LateJoinNow found; it no longer " +
                                    "re-opens a private lobby with Steam every 5 seconds.");
                    }
                }
                catch (Exception e)
                {
                    failed++;
                    Log.LogError("[LateJoinNow lobby fix] could not apply: " + e.Message);
                }
            // The largest group has eighteen classes, each patched separately. A target method
            // that can no longer be found therefore costs only its own class.
            if (levelTeardownErrors.Value)
                Apply(harmony, "Level teardown error guards", ref applied, ref failed,
                    typeof(TumbleWingsFixedUpdateFinalizerPatch),
                    typeof(PlayerHealthUpdateFinalizerPatch),
                    typeof(StopSpectateFinalizerPatch),
                    typeof(AmbientLightLogicFinalizerPatch),
                    typeof(FogLogicFinalizerPatch),
                    typeof(EnemyDirectorStartFinalizerPatch),
                    typeof(DeathColorsFinalizerPatch),
                    typeof(GrabberLateStartPatch),
                    typeof(StaticGrabLeftPlayerPatch),
                    typeof(PlayerNameCheckerFinalizerPatch),
                    typeof(GrabBeamOffFromLeftPlayerPatch),
                    typeof(GrabLinkFromLeftPlayerPatch),
                    typeof(StaticGrabLinkFromLeftPlayerPatch),
                    typeof(TranqVoiceOnMissingPlayerPatch),
                    typeof(CosmeticMachineLeftPlayerPatch),
                    typeof(ValuableThrowerLeftPlayerPatch),
                    typeof(ValuableThrowerLookAtLeftPlayerPatch),
                    typeof(ObjectTurningFinalizerPatch));
            // Both patch classes are nested inside LobbyJoinRetry. Apply needs only their Type, so
            // nesting changes nothing about how they are patched.
            if (serverListJoinRetry.Value)
                Apply(harmony, "Server list join retry", ref applied, ref failed,
                    typeof(LobbyJoinRetry.JoinFailedPatch),
                    typeof(LobbyJoinRetry.JoinedPatch));
            if (enemyAttackFixes.Value)
                Apply(harmony, "Enemy attack fix", ref applied, ref failed,
                    typeof(SlowWalkerSuckInFinalizerPatch),
                    typeof(SlowMouthAttachedUpdateFinalizerPatch),
                    typeof(TumblerTargetLeftPatch));
            if (otherModGuards.Value)
                try
                {
                    // The returned number is added as is, so one call can add several to applied.
                    // If the call throws, the assignment never happens, and the whole call counts
                    // as a single failure that adds nothing to applied.
                    applied += ThirdPartyModGuards.TryApply(harmony);
                }
                catch (Exception e)
                {
                    failed++;
                    Log.LogError("[Mod guards] could not apply: " + e.Message);
                }
            if (stuckVoiceFix.Value)
                Apply(harmony, "Stuck voice fix", ref applied, ref failed,
                    typeof(StuckVoiceFix.SpeakerLinkPatch),
                    typeof(StuckVoiceFix.WatchdogPatch));
            // Five classes nested in RejoinVoiceFix, each patched and counted separately.
            if (rejoinVoiceFix.Value)
                Apply(harmony, "Rejoin voice fix", ref applied, ref failed,
                    typeof(RejoinVoiceFix.NetworkManagerStartPatch),
                    typeof(RejoinVoiceFix.VoiceAwakePatch),
                    typeof(RejoinVoiceFix.VoiceStartPatch),
                    typeof(RejoinVoiceFix.MissingVoicePatch),
                    typeof(RejoinVoiceFix.AvatarVoicePatch));
            if (profileButtonVolumeFix.Value)
                Apply(harmony, "Profile button volume fix", ref applied, ref failed,
                    typeof(ProfileButtonVolumeFix.PointerPatch));
            if (voiceLogCrashFix.Value)
                Apply(harmony, "Voice log crash fix", ref applied, ref failed,
                    typeof(VoiceLogFix.LogPatch));
            // LogNoiseFilter.TryApply returns false when BepInEx's UnityLogSource type or its
            // OnUnityLogMessageReceived method cannot be found. In that case nothing is counted
            // and nothing is logged.
            if (hideKinematicWarnings.Value)
                try
                {
                    if (LogNoiseFilter.TryApply(harmony)) applied++;
                }
                catch (Exception e)
                {
                    failed++;
                    Log.LogError("[Log filter] could not apply: " + e.Message);
                }
            if (stackTraceLogging.Value)
            {
                // Only Log and Warning are changed, and Error, Assert and Exception keep whatever
                // setting Unity already has. The setting is global to Unity, so it covers every
                // mod's log calls, not just this plugin's.
                Application.SetStackTraceLogType(LogType.Log, StackTraceLogType.None);
                Application.SetStackTraceLogType(LogType.Warning, StackTraceLogType.None);
            }
            // The test is strictly above 10, so within the clamped range of 10 to 60 a value of 10
            // means no patch at all. The static is set before patching so that
            // ConnectionTimeoutPatch already holds the chosen number once Harmony installs it. For
            // example, a setting of 30 stores 30 and applies one class.
            if (connectionTimeoutSeconds.Value > 10)
            {
                ConnectionTimeoutPatch.TimeoutSeconds = connectionTimeoutSeconds.Value;
                Apply(harmony, "Connection timeout", ref applied, ref failed,
                    typeof(ConnectionTimeoutPatch));
            }
            // Four classes, each patched and counted separately, so a full success adds 4 to
            // applied.
            if (extraSlotsKeepItems.Value)
                Apply(harmony, "Extra slots keep items", ref applied, ref failed,
                    typeof(ExtraSlotsRecordPatch),
                    typeof(ExtraSlotsReequipPatch),
                    typeof(ExtraSlotsSceneResetPatch),
                    typeof(ExtraSlotsRunResetPatch));
            // Logs only on success; a false return, when the emulator mod is absent, is silent.
            if (gameboyIdlePause.Value)
                try
                {
                    if (GameboyIdlePause.TryApply(harmony))
                    {
                        applied++;
                        Log.LogInfo("[Gameboy idle pause] Empress Gameboy found; it will pause " +
                                    "when nobody is playing.");
                    }
                }
                catch (Exception e)
                {
                    failed++;
                    Log.LogError("[Gameboy idle pause] could not apply: " + e.Message);
                }
            // Skipped outright, with no log line, whenever the plugin with the GUID checked here
            // is loaded, even when the switch is on.
            if (extractionSoftlockFix.Value && !ModLoaded("brineno.repo.latejoinplus"))
                Apply(harmony, "Extraction softlock fix", ref applied, ref failed,
                    typeof(RequestExtractionActivationPatch),
                    typeof(HostExtractionActivationPatch));
            if (spawnedItemsKeep.Value)
                try
                {
                    // Here a false result is logged too, as nothing to do, rather than staying
                    // silent.
                    if (SpawnedItemsKeep.TryApply(harmony)) applied++;
                    else Log.LogInfo("[Spawned items] REPOLib not found; nothing to do.");
                }
                catch (Exception e)
                {
                    failed++;
                    Log.LogError("[Spawned items] could not apply: " + e.Message);
                }
            if (truckItemsKeep.Value)
                try
                {
                    if (TruckItemsKeep.TryApply(harmony))
                    {
                        applied++;
                        Log.LogInfo("[Truck items] NoItemSpawnLimit found; bought items that don't " +
                                    "fit the truck's spots are put on top of spots in the truck.");
                    }
                }
                catch (Exception e)
                {
                    failed++;
                    Log.LogError("[Truck items] could not apply: " + e.Message);
                }
            // Failures are already logged one by one above; this line gives only the totals, for
            // example 40 patches applied and 0 failed.
            Log.LogInfo($"R.E.P.O Fixes+ loaded: {applied} patches applied, {failed} failed.");
        }

        /// <summary>
        /// Patches each class in turn inside its own try. A class that throws is logged under the
        /// group name and skipped, while later classes still run. For a group of five where the
        /// third throws, applied rises by 4 and failed by 1. The counters are passed by ref because
        /// Awake keeps the running totals across all groups.
        /// </summary>
        private void Apply(Harmony harmony, string group, ref int applied, ref int failed,
            params Type[] patchClasses)
        {
            foreach (var type in patchClasses)
            {
                try
                {
                    // PatchAll with a type applies only the Harmony patch attributes declared on
                    // that one class. A missing target method or a patch with a bad signature
                    // surfaces here as an exception.
                    harmony.PatchAll(type);
                    applied++;
                }
                catch (Exception e)
                {
                    failed++;
                    // Uses type.Name, so a nested class appears by its short name, without its
                    // outer class.
                    Log.LogError($"[{group}] could not apply {type.Name}: {e.Message}");
                }
            }
        }
    }
}
