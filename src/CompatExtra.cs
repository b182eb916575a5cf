/*
 * Installs optional Harmony guards around other mods, each behind its own TryApply. TryApply
 * checks the mod's id with Plugin.ModLoaded and resolves the target by reflection, patching only
 * when every lookup succeeds; false means nothing was patched. Guard prefixes read the game's
 * private fields through AccessTools field refs and return false to skip the patched method. On an
 * exception, most guards report through Suppressed.Report and let the patched code run as usual.
 * Two GameTools guards prefix the same GameTools Postfix, and the cart-spot guard prefixes
 * GameTools' revive method and later re-invokes it itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Voice.PUN;
using Photon.Voice.Unity;
using UnityEngine;

namespace REPOFixesPlus
{
    /// <summary>Holds GameTools' extraction auto revive while the current extraction is past its idle and active states.</summary>
    internal static class GameToolsExtractionReviveGuard
    {
        /// <summary>
        /// Each lookup in the null-chained ternaries depends on the previous one, so any missing
        /// step leaves target null and returns false before anything is patched.
        /// </summary>
        internal static bool TryApply(Harmony harmony)
        {
            Type pluginType = Plugin.ModLoaded("zichen.gametools") ? AccessTools.TypeByName("Zichen_GameTools.Plugin") : null;
            Type patchType = pluginType == null ? null : AccessTools.Inner(pluginType, "PlayerDeathHead_Update_Patch");
            MethodInfo target = patchType == null ? null : AccessTools.Method(patchType, "Postfix", new[] { typeof(PlayerDeathHead) });
            if (target == null) return false;

            harmony.Patch(target, prefix: new HarmonyMethod(typeof(GameToolsExtractionReviveGuard), nameof(Prefix)));
            return true;
        }

        /// <summary>
        /// __0 is the PlayerDeathHead passed to GameTools' Postfix. The guard holds only a head
        /// whose room check says it is in an extraction point, and only while the round's current
        /// extraction is in a state other than Idle or Active; every other case, including a
        /// missing director or extraction, lets GameTools run.
        /// </summary>
        private static bool Prefix(PlayerDeathHead __0)
        {
            try
            {
                // Unity's bool conversion treats destroyed objects as false, so a head or director
                // torn down mid-round falls through to GameTools.
                if (!__0 || !RoundDirector.instance) return true;
                RoomVolumeCheck roomCheck = HeadRoomCheck(__0);
                if (!roomCheck || !InExtraction(roomCheck)) return true;

                ExtractionPoint extraction = CurrentExtraction(RoundDirector.instance);
                if (!extraction) return true;
                ExtractionPoint.State state = ExtractionState(extraction);
                // For example, Idle or Active returns true and GameTools revives; any later state
                // returns false and skips the revive for this call.
                if (state == ExtractionPoint.State.Idle || state == ExtractionPoint.State.Active) return true;

                // _logged is static and never reset, so this message appears once per process.
                if (!_logged)
                {
                    _logged = true;
                    Plugin.Log.LogInfo($"[Mod guards] Held GameTools' extraction auto revive while the extraction is running ({state}); the game revives heads in the extraction point when it finishes.");
                }
                return false;
            }
            catch (Exception error)
            {
                // Returning true on error lets GameTools behave as if this guard were absent.
                Suppressed.Report("GameTools extraction revive guard", error);
                return true;
            }
        }

        /// <summary>
        /// These refs are bound by field name when the class is first initialised, before Prefix
        /// can run.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerDeathHead, RoomVolumeCheck> HeadRoomCheck = AccessTools.FieldRefAccess<PlayerDeathHead, RoomVolumeCheck>("roomVolumeCheck");
        private static readonly AccessTools.FieldRef<RoomVolumeCheck, bool> InExtraction = AccessTools.FieldRefAccess<RoomVolumeCheck, bool>("inExtractionPoint");
        private static readonly AccessTools.FieldRef<RoundDirector, ExtractionPoint> CurrentExtraction = AccessTools.FieldRefAccess<RoundDirector, ExtractionPoint>("extractionPointCurrent");
        private static readonly AccessTools.FieldRef<ExtractionPoint, ExtractionPoint.State> ExtractionState = AccessTools.FieldRefAccess<ExtractionPoint, ExtractionPoint.State>("currentState");
        private static bool _logged;
    }

    /// <summary>Keeps a GameTools cart revival waiting until the player's head has physically left the cart.</summary>
    internal static class GameToolsCartReviveGuard
    {
        /// <summary>
        /// Resolves the same GameTools Postfix as the extraction guard. The field refs below are
        /// assigned before Patch, so Prefix never runs with them unset.
        /// </summary>
        internal static bool TryApply(Harmony harmony)
        {
            Type pluginType = Plugin.ModLoaded("zichen.gametools") ? AccessTools.TypeByName("Zichen_GameTools.Plugin") : null;
            Type patchType = pluginType == null ? null : AccessTools.Inner(pluginType, "PlayerDeathHead_Update_Patch");
            MethodInfo target = patchType == null ? null : AccessTools.Method(patchType, "Postfix", new[] { typeof(PlayerDeathHead) });
            if (target == null) return false;

            _deadSet = AccessTools.FieldRefAccess<PlayerAvatar, bool>("deadSet");
            _headGrab = AccessTools.FieldRefAccess<PlayerDeathHead, PhysGrabObject>("physGrabObject");
            _headRoom = AccessTools.FieldRefAccess<PlayerDeathHead, RoomVolumeCheck>("roomVolumeCheck");
            _triggered = AccessTools.FieldRefAccess<PlayerDeathHead, bool>("triggered");
            _triggeredPosition = AccessTools.FieldRefAccess<PlayerDeathHead, Vector3>("triggeredPosition");
            _inTruck = AccessTools.FieldRefAccess<RoomVolumeCheck, bool>("inTruck");
            _inExtraction = AccessTools.FieldRefAccess<RoomVolumeCheck, bool>("inExtractionPoint");
            harmony.Patch(target, prefix: new HarmonyMethod(typeof(GameToolsCartReviveGuard), nameof(Prefix)));
            return true;
        }

        /// <summary>
        /// Per-death record for one head. NextCheck is the Time.time of the next distance check,
        /// and Waiting stays true while the head is still held near a cart.
        /// </summary>
        private sealed class Head
        {
            internal float NextCheck;
            internal bool Waiting;
        }

        /// <summary>
        /// Both tables are keyed by the head's instance id. Entries are removed when the head's
        /// avatar is missing or no longer marked dead, so each death starts from scratch.
        /// </summary>
        private static readonly Dictionary<int, Head> Heads = new Dictionary<int, Head>();
        private static readonly Dictionary<int, float> DeadSince = new Dictionary<int, float>();
        private static bool _logged;
        private static AccessTools.FieldRef<PlayerAvatar, bool> _deadSet;
        private static AccessTools.FieldRef<PlayerDeathHead, PhysGrabObject> _headGrab;
        private static AccessTools.FieldRef<PlayerDeathHead, RoomVolumeCheck> _headRoom;
        private static AccessTools.FieldRef<PlayerDeathHead, bool> _triggered;
        private static AccessTools.FieldRef<PlayerDeathHead, Vector3> _triggeredPosition;
        private static AccessTools.FieldRef<RoomVolumeCheck, bool> _inTruck;
        private static AccessTools.FieldRef<RoomVolumeCheck, bool> _inExtraction;

        /// <summary>
        /// Flow per call: an untriggered dead head waits out a grace period, a triggered head is
        /// classified once as near a cart or not, and a near-cart head is held until it is in the
        /// truck or extraction or has moved away from every cart.
        /// </summary>
        private static bool Prefix(PlayerDeathHead __0)
        {
            try
            {
                if (!__0) return true;
                PlayerAvatar avatar = __0.playerAvatar;
                int id = __0.GetInstanceID();
                if (!avatar || !_deadSet(avatar))
                {
                    Heads.Remove(id); DeadSince.Remove(id);
                    return true;
                }

                Head state;
                if (!Heads.TryGetValue(id, out state))
                {
                    if (!_triggered(__0))
                    {
                        // The first sighting stamps the time. For example, a head first seen at
                        // 10.0 keeps GameTools skipped until Time.time passes 12.0.
                        if (!DeadSince.TryGetValue(id, out float since)) DeadSince[id] = since = Time.time;
                        // An untriggered head lets GameTools run once it has been dead for two seconds.
                        return Time.time - since > 2f;
                    }
                    // Classification uses the position where the head triggered, and it happens
                    // once per death because the record is then stored in Heads.
                    state = new Head { Waiting = NearCart(_triggeredPosition(__0)) };
                    Heads[id] = state;
                    if (state.Waiting && !_logged)
                    {
                        _logged = true;
                        Plugin.Log.LogInfo("[Mod guards] A player died in a cart; GameTools' cart revive waits until their head is taken out and put back.");
                    }
                }
                // A head that did not trigger near a cart, or whose wait has ended, lets GameTools
                // run on every later call.
                if (!state.Waiting) return true;

                RoomVolumeCheck room = _headRoom(__0);
                if (room && (_inTruck(room) || _inExtraction(room))) return true; // the head left the cart: revive where they are

                // The distance check runs at most every half second; checked at 3.0, the next
                // check is at 3.5, and calls in between keep holding. Once the head's centre is
                // beyond 0.8 of every cart, Waiting is cleared for the rest of this death.
                float now = Time.time;
                if (now >= state.NextCheck)
                {
                    state.NextCheck = now + 0.5f;
                    PhysGrabObject grab = _headGrab(__0);
                    if (grab && !NearCart(grab.centerPoint)) { state.Waiting = false; return true; }
                }
                // Still on or beside a cart, so GameTools' revive is skipped this call.
                return false;
            }
            catch (Exception error)
            {
                Suppressed.Report("GameTools cart revive guard", error);
                return true;
            }
        }

        /// <summary>
        /// Scans every PhysGrabCart in the scene on each call and skips destroyed ones. It returns
        /// true if any cart's transform position is within 0.8 units, inclusive.
        /// </summary>
        private static bool NearCart(Vector3 centre)
        {
            foreach (PhysGrabCart cart in UnityEngine.Object.FindObjectsOfType<PhysGrabCart>())
                if (cart && Vector3.Distance(centre, cart.transform.position) <= 0.8f) return true;
            return false;
        }
    }

    /// <summary>With SoloHUD loaded, keeps the map closed during the name-tag check unless the map tool is active.</summary>
    internal static class SoloHudNameTagGuard
    {
        /// <summary>
        /// Needs SoloHUD loaded and PlayerNameChecker.Update present. The prefix and finalizer
        /// bracket Update, so the map is closed only for the duration of that call.
        /// </summary>
        internal static bool TryApply(Harmony harmony)
        {
            if (!Plugin.ModLoaded("com.solo.repo.solohud")) return false;
            MethodInfo target = AccessTools.Method(typeof(PlayerNameChecker), "Update");
            if (target == null) return false;

            harmony.Patch(target,
                prefix: new HarmonyMethod(typeof(SoloHudNameTagGuard), nameof(Prefix)),
                finalizer: new HarmonyMethod(typeof(SoloHudNameTagGuard), nameof(Finalizer)));
            return true;
        }

        private static readonly AccessTools.FieldRef<MapToolController, bool> ToolActive = AccessTools.FieldRefAccess<MapToolController, bool>("Active");

        /// <summary>
        /// Harmony passes __state from this prefix to the finalizer; true means this prefix closed
        /// the map itself.
        /// </summary>
        private static void Prefix(out bool __state)
        {
            // Set before anything can throw, so the finalizer never reopens a map this prefix did
            // not close.
            __state = false;
            try
            {
                Map map = Map.Instance;
                if (map == null || !map.Active) return;

                MapToolController tool = MapToolController.instance;
                if (tool != null && ToolActive(tool)) return;

                map.Active = false;
                __state = true;
            }
            catch (Exception error)
            {
                Suppressed.Report("SoloHUD name tag guard", error);
            }
        }

        /// <summary>
        /// Harmony runs the finalizer after Update, whether or not Update threw. Returning
        /// __exception unchanged rethrows an error from Update, or passes on null when there was
        /// none.
        /// </summary>
        private static Exception Finalizer(Exception __exception, bool __state)
        {
            if (__state && Map.Instance != null) Map.Instance.Active = true;
            return __exception;
        }
    }

    /// <summary>Makes See who is talking show the round player's current name for each speaker.</summary>
    internal static class TalkingNameGuard
    {
        /// <summary>
        /// Bound with no target, so it calls SetSpeakingPlayer as a static method. It is assigned
        /// in TryApply before either patch is applied.
        /// </summary>
        private static Action<string> _show;
        private static readonly AccessTools.FieldRef<PlayerVoiceChat, PlayerAvatar> Avatar = AccessTools.FieldRefAccess<PlayerVoiceChat, PlayerAvatar>("playerAvatar");
        // Keyed by reference, so Unity's object equality is never used for lookups.
        private static readonly Dictionary<object, string> Names = new Dictionary<object, string>(ReferenceComparer.Instance);

        /// <summary>
        /// Uses reference equality and the identity hash together, so a speaker whose Unity object
        /// has been destroyed still maps to its own entry until it is pruned.
        /// </summary>
        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            internal static readonly ReferenceComparer Instance = new ReferenceComparer();
            public bool Equals(object x, object y) => x == y;
            public int GetHashCode(object obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
        }
        // Each voice chat collects its name at most once a second.
        private static readonly Dictionary<int, float> NextCollect = new Dictionary<int, float>();

        /// <summary>
        /// Both the mod's SpeakerPatch.Prefix and VoiceDisplayManager.SetSpeakingPlayer(string)
        /// must resolve, or nothing is patched. The PlayerVoiceChat.Update postfix fills the name
        /// table that Prefix reads.
        /// </summary>
        internal static bool TryApply(Harmony harmony)
        {
            if (!Plugin.ModLoaded("XiaoLei_See_who_is_talking")) return false;
            MethodInfo target = AccessTools.Method(AccessTools.TypeByName("See_who_is_talking.SpeakerPatch"), "Prefix");
            MethodInfo show = AccessTools.Method(AccessTools.TypeByName("See_who_is_talking.VoiceDisplayManager"), "SetSpeakingPlayer", new[] { typeof(string) });
            if (target == null || show == null) return false;

            _show = (Action<string>)Delegate.CreateDelegate(typeof(Action<string>), show);
            harmony.Patch(target, prefix: new HarmonyMethod(typeof(TalkingNameGuard), nameof(Prefix)));
            // Collect each voice chat's round name as it updates.
            harmony.Patch(AccessTools.Method(typeof(PlayerVoiceChat), "Update"),
                postfix: new HarmonyMethod(typeof(TalkingNameGuard), nameof(Collect)));
            return true;
        }

        /// <summary>
        /// Throttled by unscaled time; a chat collected at 5.0 is skipped until 6.0. It stores the
        /// trimmed round name under that chat's Speaker component, or removes the entry when the
        /// name is blank.
        /// </summary>
        private static void Collect(PlayerVoiceChat __instance)
        {
            try
            {
                int id = __instance.GetInstanceID();
                float now = UnityEngine.Time.unscaledTime;
                if (NextCollect.TryGetValue(id, out float next) && now < next) return;
                // Past 128 ids the whole throttle table is dropped; the only effect is that each
                // chat collects again on its next Update.
                if (NextCollect.Count > 128) NextCollect.Clear();
                NextCollect[id] = now + 1f;

                // The Speaker is the key because Prefix looks names up by the object it receives
                // as its first argument.
                Photon.Voice.Unity.Speaker speaker = __instance.GetComponent<Photon.Voice.Unity.Speaker>();
                PlayerAvatar avatar = Avatar(__instance);
                if (speaker == null || avatar == null) return;

                string display = SemiFunc.PlayerGetName(avatar);
                // Prefix reads Names under the same lock.
                lock (Names)
                {
                    // Above 64 entries, keys that are not Unity objects or whose object was
                    // destroyed are removed. The keys are copied first because removing entries
                    // while enumerating Keys would throw.
                    if (Names.Count > 64)
                    {
                        foreach (object key in new List<object>(Names.Keys)) if (!(key is UnityEngine.Object o) || !o) Names.Remove(key);
                    }
                    if (string.IsNullOrWhiteSpace(display)) Names.Remove(speaker);
                    else Names[speaker] = display.Trim();
                }
            }
            catch (Exception error) { Suppressed.Report("See who is talking name guard", error); }
        }

        /// <summary>
        /// Replaces the mod's own Prefix when a name is found. The name comes from the collected
        /// table, or else from the Photon room's nickname for the remote voice's player id. If a
        /// name is found, it is shown and false skips the mod's code; otherwise the mod runs
        /// unchanged.
        /// </summary>
        private static bool Prefix(object __0)
        {
            try
            {
                string name;
                lock (Names)
                {
                    // Returning from inside the lock releases it.
                    if (__0 == null) return true;
                    Names.TryGetValue(__0, out name);
                }
                // Each null-conditional step yields null if a link is missing, which leaves name
                // empty and hands control back to the mod.
                if (string.IsNullOrWhiteSpace(name) && __0 is Photon.Voice.Unity.Speaker speaker && speaker.RemoteVoice != null)
                    name = PunVoiceClient.Instance?.Client?.CurrentRoom?.GetPlayer(speaker.RemoteVoice.PlayerId)?.NickName;
                if (string.IsNullOrWhiteSpace(name)) return true;

                _show(name);
                return false;
            }
            catch (Exception error)
            {
                Suppressed.Report("See who is talking name guard", error);
                return true;
            }
        }
    }

    /// <summary>Keeps another plugin's existing BetterMap Fixer icon instead of stacking a second one.</summary>
    internal static class BetterMapFixerIconGuard
    {
        /// <summary>
        /// Needs both Manager methods; the add and remove prefixes together decide who creates and
        /// destroys the player's map markers.
        /// </summary>
        internal static bool TryApply(Harmony harmony)
        {
            if (!Plugin.ModLoaded("BetterMap.Fixer")) return false;
            Type manager = AccessTools.TypeByName("BetterMapPatch.Manager");
            MethodInfo add = manager == null ? null : AccessTools.Method(manager, "AddPlayerToMapFix", new[] { typeof(PlayerAvatar) });
            MethodInfo remove = manager == null ? null : AccessTools.Method(manager, "RemovePlayerFromMapFix", new[] { typeof(PlayerAvatar) });
            if (add == null || remove == null) return false;

            harmony.Patch(add, prefix: new HarmonyMethod(typeof(BetterMapFixerIconGuard), nameof(Prefix)));
            harmony.Patch(remove, prefix: new HarmonyMethod(typeof(BetterMapFixerIconGuard), nameof(RemovePrefix)));
            return true;
        }

        /// <summary>
        /// The MapCustom's link to its locator entity. It is read for each marker to tell live,
        /// unset and destroyed locators apart.
        /// </summary>
        private static readonly AccessTools.FieldRef<MapCustom, MapCustomEntity> Entity = AccessTools.FieldRefAccess<MapCustom, MapCustomEntity>("mapCustomEntity");
        private static int _skipped;

        // Removes the player's map markers and their locators instead of Fixer's own removal.
        private static bool RemovePrefix(PlayerAvatar __0)
        {
            // Every path, including null input and errors, returns false, so Fixer's own
            // RemovePlayerFromMapFix never runs while this guard is applied.
            try
            {
                if (__0 == null) return false;
                // Destroys each marker's live locator GameObject and then the marker component.
                // Unity carries out both destructions at the end of the frame.
                foreach (MapCustom marker in __0.GetComponents<MapCustom>())
                {
                    MapCustomEntity locator = Entity(marker);
                    if (locator) UnityEngine.Object.Destroy(locator.gameObject);
                    UnityEngine.Object.Destroy(marker);
                }
                return false;
            }
            catch (Exception error) { Suppressed.Report("BetterMap Fixer icon guard (remove)", error); }
            return false;
        }

        // A marker whose locator is alive or not yet set is kept and Fixer adds nothing. Markers whose
        // locator was destroyed are removed before Fixer adds a new one.
        private static bool Prefix(PlayerAvatar __0)
        {
            // Markers are checked in order. The first one with an unset or live locator stops the
            // loop and skips Fixer's add.
            try
            {
                if (__0 == null) return true;
                List<MapCustom> staleMarkers = new List<MapCustom>();
                foreach (MapCustom marker in __0.GetComponents<MapCustom>())
                {
                    MapCustomEntity locator = Entity(marker);
                    // An unset locator is a true null, and a live one converts to true. A locator
                    // that was set and then destroyed passes neither test, so its marker counts as
                    // stale.
                    if (ReferenceEquals(locator, null) || locator)
                    {
                        // Logs on the 1st skip and then every 1000th, such as 1000 and 2000.
                        if (++_skipped == 1 || _skipped % 1000 == 0)
                            Plugin.Log.LogInfo($"[Mod guards] BetterMap Fixer: kept {SemiFunc.PlayerGetName(__0)}'s existing map icon instead of adding another ({_skipped} skipped so far).");
                        return false;
                    }
                    staleMarkers.Add(marker);
                }
                // With no markers at all, the list is empty and Fixer adds an icon as usual.
                foreach (MapCustom marker in staleMarkers) UnityEngine.Object.Destroy(marker);
                return true;
            }
            catch (Exception error)
            {
                Suppressed.Report("BetterMap Fixer icon guard", error);
                return true;
            }
        }
    }

    /// <summary>Removes cards from the Repo Casino board after a finished hand.</summary>
    internal static class RepoCasinoCardCleanup
    {
        /// <summary>
        /// The Cards FieldInfo is kept for Prefix, and the patch is applied only when both it and
        /// ResetRpc resolve.
        /// </summary>
        internal static bool TryApply(Harmony harmony)
        {
            if (!Plugin.ModLoaded("y_meny_IJJu3a.Casino")) return false;
            Type cardSpawn = AccessTools.TypeByName("RepoCasino.CardSpawn");
            MethodInfo target = cardSpawn == null ? null : AccessTools.Method(cardSpawn, "ResetRpc");
            _cards = cardSpawn == null ? null : AccessTools.Field(cardSpawn, "Cards");
            if (target == null || _cards == null) return false;

            harmony.Patch(target,
                prefix: new HarmonyMethod(typeof(RepoCasinoCardCleanup), nameof(Prefix)),
                postfix: new HarmonyMethod(typeof(RepoCasinoCardCleanup), nameof(Postfix)));
            return true;
        }

        private static FieldInfo _cards;
        private static int _removed;

        // Snapshot the live cards before the reset RPC runs.
        private static void Prefix(object __instance, out List<GameObject> __state)
        {
            // A null __state makes Postfix do nothing. This covers non-master clients in
            // multiplayer, for which no snapshot is taken.
            __state = null;
            try
            {
                // Only the master client, or a single player game, removes the cards.
                if (SemiFunc.IsMultiplayer() && !PhotonNetwork.IsMasterClient) return;
                // Cards is read through reflection as any IEnumerable; if it is null or not
                // enumerable, no snapshot is taken. Only live Components contribute, through their
                // GameObject.
                if (!(_cards.GetValue(__instance) is System.Collections.IEnumerable cards)) return;
                __state = new List<GameObject>();
                foreach (object value in cards)
                    if (value is Component card && card) __state.Add(card.gameObject);
            }
            catch (Exception error) { Suppressed.Report("RepoCasino card cleanup", error); }
        }

        // Destroys the snapshotted cards that still exist once the reset has run.
        private static void Postfix(List<GameObject> __state)
        {
            // Returns before the try when there is nothing to remove.
            if (__state == null || __state.Count == 0) return;
            try
            {
                foreach (GameObject card in __state)
                {
                    if (!card) continue;
                    // PhotonNetwork.Destroy removes the networked object on all clients; single
                    // player uses Unity's local Destroy.
                    if (SemiFunc.IsMultiplayer()) PhotonNetwork.Destroy(card);
                    else UnityEngine.Object.Destroy(card);
                    _removed++;
                }
                // Logs on the first batch, or when this batch carries the running total past a
                // multiple of 500. For example, 495 before plus a batch of 10 gives 505, and 505 %
                // 500 = 5 is below 10, so it logs.
                if (_removed == __state.Count || _removed % 500 < __state.Count)
                    Plugin.Log.LogInfo($"[Mod guards] RepoCasino: removed {__state.Count} card(s) from the finished hand ({_removed} so far).");
            }
            catch (Exception error) { Suppressed.Report("RepoCasino card cleanup", error); }
        }
    }

    /// <summary>Moves a head off the top of a cart before GameTools revives, in case its cart delay is disabled.</summary>
    internal static class GameToolsCartReviveSpot
    {
        /// <summary>
        /// The MethodInfo is stored because ReviveSoon invokes the same GameTools revive again once
        /// the head has been moved.
        /// </summary>
        internal static bool TryApply(Harmony harmony)
        {
            Type pluginType = Plugin.ModLoaded("zichen.gametools") ? AccessTools.TypeByName("Zichen_GameTools.Plugin") : null;
            _revive = pluginType == null ? null : AccessTools.Method(pluginType, "HandleReviveAndTeleport", new[] { typeof(PlayerAvatar) });
            if (_revive == null) return false;

            _deadSet = AccessTools.FieldRefAccess<PlayerAvatar, bool>("deadSet");
            _headGrab = AccessTools.FieldRefAccess<PlayerDeathHead, PhysGrabObject>("physGrabObject");
            _deathHead = AccessTools.FieldRefAccess<PlayerAvatar, PlayerDeathHead>("playerDeathHead");
            harmony.Patch(_revive, prefix: new HarmonyMethod(typeof(GameToolsCartReviveSpot), nameof(Prefix)));
            return true;
        }

        private static MethodInfo _revive;
        private static AccessTools.FieldRef<PlayerAvatar, bool> _deadSet;
        private static AccessTools.FieldRef<PlayerDeathHead, PhysGrabObject> _headGrab;
        private static AccessTools.FieldRef<PlayerAvatar, PlayerDeathHead> _deathHead;
        /// <summary>
        /// _reentry is true while ReviveSoon's own revive call is in progress. The two counters
        /// only throttle log lines.
        /// </summary>
        private static bool _reentry; private static int _moved; private static int _noRoom;

        /// <summary>
        /// Runs on the master client or in single player. It finds the nearest cart within 1.2 of
        /// the head; without one, GameTools revives as usual. With one, it either holds the revive
        /// when no floor spot is free, or moves the head and schedules its own revive.
        /// </summary>
        private static bool Prefix(PlayerAvatar __0)
        {
            // Checked before anything else so the re-invoked revive goes straight to GameTools.
            if (_reentry) return true;
            try
            {
                // && binds tighter than ||, so the multiplayer test means multiplayer and not
                // master. Plugin.Instance is required because it hosts the coroutine.
                if (!__0 || SemiFunc.IsMultiplayer() && !PhotonNetwork.IsMasterClient || !Plugin.Instance || !_deathHead(__0)) return true;
                PhysGrabObject head = _headGrab(_deathHead(__0));
                if (!head) return true;
                Vector3 centre = head.centerPoint;

                // Starting the bound at 1.2 admits only carts within 1.2, inclusive, and each
                // closer cart tightens it. With carts at 0.9 and 0.4, the one at 0.4 wins;
                // destroyed carts score 99 and never qualify.
                PhysGrabCart cart = null; float cartDist = 1.2f;
                foreach (PhysGrabCart c in UnityEngine.Object.FindObjectsOfType<PhysGrabCart>())
                {
                    float d = c ? Vector3.Distance(centre, c.transform.position) : 99f;
                    if (d <= cartDist) { cartDist = d; cart = c; }
                }
                if (!cart) return true; // not on a cart: the vanilla teleport there is fine

                if (!FloorBeside(cart, out Vector3 landing))
                {
                    // Logs on the 1st held revive and then every 20th.
                    if (++_noRoom == 1 || _noRoom % 20 == 0)
                        Plugin.Log.LogInfo($"[Mod guards] GameTools: no clear floor beside the cart for {SemiFunc.PlayerGetName(__0)}'s head; holding the cart revive (move the head off the cart, or try again in a moment). ({_noRoom} so far)");
                    return false;
                }
                // Move the head to the floor beside the cart, then revive shortly after.
                head.Teleport(landing + Vector3.up * 0.35f, Quaternion.identity);
                // The revive runs about 0.6 seconds later. Returning false skips this call, so the
                // player is not revived before the head has moved.
                Plugin.Instance.StartCoroutine(ReviveSoon(__0));
                if (++_moved == 1 || _moved % 50 == 0)
                    Plugin.Log.LogInfo($"[Mod guards] GameTools: moved {SemiFunc.PlayerGetName(__0)}'s head off the cart to the floor beside it before reviving ({_moved} so far).");
                return false;
            }
            catch (Exception error) { Suppressed.Report("GameTools cart revive spot", error); return true; }
        }

        // Revives after a short real-time delay if the player is still dead.
        private static IEnumerator ReviveSoon(PlayerAvatar avatar)
        {
            // Real-time wait, unaffected by Time.timeScale.
            yield return new UnityEngine.WaitForSecondsRealtime(0.6f);
            // Skips the revive if the avatar is gone or is no longer marked dead, for example
            // after being revived in the meantime.
            if (!avatar || !_deadSet(avatar)) yield break;
            // The flag makes Prefix pass the synchronous Invoke through to GameTools, and finally
            // clears it even when Invoke throws.
            _reentry = true;
            try { _revive.Invoke(null, new object[] { avatar }); }
            catch (Exception error) { Suppressed.Report("GameTools cart revive spot (revive)", error); }
            finally { _reentry = false; }
        }

        // Searches rings around the cart for a spot reachable from above the cart, on the cart's floor level,
        // with room for a standing body.
        private static bool FloorBeside(PhysGrabCart cart, out Vector3 spot)
        {
            // Works in three steps. It takes the floor level from a downward ray below the cart's
            // position, falling back to the cart's own height. It then tries eight directions 45°
            // apart, starting at the cart's horizontal forward, on rings of 1.2, 1.7 and 2.3, for
            // 24 candidates, nearest ring first. Only colliders on the Default layer count.
            int mask = LayerMask.GetMask("Default");
            Transform t = cart.transform;
            Vector3 high = t.position + Vector3.up * 0.5f;
            Vector3 back = Vector3.ProjectOnPlane(t.forward, Vector3.up);
            // A forward pointing nearly straight up or down, with a horizontal length under 0.1,
            // falls back to world forward.
            if (back.sqrMagnitude < 0.01f) back = Vector3.forward;
            back.Normalize();
            RaycastHit below;
            float floorY = FirstHit(high, Vector3.down, 3f, mask, cart, out below) ? below.point.y : t.position.y;
            foreach (float distance in new[] { 1.2f, 1.7f, 2.3f })
                for (int step = 0; step < 8; step++)
                {
                    // For example, step 2 turns the start direction 90° about the vertical.
                    Vector3 direction = Quaternion.Euler(0f, step * 45f, 0f) * back;
                    Vector3 target = t.position + direction * distance;
                    // The approach is kept at the height of high, so the wall check is a
                    // horizontal ray from above the cart to above the candidate.
                    Vector3 approach = new Vector3(target.x, high.y, target.z) - high;

                    RaycastHit wallFirst; // something between the cart and the spot rules it out
                    if (FirstHit(high, approach.normalized, approach.magnitude, mask, cart, out wallFirst)) continue;

                    RaycastHit floorFirst; // the first surface below must be near the floor, with room to stand above it
                    // For example, with floorY 0 the ray runs from 1.2 down to -1.3. A hit at 0.4
                    // is accepted and one at 0.8 is rejected; the 0.3-radius capsule from 0.5 to
                    // 1.8 above the hit must also be clear.
                    if (FirstHit(new Vector3(target.x, floorY + 1.2f, target.z), Vector3.down, 2.5f, mask, cart, out floorFirst))
                        if (Mathf.Abs(floorFirst.point.y - floorY) <= 0.6f
                            && !Blocked(floorFirst.point + Vector3.up * 0.5f, floorFirst.point + Vector3.up * 1.8f, 0.3f, mask, cart))
                        { spot = floorFirst.point; return true; }
                }
            // With no candidate left, the caller holds the revive.
            spot = Vector3.zero;
            return false;
        }

        // Colliders of this cart, players and death heads count as neither obstacle nor floor.
        private static bool Ignored(Collider c, PhysGrabCart cart) => !c || c.GetComponentInParent<PhysGrabCart>() == cart
            || c.GetComponentInParent<PlayerAvatar>() || c.GetComponentInParent<PlayerDeathHead>();

        // nearest hit along the ray that is not ignored, or no hit
        private static bool FirstHit(Vector3 from, Vector3 dir, float distance, int mask, PhysGrabCart cart, out RaycastHit first)
        {
            // RaycastAll does not sort its hits, so the loop keeps the smallest distance, with
            // MaxValue meaning nothing has been accepted yet.
            first = default(RaycastHit);
            float best = float.MaxValue;
            foreach (RaycastHit hit in Physics.RaycastAll(from, dir, distance, mask, QueryTriggerInteraction.Ignore))
                if (hit.distance < best && !Ignored(hit.collider, cart)) { best = hit.distance; first = hit; }
            return best < float.MaxValue;
        }

        // A capsule overlap: whether a standing body would fit with those clearances.
        private static bool Blocked(Vector3 a, Vector3 b, float radius, int mask, PhysGrabCart cart)
        {
            // Trigger colliders are skipped by the query. Any other collider that is not ignored
            // blocks the spot.
            foreach (Collider c in Physics.OverlapCapsule(a, b, radius, mask, QueryTriggerInteraction.Ignore))
                if (!Ignored(c, cart)) return true;
            return false;
        }
    }
}
