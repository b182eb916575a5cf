/*
 * Applies Harmony patches that keep a multiplayer round running when game code throws or
 * references go missing. Finalizer patches report a caught exception through Suppressed.Report and
 * return null to swallow it. Prefixes and postfixes wrap their own work in try/catch so that their
 * failures are reported too. Several groups share static state: player view IDs reach enemy
 * trackers from both sides of the Awake order, the host vets extraction starts, and extra
 * inventory slots are recorded per player and refilled when an item with the same name appears
 * again. The emulator idle pause and the instant grab-beam toggle work only through reflection,
 * and the idle pause is patched only inside TryApply.
 */
using BepInEx;
using Photon.Pun;
using REPOFixesPlus;
using System;
using System.Collections;
using BepInEx.Logging;
using HarmonyLib;

namespace REPOFixesPlus
{
    /// <summary>
    /// Postfix on GameDirector.Start tunes the live Photon peer each time a level's director
    /// starts.
    /// </summary>
    [HarmonyPatch(typeof(GameDirector), "Start")]
    internal static class ConnectionTimeoutPatch
    {
        /// <summary>
        /// Seconds, multiplied by 1000 for Photon's millisecond DisconnectTimeout, so the default
        /// 30 becomes 30000.
        /// </summary>
        internal static int TimeoutSeconds = 30;

        /// <summary>
        /// Static, so the info line is written once per process even though the postfix runs on
        /// every GameDirector.Start.
        /// </summary>
        private static bool _logged;

        private static void Postfix()
        {
            try
            {
                // Without a connection there is no peer to tune, so singleplayer returns here.
                if (!PhotonNetwork.IsConnected)
                    return;
                var peer = PhotonNetwork.NetworkingClient?.LoadBalancingPeer;
                if (peer == null)
                    return;

                int timeoutMs = TimeoutSeconds * 1000;
                // Values are only raised, never lowered: a peer already at 60000 ms keeps it, and
                // one at 10000 ms becomes 30000.
                if (peer.DisconnectTimeout < timeoutMs)
                    peer.DisconnectTimeout = timeoutMs;
                // At least 10 resends of unacknowledged reliable traffic before
                // Photon judges a connection dead.
                if (peer.SentCountAllowance < 10)
                    peer.SentCountAllowance = 10;

                if (!_logged)
                {
                    _logged = true;
                    Plugin.Log.LogInfo(
                        $"[Connection timeout] Photon disconnect timeout set to {peer.DisconnectTimeout / 1000}s, resends to {peer.SentCountAllowance}.");
                }
            }
            catch (Exception ex)
            {
                // A failure here leaves Photon's own settings in place, and the level still
                // starts.
                Suppressed.Report("Connection timeout", ex);
            }
        }
    }

    /// <summary>
    /// Any exception from SuckInListPlayerUpdate is reported, and returning null tells Harmony to
    /// swallow it instead of rethrowing it to the caller.
    /// </summary>
    [HarmonyPatch(typeof(SlowWalkerAttack), "SuckInListPlayerUpdate")]
    internal static class SlowWalkerSuckInFinalizerPatch
    {
        static Exception Finalizer(Exception __exception)
        {
            if (__exception != null) Suppressed.Report("SlowWalkerAttack.SuckInListPlayerUpdate", __exception);
            return null;
        }
    }

    /// <summary>
    /// Besides swallowing the exception from the attached mouth's Update, this finalizer removes
    /// the mouth once its parent enemy is gone.
    /// </summary>
    [HarmonyPatch(typeof(EnemySlowMouthAttached), "Update")]
    internal static class SlowMouthAttachedUpdateFinalizerPatch
    {
        static Exception Finalizer(Exception __exception, EnemySlowMouthAttached __instance)
        {
            // No exception means there is nothing to report or clean up.
            if (__exception == null) return null;
            Suppressed.Report("EnemySlowMouthAttached.Update", __exception);

            try
            {
                // Unity's bool conversion treats a destroyed enemy as missing, the same as a null
                // reference.
                if (__instance != null && !ParentEnemy(__instance))
                {
                    // The jaw and parent transforms are destroyed before the mouth itself, and
                    // DestroyIfAlive skips any that are already gone.
                    DestroyIfAlive(__instance.otherTopJawTransform);
                    DestroyIfAlive(__instance.otherBotJawTransform);
                    DestroyIfAlive(__instance.localParentTransform);
                    UnityEngine.Object.Destroy(__instance.gameObject);
                    Plugin.Log.LogInfo(
                        "[Enemy attack fix] Removed a Spewer mouth left attached to a player after its enemy was gone.");
                }
            }
            catch (Exception ex)
            {
                // A cleanup failure is reported under its own label so it stays separate from the
                // Update exception reported above.
                Suppressed.Report("EnemySlowMouthAttached cleanup", ex);
            }

            return null;
        }

        private static void DestroyIfAlive(UnityEngine.Transform t)
        {
            if (t) UnityEngine.Object.Destroy(t.gameObject);
        }

        /// <summary>
        /// Accessor for the private field that names the mouth's enemy, read to tell whether that
        /// enemy still exists.
        /// </summary>
        private static readonly AccessTools.FieldRef<EnemySlowMouthAttached, EnemySlowMouth> ParentEnemy =
            AccessTools.FieldRefAccess<EnemySlowMouthAttached, EnemySlowMouth>("enemySlowMouth");
    }

    /// <summary>
    /// Before the frame runs, a Tumbler in an attack state whose target is gone is moved to a
    /// non-attack state.
    /// </summary>
    [HarmonyPatch(typeof(EnemyTumbler), "Update")]
    internal static class TumblerTargetLeftPatch
    {
        /// <summary>
        /// Private state setter, invoked by reflection so the Tumbler goes through its own
        /// transition code.
        /// </summary>
        private static readonly System.Reflection.MethodInfo UpdateState =
            AccessTools.Method(typeof(EnemyTumbler), "UpdateState");

        private static readonly AccessTools.FieldRef<EnemyTumbler, PlayerAvatar> Target =
            AccessTools.FieldRefAccess<EnemyTumbler, PlayerAvatar>("targetPlayer");

        private static void Prefix(EnemyTumbler __instance)
        {
            try
            {
                var state = __instance.currentState;
                // Only these four attack states lead on to the target check; in any other state
                // Update runs untouched.
                if (state != EnemyTumbler.State.Punch
                    && state != EnemyTumbler.State.Bonk
                    && state != EnemyTumbler.State.BonkAttack
                    && state != EnemyTumbler.State.BonkHit)
                    return;
                // Only the host or a singleplayer game changes the state here.
                if (!SemiFunc.IsMasterClientOrSingleplayer())
                    return;

                var target = Target(__instance);
                // Each link uses Unity's bool conversion, so a destroyed avatar, vision target or
                // transform counts as missing, not only a null one.
                bool valid = target
                             && target.PlayerVisionTarget
                             && target.PlayerVisionTarget.VisionTransform;
                if (valid)
                    return;

                // BonkHit moves to Bonk2, and any other of the four states moves to Idle; for
                // example, Punch becomes Idle.
                var next = state == EnemyTumbler.State.BonkHit
                    ? EnemyTumbler.State.Bonk2
                    : EnemyTumbler.State.Idle;
                UpdateState.Invoke(__instance, new object[] { next });
                Plugin.Log.LogInfo(
                    $"[Enemy attack fix] A Tumbler's target left the game; it stopped chasing ({state} -> {next}) instead of freezing and throwing an error every frame.");
            }
            catch (Exception ex)
            {
                // After a failure here the Update itself still runs.
                Suppressed.Report("EnemyTumbler target check", ex);
            }
        }
    }

    /// <summary>
    /// Registers a newly woken avatar with enemy trackers that already exist, the mirror of the
    /// enemy-side Awake postfixes below.
    /// </summary>
    [HarmonyPatch(typeof(PlayerAvatar), "Awake")]
    internal static class PlayerAvatarAwakePatch
    {
        private static void Postfix(PlayerAvatar __instance)
        {
            try
            {
                if (__instance == null || __instance.photonView == null)
                    return;
                // Only avatars already listed in GameDirector.PlayerList are registered; others
                // are skipped here.
                if (GameDirector.instance == null || !GameDirector.instance.PlayerList.Contains(__instance))
                    return;

                int viewID = __instance.photonView.ViewID;
                // Returns how many trackers were called, so zero means no trackers in the scene
                // and no log line.
                int trackersFixed = RegistrationHelper.RegisterPlayerWithAllTrackers(viewID);
                if (trackersFixed > 0)
                {
                    Plugin.Log.LogInfo(
                        $"Registered player (viewID={viewID}) with {trackersFixed} enemy trackers currently in the scene.");
                }
            }
            catch (Exception ex)
            {
                Suppressed.Report("PlayerAvatar.Awake postfix", ex);
            }
        }
    }

    /// <summary>
    /// Covers the opposite order: an enemy vision that wakes after players exist gets every current
    /// player's view ID.
    /// </summary>
    [HarmonyPatch(typeof(EnemyVision), "Awake")]
    internal static class EnemyVisionAwakePatch
    {
        private static void Postfix(EnemyVision __instance)
        {
            try
            {
                RegistrationHelper.RegisterAllCurrentPlayers(__instance.PlayerAdded);
            }
            catch (Exception ex)
            {
                Suppressed.Report("EnemyVision.Awake postfix", ex);
            }
        }
    }

    /// <summary>
    /// Same as the vision postfix, for the on-screen tracker.
    /// </summary>
    [HarmonyPatch(typeof(EnemyOnScreen), "Awake")]
    internal static class EnemyOnScreenAwakePatch
    {
        private static void Postfix(EnemyOnScreen __instance)
        {
            try
            {
                RegistrationHelper.RegisterAllCurrentPlayers(__instance.PlayerAdded);
            }
            catch (Exception ex)
            {
                Suppressed.Report("EnemyOnScreen.Awake postfix", ex);
            }
        }
    }

    /// <summary>
    /// Runs before every GetOnScreen call and registers the asked-about player first, so a player
    /// missed by both Awake paths is still known; PlayerAdded can therefore see the same ID many
    /// times.
    /// </summary>
    [HarmonyPatch(typeof(EnemyOnScreen), "GetOnScreen")]
    internal static class GetOnScreenPatch
    {
        private static void Prefix(EnemyOnScreen __instance, PlayerAvatar _playerAvatar)
        {
            if (_playerAvatar != null && _playerAvatar.photonView != null)
                __instance.PlayerAdded(_playerAvatar.photonView.ViewID);
        }
    }

    internal static class RegistrationHelper
    {
        /// <summary>
        /// Passes each listed player's view ID to the callback and skips null players and players
        /// without a PhotonView; a null director or list calls nothing.
        /// </summary>
        public static void RegisterAllCurrentPlayers(Action<int> playerAdded)
        {
            if (GameDirector.instance == null || GameDirector.instance.PlayerList == null)
                return;
            foreach (var player in GameDirector.instance.PlayerList)
            {
                if (player != null && player.photonView != null)
                    playerAdded(player.photonView.ViewID);
            }
        }

        public static int RegisterPlayerWithAllTrackers(int viewID)
        {
            int count = 0;
            // Passing true includes inactive objects, so disabled trackers are registered too; for
            // example, 2 visions and 3 on-screen trackers return 5.
            foreach (var vision in UnityEngine.Object.FindObjectsOfType<EnemyVision>(true))
            {
                if (vision == null) continue;
                vision.PlayerAdded(viewID);
                count++;
            }
            foreach (var onScreen in UnityEngine.Object.FindObjectsOfType<EnemyOnScreen>(true))
            {
                if (onScreen == null) continue;
                onScreen.PlayerAdded(viewID);
                count++;
            }
            return count;
        }
    }

    internal static class ExtractionSoftlock
    {
        /// <summary>
        /// Both accessors are built on first use and cached in their backing fields.
        /// </summary>
        private static HarmonyLib.AccessTools.FieldRef<ExtractionPoint, ExtractionPoint.State> _state;
        private static HarmonyLib.AccessTools.FieldRef<ExtractionPoint, ExtractionPoint.State> State =>
            _state ?? (_state = HarmonyLib.AccessTools.FieldRefAccess<ExtractionPoint, ExtractionPoint.State>("currentState"));

        private static HarmonyLib.AccessTools.FieldRef<RoundDirector, bool> _running;
        private static HarmonyLib.AccessTools.FieldRef<RoundDirector, bool> Running =>
            _running ?? (_running = HarmonyLib.AccessTools.FieldRefAccess<RoundDirector, bool>("extractionPointActive"));

        // Host only. True if starting it is safe; false if acting on it would
        // wedge the round.
        internal static bool Allowed(int photonViewID, string via)
        {
            // Returning true lets the patched method run, and false makes the calling prefix skip
            // it.
            try
            {
                // Non-host clients always pass, so only the host applies the check.
                if (!PhotonNetwork.IsMasterClient)
                    return true;

                var view = PhotonView.Find(photonViewID);
                var point = view ? view.GetComponent<ExtractionPoint>() : null;
                // An unknown view ID, or a view without an ExtractionPoint, passes through to the
                // game's own handling.
                if (!point)
                    return true;

                var state = State(point);
                // Only an Idle, unlocked point may start; an Active point, or an Idle one that is
                // locked, is refused.
                if (state == ExtractionPoint.State.Idle && !point.isLocked)
                    return true;

                // The refusal is logged only while no extraction is running; while one runs,
                // refusals are silent.
                if (!RoundDirector.instance || !Running(RoundDirector.instance))
                    Plugin.Log.LogInfo(
                        $"[Extraction softlock fix] Ignored a request to start extraction point {photonViewID} ({via}): it is " +
                        (point.isLocked ? "locked" : state.ToString()) +
                        ", not ready. Starting it would have locked every other extraction point for the rest of the level.");
                return false;
            }
            catch (Exception ex)
            {
                Suppressed.Report("Extraction softlock fix", ex);
                // If the check itself throws, the activation goes ahead as in the unpatched game.
                return true;
            }
        }
    }

    /// <summary>
    /// Prefix on the RPC that asks the host to start a point; false skips the RPC body.
    /// </summary>
    [HarmonyPatch(typeof(RoundDirector), "RequestExtractionPointActivationRPC")]
    internal static class RequestExtractionActivationPatch
    {
        static bool Prefix(int photonViewID) =>
            ExtractionSoftlock.Allowed(photonViewID, "requested by a player");
    }

    /// <summary>
    /// The same check applies when the host activates a point directly.
    /// </summary>
    [HarmonyPatch(typeof(RoundDirector), "ExtractionPointActivate")]
    internal static class HostExtractionActivationPatch
    {
        static bool Prefix(int photonViewID) =>
            ExtractionSoftlock.Allowed(photonViewID, "host");
    }

    // Remember each player's extra-slot items (live, from StatsManager) and
    // put an item back into its slot once the truck has it again.
    internal static class ExtraSlotsPersistence
    {
        /// <summary>
        /// Spot indexes are zero-based and logs show spot + 1, so spot 3 appears as slot 4.
        /// </summary>
        private const int FirstExtraSpot = 3;   // spots 0-2 are vanilla; 3+ are added

        /// <summary>
        /// Seconds that the local player's coroutine waits for the slot to exist before giving up.
        /// </summary>
        private const float LocalTimeout = 10f;
        /// <summary>
        /// A fixed wait before equipping for another player, whose inventory is not inspected here.
        /// </summary>
        private const float RemoteSettle = 4f;

        private static readonly AccessTools.FieldRef<PlayerAvatar, string> SteamID =
            AccessTools.FieldRefAccess<PlayerAvatar, string>("steamID");

        /// <summary>
        /// Maps a Steam ID to a map of spot index to item-name hash; it survives scene changes and
        /// only ClearAll empties it.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string,
            System.Collections.Generic.Dictionary<int, int>> Records =
            new System.Collections.Generic.Dictionary<string,
                System.Collections.Generic.Dictionary<int, int>>();

        // "SteamId:spot" already re-equipped this scene.
        private static readonly System.Collections.Generic.HashSet<string> Taken =
            new System.Collections.Generic.HashSet<string>();

        internal static void Record(string steamID, string itemName, int spot)
        {
            // Vanilla spots and empty IDs are ignored, and only the host or a singleplayer game
            // records.
            if (spot < FirstExtraSpot || string.IsNullOrEmpty(steamID) || !SemiFunc.IsMasterClientOrSingleplayer())
                return;

            if (!Records.TryGetValue(steamID, out var spots))
            {
                spots = new System.Collections.Generic.Dictionary<int, int>();
                Records[steamID] = spots;
            }

            // An empty name means the slot was emptied, so its record is dropped; a spot that had
            // no record logs nothing.
            if (string.IsNullOrEmpty(itemName))
            {
                if (spots.Remove(spot))
                    Plugin.Log.LogInfo($"[Extra slots] Slot {spot + 1} emptied.");
            }
            else
            {
                // Only the name's hash is stored, and TryReequip compares hashes, so any two items
                // with the same name match the same record.
                spots[spot] = itemName.GetHashCode();
                Plugin.Log.LogInfo($"[Extra slots] Remembering '{itemName}' in slot {spot + 1}.");
            }
        }

        internal static void TryReequip(string itemName, int photonViewID, ItemAttributes itemAttributes)
        {
            // Records.Count counts players, not slots, so a player whose map has been emptied
            // still lets this check pass.
            if (Records.Count == 0 || string.IsNullOrEmpty(itemName) || !SemiFunc.IsMasterClientOrSingleplayer())
                return;

            // In multiplayer the item is looked up from its view ID, replacing the ItemAttributes
            // that was passed in.
            if (SemiFunc.IsMultiplayer())
            {
                var view = PhotonView.Find(photonViewID);
                itemAttributes = view ? view.GetComponent<ItemAttributes>() : null;
            }

            var equippable = itemAttributes ? itemAttributes.GetComponent<ItemEquippable>() : null;
            // Items that can't be equipped, or that are already equipped, are left alone.
            if (!equippable || equippable.IsEquipped())
                return;

            int hash = itemName.GetHashCode();
            // The first unused matching record wins: if two players each recorded the same item in
            // spot 3, the first item named goes to the first listed player and the second item to
            // the other player.
            foreach (var player in SemiFunc.PlayerGetList())
            {
                string steamID = player ? SteamID(player) : null;
                if (steamID == null || !Records.TryGetValue(steamID, out var spots))
                    continue;

                foreach (var kvp in spots)
                {
                    string key = steamID + ":" + kvp.Key;
                    if (kvp.Value != hash || Taken.Contains(key))
                        continue;

                    // The key is marked before the coroutine starts, so a second item with the
                    // same name in this scene can't claim the same slot.
                    Taken.Add(key);
                    if (PunManager.instance != null)
                        PunManager.instance.StartCoroutine(ReequipWhenReady(equippable, kvp.Key, player, itemName));
                    return;
                }
            }
        }

        /// <summary>
        /// Runs on PunManager, waits until the slot can take the item, then asks to equip it there.
        /// </summary>
        private static IEnumerator ReequipWhenReady(ItemEquippable equippable, int spot,
            PlayerAvatar player, string itemName)
        {
            // Local means singleplayer or this machine's own avatar; only then is the inventory
            // checked directly.
            bool local = !SemiFunc.IsMultiplayer() || player.photonView != null && player.photonView.IsMine;
            // Unscaled time keeps the waits from stretching when the time scale changes.
            float start = UnityEngine.Time.unscaledTime;

            while (true)
            {
                // Stops quietly if the item or the player is destroyed while waiting.
                if (!equippable || !player)
                    yield break;

                float elapsed = UnityEngine.Time.unscaledTime - start;
                // Remote players break at 4 s, before the 10 s check is reached, so the timeout
                // and its warning apply only to the local player.
                if (local ? LocalSpotExists(spot) : elapsed >= RemoteSettle)
                    break;

                if (elapsed >= LocalTimeout)
                {
                    Plugin.Log.LogWarning(
                        $"[Extra slots] Slot {spot + 1} never appeared; leaving '{itemName}' in the truck.");
                    yield break;
                }

                yield return null;
            }

            // The item may have been equipped by other means during the wait.
            if (equippable.IsEquipped())
                yield break;

            // In singleplayer, -1 is passed in place of a player view ID.
            equippable.RequestEquip(spot, SemiFunc.IsMultiplayer() ? player.photonView.ViewID : -1);
            Plugin.Log.LogInfo(
                $"[Extra slots] Put '{itemName}' back in slot {spot + 1} (after {UnityEngine.Time.unscaledTime - start:0.0}s).");
        }

        private static bool LocalSpotExists(int spot)
        {
            var inventory = Inventory.instance;
            if (inventory == null)
                return false;

            var spots = inventory.GetAllSpots();
            // A spot past the end of the list, or a null entry, reads as not there yet.
            return spots != null && spot < spots.Count && spots[spot] != null;
        }

        /// <summary>
        /// Called at scene end, so items in the next scene can refill slots again.
        /// </summary>
        internal static void ClearTaken() => Taken.Clear();
        /// <summary>
        /// Called on a full stats reset and drops both the records and the taken keys.
        /// </summary>
        internal static void ClearAll()
        {
            Records.Clear();
            Taken.Clear();
        }
    }

    /// <summary>
    /// Feeds every inventory slot change to Record.
    /// </summary>
    [HarmonyPatch(typeof(StatsManager), "PlayerInventoryUpdate")]
    internal static class ExtraSlotsRecordPatch
    {
        private static void Postfix(string _steamID, string itemName, int spot)
        {
            try
            {
                ExtraSlotsPersistence.Record(_steamID, itemName, spot);
            }
            catch (Exception ex)
            {
                Suppressed.Report("Extra slots record", ex);
            }
        }
    }

    /// <summary>
    /// Runs after an item's name is set, which is where a truck item is matched against remembered
    /// slots.
    /// </summary>
    [HarmonyPatch(typeof(PunManager), "SetItemNameLOGIC")]
    internal static class ExtraSlotsReequipPatch
    {
        private static void Postfix(string _name, int photonViewID, ItemAttributes _itemAttributes)
        {
            try
            {
                ExtraSlotsPersistence.TryReequip(_name, photonViewID, _itemAttributes);
            }
            catch (Exception ex)
            {
                Suppressed.Report("Extra slots re-equip", ex);
            }
        }
    }

    [HarmonyPatch(typeof(StatsManager), "StuffNeedingResetAtTheEndOfAScene")]
    internal static class ExtraSlotsSceneResetPatch
    {
        private static void Postfix() => ExtraSlotsPersistence.ClearTaken();
    }

    [HarmonyPatch(typeof(StatsManager), "ResetAllStats")]
    internal static class ExtraSlotsRunResetPatch
    {
        private static void Postfix() => ExtraSlotsPersistence.ClearAll();
    }

    // While nobody is at the controls of the Gameboy mod's emulator, pause it
    // on the host and blank its screen for everyone.
    internal static class GameboyIdlePause
    {
        /// <summary>
        /// Photon event code used when sending the black frame.
        /// </summary>
        private const byte FrameSyncEventCode = 192;

        /// <summary>
        /// Length of the packed frame sent with that event.
        /// </summary>
        private const int PackedFrameBytes = 5760;

        /// <summary>
        /// Set by TryApply; Prefix and EnterPause use them unchecked, because TryApply patches only
        /// after all of them are found.
        /// </summary>
        private static System.Reflection.FieldInfo _hostEmulatorField;
        private static System.Reflection.FieldInfo _controllerField;
        private static System.Reflection.FieldInfo _lastPackedFrameField;
        private static System.Reflection.FieldInfo _broadcastFrameIdField;
        private static System.Reflection.MethodInfo _hasHostAuthority;
        private static System.Reflection.MethodInfo _broadcastStatus;
        private static System.Reflection.MethodInfo _clearDisplay;
        private static System.Reflection.MethodInfo _flushSave;

        /// <summary>
        /// The emulator currently paused, so EnterPause runs once per idle stretch rather than on
        /// every tick.
        /// </summary>
        private static object _pausedEmulator;
        /// <summary>
        /// Time of the next status broadcast; it starts at 0, so the first paused tick broadcasts
        /// at once.
        /// </summary>
        private static double _nextStatus;

        // Applied only on demand: a hard dependency would abort plugin Awake
        // when the gameboy mod isn't installed.
        internal static bool TryApply(Harmony harmony)
        {
            // The type lookup happens only when the mod is loaded, so a missing mod returns false
            // without touching its types.
            var runtimeType = Plugin.ModLoaded("com.empress.gameboy")
                ? AccessTools.TypeByName("EmpressGameboy.EmpressGameboyRuntime")
                : null;
            if (runtimeType == null)
                return false;

            var tick = AccessTools.Method(runtimeType, "TickHostEmulator");
            _hostEmulatorField = AccessTools.Field(runtimeType, "_hostEmulator");
            _controllerField = AccessTools.Field(runtimeType, "_controllerActorNumber");
            _lastPackedFrameField = AccessTools.Field(runtimeType, "_lastPackedFrame");
            _broadcastFrameIdField = AccessTools.Field(runtimeType, "_broadcastFrameId");
            _hasHostAuthority = AccessTools.Method(runtimeType, "HasHostAuthority");
            _broadcastStatus = AccessTools.Method(runtimeType, "BroadcastStatus", new[] { typeof(bool) });
            _clearDisplay = AccessTools.Method(runtimeType, "ClearDisplayTexture", new[] { typeof(UnityEngine.Color32) });
            // FlushSave is looked up on the emulator's own type, taken from the declared type of
            // the field.
            _flushSave = _hostEmulatorField != null
                ? AccessTools.Method(_hostEmulatorField.FieldType, "FlushSave")
                : null;

            // Every member must be found and every field type must match; any mismatch leaves the
            // runtime unpatched and returns false.
            if (tick == null || _hostEmulatorField == null
                || _controllerField?.FieldType != typeof(int)
                || _lastPackedFrameField?.FieldType != typeof(byte[])
                || _broadcastFrameIdField?.FieldType != typeof(int)
                || _hasHostAuthority == null || _broadcastStatus == null
                || _clearDisplay == null || _flushSave == null)
            {
                Plugin.Log.LogWarning(
                    "[Gameboy idle pause] Empress Gameboy is installed but doesn't have the expected internals (different version?); leaving it alone.");
                return false;
            }

            // A prefix that returns false skips TickHostEmulator, and that skip is what pauses the
            // emulator.
            harmony.Patch(tick, prefix: new HarmonyMethod(typeof(GameboyIdlePause), nameof(Prefix)));
            return true;
        }

        private static bool Prefix(object __instance)
        {
            try
            {
                var emulator = _hostEmulatorField.GetValue(__instance);
                // Without an emulator or host authority the tick runs, and clearing the marker
                // lets a later idle stretch pause again.
                if (emulator == null || !(bool)_hasHostAuthority.Invoke(__instance, null))
                {
                    _pausedEmulator = null;
                    return true;
                }

                // Somebody is at the controls: the game runs normally.
                if ((int)_controllerField.GetValue(__instance) != 0)
                {
                    _pausedEmulator = null;
                    return true;
                }

                // On the first idle tick for this emulator, it saves and blanks once.
                if (!ReferenceEquals(_pausedEmulator, emulator))
                {
                    _pausedEmulator = emulator;
                    EnterPause(__instance, emulator);
                }

                // Keep broadcasting the status once a second while paused.
                double now = UnityEngine.Time.unscaledTimeAsDouble;
                // For example, a first broadcast at 12.3 s schedules the next one for 13.3 s or
                // later.
                if (now >= _nextStatus)
                {
                    _nextStatus = now + 1.0;
                    _broadcastStatus.Invoke(__instance, new object[] { false });
                }
                // Skips the emulator tick for as long as nobody controls it.
                return false;
            }
            catch (Exception ex)
            {
                Suppressed.Report("Gameboy idle pause", ex);
                // Any reflection failure lets the tick run normally.
                return true;
            }
        }

        private static void EnterPause(object runtime, object emulator)
        {
            // Save, black out the display and send a black frame to the other
            // players so their screens go dark too.
            _flushSave.Invoke(emulator, null);
            // Color32(0, 0, 0, 255) is opaque black.
            _clearDisplay.Invoke(runtime, new object[] { new UnityEngine.Color32(0, 0, 0, 255) });
            _lastPackedFrameField.SetValue(runtime, null);

            if (Photon.Pun.PhotonNetwork.InRoom)
            {
                // The frame ID is incremented and stored back, so the black frame carries the ID
                // after the last one broadcast.
                int frameId = (int)_broadcastFrameIdField.GetValue(runtime) + 1;
                _broadcastFrameIdField.SetValue(runtime, frameId);
                // Sent reliably to the other players only, because the host's own display was
                // cleared above.
                Photon.Pun.PhotonNetwork.RaiseEvent(
                    FrameSyncEventCode,
                    new object[] { frameId, BlackFrame },
                    new Photon.Realtime.RaiseEventOptions { Receivers = Photon.Realtime.ReceiverGroup.Others },
                    ExitGames.Client.Photon.SendOptions.SendReliable);
            }

            Plugin.Log.LogInfo("[Gameboy idle pause] Nobody is playing; Game Boy paused and screen blanked.");
        }

        private static byte[] CreateBlackFrame()
        {
            // Every byte is set to 255; the array is built once into BlackFrame and reused for
            // each pause.
            var frame = new byte[PackedFrameBytes];
            for (int i = 0; i < frame.Length; i++)
            {
                frame[i] = 255;
            }
            return frame;
        }

        private static readonly byte[] BlackFrame = CreateBlackFrame();
    }

    /// <summary>
    /// The prefix skips DrawCurve when any of its three grab points is missing or destroyed, and
    /// the finalizer swallows anything still thrown.
    /// </summary>
    [HarmonyPatch(typeof(PhysGrabBeam), "DrawCurve")]
    internal static class DrawCurveNullGuardPatch
    {
        static bool Prefix(PhysGrabBeam __instance)
        {
            if (!__instance.PhysGrabPointPuller || !__instance.PhysGrabPointOrigin || !__instance.PhysGrabPoint)
            {
                return false;
            }
            return true;
        }

        static Exception Finalizer(Exception __exception)
        {
            if (__exception != null) Suppressed.Report("PhysGrabBeam.DrawCurve", __exception);
            return null;
        }
    }

    /// <summary>
    /// Reports and swallows any exception from LookAtTransform so its caller keeps running.
    /// </summary>
    [HarmonyPatch(typeof(PlayerEyes), "LookAtTransform")]
    internal static class LookAtTransformFinalizerPatch
    {
        static Exception Finalizer(Exception __exception)
        {
            if (__exception != null) Suppressed.Report("PlayerEyes.LookAtTransform", __exception);
            return null;
        }
    }

    /// <summary>
    /// Same report-and-swallow finalizer, for ClosestPhysGrabPoint.
    /// </summary>
    [HarmonyPatch(typeof(PlayerEyes), "ClosestPhysGrabPoint")]
    internal static class ClosestPhysGrabPointFinalizerPatch
    {
        static Exception Finalizer(Exception __exception)
        {
            if (__exception != null) Suppressed.Report("PlayerEyes.ClosestPhysGrabPoint", __exception);
            return null;
        }
    }

    /// <summary>
    /// Same report-and-swallow finalizer, for PhysicsGrabbingManipulation.
    /// </summary>
    [HarmonyPatch(typeof(PhysGrabObject), "PhysicsGrabbingManipulation")]
    internal static class PhysicsGrabbingManipulationFinalizerPatch
    {
        static Exception Finalizer(Exception __exception)
        {
            if (__exception != null) Suppressed.Report("PhysGrabObject.PhysicsGrabbingManipulation", __exception);
            return null;
        }
    }

    /// <summary>
    /// Same report-and-swallow finalizer, for OverrideDisableGrabLookAt.
    /// </summary>
    [HarmonyPatch(typeof(PhysGrabber), "OverrideDisableGrabLookAt")]
    internal static class OverrideDisableGrabLookAtFinalizerPatch
    {
        static Exception Finalizer(Exception __exception)
        {
            if (__exception != null) Suppressed.Report("PhysGrabber.OverrideDisableGrabLookAt", __exception);
            return null;
        }
    }

    // Instant toggle for the grab beam: for our own grabber, run the RPC body
    // locally at once and send the RPC only to the other players. Any failure
    // falls through to the vanilla path.
    internal static class RpcInstantHelper
    {
        /// <summary>
        /// Accessor for the private beam-active flag, read to skip a redundant activation.
        /// </summary>
        internal static readonly AccessTools.FieldRef<PhysGrabber, bool> BeamActiveRef =
            AccessTools.FieldRefAccess<PhysGrabber, bool>("physGrabBeamActive");

        internal static readonly System.Reflection.MethodInfo ActivateRpcMethod =
            AccessTools.Method(typeof(PhysGrabber), "PhysGrabBeamActivateRPC");
        internal static readonly System.Reflection.MethodInfo DeactivateRpcMethod =
            AccessTools.Method(typeof(PhysGrabber), "PhysGrabBeamDeactivateRPC");

        /// <summary>
        /// Goes instant only in multiplayer and only for this client's own grabber; every other
        /// case takes the vanilla path.
        /// </summary>
        internal static bool ShouldGoInstant(PhysGrabber instance)
        {
            return SemiFunc.IsMultiplayer() && instance.photonView != null && instance.photonView.IsMine;
        }

        /// <summary>
        /// Builds the message info the RPC body receives, as if the RPC had come from this
        /// grabber's owner at the current server time.
        /// </summary>
        internal static PhotonMessageInfo BuildSelfInfo(PhysGrabber instance)
        {
            // The RPC's instance is the caller's avatar, whose owner is us.
            return new PhotonMessageInfo(instance.photonView.Owner, PhotonNetwork.ServerTimestamp, instance.photonView);
        }
    }

    /// <summary>
    /// Low priority makes Harmony run this prefix after higher-priority prefixes on the same
    /// method.
    /// </summary>
    [HarmonyPatch(typeof(PhysGrabber), "PhysGrabBeamActivate")]
    [HarmonyPriority(Priority.Low)]
    internal static class PhysGrabBeamActivateInstantPatch
    {
        static bool Prefix(PhysGrabber __instance)
        {
            try
            {
                if (!RpcInstantHelper.ShouldGoInstant(__instance))
                    return true;

                // If the beam is already active, both the vanilla method and the RPC are skipped.
                if (RpcInstantHelper.BeamActiveRef(__instance))
                    return false; // already on

                var info = RpcInstantHelper.BuildSelfInfo(__instance);
                // Runs the RPC body here at once instead of waiting for a network round trip.
                RpcInstantHelper.ActivateRpcMethod.Invoke(__instance, new object[] { info });

                // Sent to Others only, because this client has already run the body; RpcTarget.All
                // would run it a second time here.
                __instance.photonView.RPC("PhysGrabBeamActivateRPC", RpcTarget.Others);
                return false;
            }
            catch (Exception ex)
            {
                Suppressed.Report("instant grab beam activate (fell back to vanilla)", ex);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(PhysGrabber), "PhysGrabBeamDeactivate")]
    [HarmonyPriority(Priority.Low)]
    internal static class PhysGrabBeamDeactivateInstantPatch
    {
        /// <summary>
        /// Unlike activation, there is no check for a beam that is already off, so the body runs
        /// every time.
        /// </summary>
        static bool Prefix(PhysGrabber __instance)
        {
            try
            {
                if (!RpcInstantHelper.ShouldGoInstant(__instance))
                    return true;

                var info = RpcInstantHelper.BuildSelfInfo(__instance);
                RpcInstantHelper.DeactivateRpcMethod.Invoke(__instance, new object[] { info });

                // Sent to Others only, as with activation, because the body has already run here.
                __instance.photonView.RPC("PhysGrabBeamDeactivateRPC", RpcTarget.Others);
                return false;
            }
            catch (Exception ex)
            {
                // Returning true falls back to the vanilla Deactivate.
                Suppressed.Report("instant grab beam deactivate (fell back to vanilla)", ex);
                return true;
            }
        }
    }
}
