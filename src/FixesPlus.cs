/*
 * Keeps multiplayer voice chat and some other game objects working through Harmony patches on a
 * Photon-based game. RejoinVoiceFix uses NetworkManager.Start and PlayerVoiceChat Awake/Start to
 * destroy a local voice object recorded for an earlier room or actor number. It also removes
 * same-view duplicates from RunManager's voiceChats list, and its PlayerAvatar.Update prefix
 * relinks avatars whose voice object was destroyed. StuckVoiceFix keeps per-object timers in a
 * PlayerVoiceChat.Update postfix and counts decoded frames per remote stream; after four seconds
 * of talking without playback it links a newer cached stream or restarts playback, at most once
 * per twenty seconds. ReviveItemTarget clears revive targets that have gone, and the finalizer
 * patches report exceptions through Suppressed.Report and swallow them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice;
using Photon.Voice.PUN;
using Photon.Voice.Unity;
using UnityEngine;

namespace REPOFixesPlus
{
    // ---------------------------------------------------------------------
    // When a player leaves and rejoins, the voice object they had on this
    // machine from the old connection can stay loaded. It is tied to the
    // old connection, so nobody can hear them. Such an object is thrown
    // away at level start and whenever a new voice object of ours is
    // created, so a fresh one is used. Duplicate copies of another
    // player's voice object are replaced by the newest one, and characters
    // whose voice object was thrown away are linked to the current one.
    // ---------------------------------------------------------------------
    internal static class RejoinVoiceFix
    {
        /// <summary>
        /// Field refs into the game's private fields. VoiceChatsOf returns the game's own list
        /// reference, so removals made through it change RunManager's list itself.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerVoiceChat, PhotonView> ViewOf =
            AccessTools.FieldRefAccess<PlayerVoiceChat, PhotonView>("photonView");
        private static readonly AccessTools.FieldRef<RunManager, List<PlayerVoiceChat>> VoiceChatsOf =
            AccessTools.FieldRefAccess<RunManager, List<PlayerVoiceChat>>("voiceChats");

        // The voice object we created for the current room, used to tell
        // our own stale object apart from other players'.
        private static PlayerVoiceChat _madeFor;
        /// <summary>
        /// Room name and local actor number saved when _madeFor was recorded in the Start postfix.
        /// IsStale compares them with the current values to detect our object surviving a rejoin.
        /// </summary>
        private static string _room;
        private static int _actor;

        /// <summary>
        /// Counters raised by DropStale, DropReplaced and Relink; nothing in these classes reads
        /// them.
        /// </summary>
        internal static int Replaced, Duplicates, Relinked;

        /// <summary>
        /// Null when no RunManager exists, so every caller uses ?. and treats a missing list as
        /// nothing to change.
        /// </summary>
        private static List<PlayerVoiceChat> VoiceChats =>
            RunManager.instance != null ? VoiceChatsOf(RunManager.instance) : null;

        /// <summary>
        /// Falls back to GetComponent while the private photonView field is still null.
        /// </summary>
        private static PhotonView View(PlayerVoiceChat chat) =>
            ViewOf(chat) ?? chat.GetComponent<PhotonView>();

        // True if this object cannot be anyone's current voice: either its
        // view was destroyed, or it belongs to a connection we are no
        // longer in.
        private static bool IsStale(PlayerVoiceChat chat)
        {
            // Outside a room nothing is judged stale, so offline play never destroys a voice
            // object here.
            if (!PhotonNetwork.InRoom || PhotonNetwork.LocalPlayer == null) return false;
            var view = View(chat);
            // A missing view, or one owned by a different actor, is stale. Example: we are now
            // actor 3 and the object's view belongs to actor 1, so it goes. Other players' objects
            // would also pass this test, which is why DropStale only ever checks
            // PlayerVoiceChat.instance.
            if (view == null || view.OwnerActorNr != PhotonNetwork.LocalPlayer.ActorNumber) return true;
            // Even with a matching owner, the object we recorded is stale once the room or actor
            // changed. Example: recorded room "A" as actor 2; now in room "B" as actor 2, so the
            // room test makes it stale.
            return ReferenceEquals(chat, _madeFor) &&
                   (_actor != PhotonNetwork.LocalPlayer.ActorNumber ||
                    _room != PhotonNetwork.CurrentRoom?.Name);
        }

        // Throws away our own object if it no longer belongs to the
        // current room.
        private static void DropStale(PlayerVoiceChat keep)
        {
            var chat = PlayerVoiceChat.instance;
            // keep is the object whose own Awake or Start is running, so a fresh object is never
            // destroyed by its own hook; level start passes null so any stale instance can go.
            if (chat == null || chat == keep || !IsStale(chat)) return;
            var view = View(chat);
            // The view id is read before destruction, only for the log message; 0 when there is no
            // view.
            var id = view != null ? view.ViewID : 0;
            // Unity's Destroy takes effect after the current frame update, so the instance slot
            // and list entry are cleared first to stop them referencing the object in the
            // meantime.
            PlayerVoiceChat.instance = null;
            VoiceChats?.Remove(chat);
            // Cleared so the next Start postfix can record the new object.
            _madeFor = null;
            UnityEngine.Object.Destroy(chat.gameObject);
            Replaced++;
            Plugin.Log.LogInfo($"[Voice fix] Your voice from before you rejoined was still loaded (voice {id}, tied to your old connection, " +
                               "so nobody could hear you). Threw it away so a fresh one is used.");
        }

        private static bool SameView(PlayerVoiceChat a, PlayerVoiceChat b)
        {
            var va = View(a); var vb = View(b);
            // View id 0 counts as unassigned, so two objects with unallocated views are never
            // treated as the same.
            return va != null && vb != null && va.ViewID != 0 && va.ViewID == vb.ViewID;
        }

        // When a second copy of the same view arrives, the older copies are
        // taken out of the list (and out of the local instance slot) so the
        // new copy is the one kept.
        private static void DropReplaced(PlayerVoiceChat fresh)
        {
            // Unity's overloaded != skips destroyed entries; every other entry sharing fresh's
            // view id is removed. RemoveAll returns how many went, or 0 when the list is missing.
            int replaced = VoiceChats?.RemoveAll(c => c != null && c != fresh && SameView(c, fresh)) ?? 0;
            var current = PlayerVoiceChat.instance;
            // An older copy held in the instance slot is released too and counted with the list
            // removals. Example: two list entries plus the slot give replaced = 3.
            if (current != null && current != fresh && SameView(current, fresh))
            {
                PlayerVoiceChat.instance = null;
                replaced++;
            }
            // Duplicates counts arrival events, not copies: the example above still adds just one.
            if (replaced > 0)
            {
                Duplicates++;
                var view = View(fresh);
                var name = view?.Owner?.NickName ?? "a player";
                Plugin.Log.LogInfo($"[Voice fix] {name}'s voice object arrived twice (voice {view?.ViewID}); kept the new copy. " +
                                   "The game used to throw both away, so you couldn't hear them.");
            }
        }

        // Removes list entries whose object has already been destroyed.
        private static void PruneDestroyed()
        {
            // Unity's == null is true for destroyed objects, so entries destroyed elsewhere are
            // removed here.
            VoiceChats?.RemoveAll(c => c == null);
        }

        // NetworkManager.Start - at level start in multiplayer, a voice
        // object left over from an old connection is thrown away.
        [HarmonyPatch(typeof(NetworkManager), "Start")]
        internal static class NetworkManagerStartPatch
        {
            private static void Prefix()
            {
                // The exception is reported and swallowed so the game's NetworkManager.Start still
                // runs.
                try
                {
                    // Runs only when gameMode equals 1; passing null lets any stale instance be
                    // dropped.
                    if (GameManager.instance != null && GameManager.instance.gameMode == 1)
                        RejoinVoiceFix.DropStale(null);
                }
                catch (Exception e) { Suppressed.Report("Rejoin voice fix (level start)", e); }
            }
        }

        // PlayerVoiceChat.Awake
        [HarmonyPatch(typeof(PlayerVoiceChat), "Awake")]
        internal static class VoiceAwakePatch
        {
            private static void Prefix(PlayerVoiceChat __instance)
            {
                try
                {
                    // Runs on Awake of every voice object, local or remote. Duplicates are handled
                    // for all of them, while the stale check below is limited to our own object.
                    PruneDestroyed();
                    DropReplaced(__instance);
                    var view = __instance.GetComponent<PhotonView>();
                    // Only our own voice object can belong to this room.
                    if (view != null && view.IsMine) DropStale(__instance);
                }
                catch (Exception e) { Suppressed.Report("Rejoin voice fix (voice created)", e); }
            }
        }

        // PlayerVoiceChat.Start - remember the room the object actually
        // found itself in.
        [HarmonyPatch(typeof(PlayerVoiceChat), "Start")]
        internal static class VoiceStartPatch
        {
            private static void Prefix(PlayerVoiceChat __instance)
            {
                try
                {
                    // Repeats the Awake check because a stale object can still hold the instance
                    // slot when this object's Start runs.
                    var view = View(__instance);
                    if (view != null && view.IsMine) DropStale(__instance);
                }
                catch (Exception e) { Suppressed.Report("Rejoin voice fix (voice start)", e); }
            }

            private static void Postfix(PlayerVoiceChat __instance)
            {
                try
                {
                    // Recorded only once the game has made this object the local instance inside a
                    // room; otherwise _madeFor keeps its previous value.
                    if (PlayerVoiceChat.instance == __instance && PhotonNetwork.InRoom)
                    {
                        _madeFor = __instance;
                        _room = PhotonNetwork.CurrentRoom?.Name;
                        _actor = PhotonNetwork.LocalPlayer.ActorNumber;
                    }
                }
                catch (Exception e) { Suppressed.Report("Rejoin voice fix (voice start)", e); }
            }
        }

        // A character whose linked voice object was destroyed is relinked
        // to its owner's current one. If none exists yet, the character is
        // parked and retried every 30 frames.
        [HarmonyPatch(typeof(PlayerAvatar), "Update")]
        internal static class AvatarVoicePatch
        {
            /// <summary>
            /// The avatar's voiceChat link and voiceChatFetched flag, and the voice object's
            /// back-link to its avatar.
            /// </summary>
            private static readonly AccessTools.FieldRef<PlayerAvatar, PlayerVoiceChat> VoiceChatOf =
                AccessTools.FieldRefAccess<PlayerAvatar, PlayerVoiceChat>("voiceChat");
            private static readonly AccessTools.FieldRef<PlayerAvatar, bool> Fetched =
                AccessTools.FieldRefAccess<PlayerAvatar, bool>("voiceChatFetched");
            private static readonly AccessTools.FieldRef<PlayerVoiceChat, PlayerAvatar> AvatarOfChat =
                AccessTools.FieldRefAccess<PlayerVoiceChat, PlayerAvatar>("playerAvatar");

            // Characters waiting for their owner's voice object to appear.
            private static readonly HashSet<PlayerAvatar> Waiting = new HashSet<PlayerAvatar>();

            /// <summary>
            /// Runs every frame for every avatar, so the common cases return before any work.
            /// </summary>
            private static void Prefix(PlayerAvatar __instance)
            {
                if (!Fetched(__instance))
                {
                    // Parked avatars are retried only on frames divisible by 30. Remove both tests
                    // membership and takes the avatar out, so Relink re-adds it if still
                    // unmatched. Example: frame 90 retries, frame 91 does nothing.
                    if (Waiting.Count > 0 && Time.frameCount % 30 == 0 && Waiting.Remove(__instance))
                    {
                        // Drops destroyed avatars from the set on each retry so it does not fill
                        // with dead entries.
                        Waiting.RemoveWhere(a => a == null);
                        try { Relink(__instance); }
                        catch (Exception e) { Suppressed.Report("Rejoin voice fix (relink)", e); }
                    }
                    // An unfetched avatar that is not due for a retry is left to the game's own
                    // fetching.
                    return;
                }
                var chat = VoiceChatOf(__instance);
                // A null reference means never linked, and a live object needs nothing; only a
                // reference to a destroyed Unity object falls through to Relink.
                if (ReferenceEquals(chat, null) || (bool)chat) return;
                try
                {
                    Relink(__instance);
                }
                catch (Exception e)
                {
                    // Try again next frame.
                    Fetched(__instance) = false;
                    Suppressed.Report("Rejoin voice fix (relink)", e);
                }
            }

            // Links the avatar with its owner's current voice object.
            private static void Relink(PlayerAvatar avatar)
            {
                var photonView = avatar.GetComponent<PhotonView>();
                // Owner 0 when the avatar has no view; then nothing matches and the avatar is
                // parked.
                var owner = photonView != null ? photonView.OwnerActorNr : 0;
                var found = VoiceChats;
                PlayerVoiceChat match = null;
                if (found != null && owner != 0)
                {
                    // The first list entry owned by the same actor is taken.
                    foreach (var other in found)
                    {
                        // Unity's bool conversion skips destroyed entries.
                        var view = other ? RejoinVoiceFix.View(other) : null;
                        if (view != null && view.OwnerActorNr == owner)
                        {
                            match = other;
                            break;
                        }
                    }
                }
                if (match == null)
                {
                    // Not built yet; park the character and try again later.
                    Fetched(avatar) = false;
                    // At most 64 avatars are parked; once the set is full further ones are not
                    // added, and this patch does not retry them.
                    if (Waiting.Count < 64) Waiting.Add(avatar);
                    return;
                }
                // Both directions are set, so game code reading either the avatar or the voice
                // object sees the same pair.
                Fetched(avatar) = true;
                VoiceChatOf(avatar) = match;
                AvatarOfChat(match) = avatar;
                // A TTS copy may already have been made with the old link.
                var chat = Traverse.Create(match);
                // Fields are read by name through Traverse. The TTS copy is updated only if the
                // game already made it, pointing its playerAvatar at the relinked avatar.
                if (chat.Field("TTSinstantiated").GetValue<bool>())
                {
                    var tts = chat.Field("ttsVoice").GetValue<object>();
                    if (tts != null) Traverse.Create(tts).Field("playerAvatar").SetValue(avatar);
                }
                // ToggleMixer(false, false) is skipped while SemiFunc.MenuLevel() is true.
                if (!SemiFunc.MenuLevel()) match.ToggleMixer(false, false);
                Relinked++;
                Plugin.Log.LogInfo($"[Voice fix] {photonView?.Owner?.NickName ?? "A player"}'s character lost its voice object " +
                                   "(it was thrown away); linked it to their current one.");
            }
        }

        // Skips the game's lookup when no voice object with that id exists.
        [HarmonyPatch(typeof(PlayerAvatar), "UpdateMyPlayerVoiceChat")]
        internal static class MissingVoicePatch
        {
            /// <summary>
            /// Returning false makes Harmony skip UpdateMyPlayerVoiceChat; the parameter name has
            /// to match the original's for Harmony to pass the id.
            /// </summary>
            private static bool Prefix(int photonViewID)
            {
                var view = PhotonView.Find(photonViewID);
                return view != null && view.GetComponent<PlayerVoiceChat>() != null;
            }
        }
    }

    // ---------------------------------------------------------------------
    // A revive item keeps its target even after that player's avatar or
    // death head is gone. The target is cleared so the item can find
    // another dead player; in multiplayer the master client tells everyone.
    // ---------------------------------------------------------------------
    internal static class ReviveItemTarget
    {
        private static readonly AccessTools.FieldRef<ItemReviveItem, bool> HasTarget =
            AccessTools.FieldRefAccess<ItemReviveItem, bool>("hasTarget");
        private static readonly AccessTools.FieldRef<ItemReviveItem, PlayerAvatar> Target =
            AccessTools.FieldRefAccess<ItemReviveItem, PlayerAvatar>("playerTarget");
        private static readonly AccessTools.FieldRef<ItemReviveItem, PhotonView> View =
            AccessTools.FieldRefAccess<ItemReviveItem, PhotonView>("photonView");
        private static readonly AccessTools.FieldRef<PlayerAvatar, PlayerDeathHead> DeathHead =
            AccessTools.FieldRefAccess<PlayerAvatar, PlayerDeathHead>("playerDeathHead");
        private static readonly AccessTools.FieldRef<PlayerDeathHead, PhysGrabObject> HeadGrabObject =
            AccessTools.FieldRefAccess<PlayerDeathHead, PhysGrabObject>("physGrabObject");

        /// <summary>
        /// Called from both the Update and FixedUpdate prefixes below, so a gone target is cleared
        /// before either method uses it.
        /// </summary>
        internal static void DropIfGone(ItemReviveItem item)
        {
            // Nothing happens unless the item has a target that StillThere rejects.
            if (item == null || !HasTarget(item) || StillThere(Target(item))) return;
            Target(item) = null;
            HasTarget(item) = false;
            Plugin.Log.LogInfo("Revive item's target left the game; cleared it so it can find another dead player.");
            // Only the master client in a multiplayer game sends the game's target-update RPC,
            // with -1, to all clients including itself.
            if (SemiFunc.IsMultiplayer() && SemiFunc.IsMasterClientOrSingleplayer())
            {
                var view = View(item);
                if (view != null) view.RPC("UpdatePlayerTargetRPC", RpcTarget.All, new object[] { -1 });
            }
        }

        // Present as far as the revive is concerned: the avatar still
        // exists and still has a death head with a body.
        private static bool StillThere(PlayerAvatar player)
        {
            // Each step uses Unity's bool conversion, so destroyed objects count as missing. The
            // target is present only if the avatar, its death head, the head's grab object and
            // that object's rb all exist.
            if (!player) return false;
            var head = DeathHead(player);
            if (!head) return false;
            var grab = HeadGrabObject(head);
            return grab && grab.rb;
        }
    }

    [HarmonyPatch(typeof(ItemReviveItem), "Update")]
    internal static class ReviveItemUpdatePatch
    {
        private static void Prefix(ItemReviveItem __instance)
        {
            try { ReviveItemTarget.DropIfGone(__instance); }
            catch (Exception e) { Suppressed.Report("revive item target check", e); }
        }
    }

    [HarmonyPatch(typeof(ItemReviveItem), "FixedUpdate")]
    internal static class ReviveItemFixedUpdatePatch
    {
        private static void Prefix(ItemReviveItem __instance)
        {
            try { ReviveItemTarget.DropIfGone(__instance); }
            catch (Exception e) { Suppressed.Report("revive item target check", e); }
        }
    }

    // ---------------------------------------------------------------------
    // Watches other players' voice: if a player has been talking for a few
    // seconds but their speaker is not playing, their newest voice stream
    // is linked, or playback is restarted when frames are arriving.
    // ---------------------------------------------------------------------
    internal static class StuckVoiceFix
    {
        /// <summary>
        /// Seconds of talking without playback before acting, and the unscaled seconds each voice
        /// object must wait between repairs.
        /// </summary>
        private const float StuckSeconds = 4f;
        private const float RepairCooldown = 20f;

        /// <summary>
        /// NotSending counts checks where no frames arrived, so nothing could be repaired.
        /// </summary>
        internal static int NotSending, Repairs;

        private static readonly AccessTools.FieldRef<PlayerVoiceChat, bool> IsTalking =
            AccessTools.FieldRefAccess<PlayerVoiceChat, bool>("isTalking");
        private static readonly AccessTools.FieldRef<PlayerVoiceChat, bool> Muted =
            AccessTools.FieldRefAccess<PlayerVoiceChat, bool>("toggleMute");
        private static readonly AccessTools.FieldRef<PlayerVoiceChat, PlayerAvatar> Avatar =
            AccessTools.FieldRefAccess<PlayerVoiceChat, PlayerAvatar>("playerAvatar");
        /// <summary>
        /// Reflection handles for non-public Speaker and VoiceConnection members, invoked by
        /// Release, Repair and NewestStreamFor.
        /// </summary>
        private static readonly MethodInfo StopPlayback = AccessTools.Method(typeof(Speaker), "StopPlayback");
        private static readonly MethodInfo Unlink = AccessTools.Method(typeof(Speaker), "Unlink");
        private static readonly MethodInfo LinkSpeaker = AccessTools.Method(typeof(VoiceConnection), "LinkSpeaker");
        private static readonly FieldInfo CachedRemoteVoices = AccessTools.Field(typeof(VoiceConnection), "cachedRemoteVoices");

        // Decoded frames counted per remote stream.
        private static readonly Dictionary<RemoteVoiceLink, int> Frames = new Dictionary<RemoteVoiceLink, int>();
        /// <summary>
        /// Watchdog state keyed by the voice object's Unity instance id.
        /// </summary>
        private static readonly Dictionary<int, State> States = new Dictionary<int, State>();

        private class State
        {
            internal float Stuck;
            internal float NextRepair;
            internal PhotonView View;
            internal Speaker Speaker;
            internal AudioSource Source;
            internal int FramesAtStart;
        }

        /// <summary>
        /// Lazily subscribes once per stream: the count starts at 0, rises by one for each decoded
        /// float frame, and the entry is removed when the stream is removed. A later call after
        /// removal subscribes again from 0. Example: 50 frames decoded since the first call returns
        /// 50; null returns 0.
        /// </summary>
        private static int FrameCount(RemoteVoiceLink link)
        {
            if (link == null) return 0;
            if (!Frames.ContainsKey(link))
            {
                Frames[link] = 0;
                link.FloatFrameDecoded += (FrameOut<float> _) =>
                {
                    if (Frames.ContainsKey(link)) Frames[link]++;
                };
                link.RemoteVoiceRemoved += () => Frames.Remove(link);
            }
            return Frames[link];
        }

        /// <summary>
        /// Playback is stopped before the speaker is unlinked from its stream.
        /// </summary>
        private static void Release(Speaker speaker)
        {
            StopPlayback.Invoke(speaker, null);
            Unlink.Invoke(speaker, null);
        }

        /// <summary>
        /// Prefers the game's player name through the avatar, then the Photon nickname; any
        /// exception, or no name, gives "a player".
        /// </summary>
        private static string NameOf(Component c)
        {
            try
            {
                var chat = c ? c.GetComponent<PlayerVoiceChat>() : null;
                var avatar = chat ? Avatar(chat) : null;
                if (avatar) return SemiFunc.PlayerGetName(avatar);
                var view = c ? c.GetComponent<PhotonView>() : null;
                return (ReferenceEquals(view, null) ? null : view.Owner?.NickName) ?? "a player";
            }
            catch
            {
                return "a player";
            }
        }

        /// <summary>
        /// Tries three outcomes in order: switch to a newer cached stream, count a silent sender,
        /// or restart playback that is receiving frames.
        /// </summary>
        private static void Repair(PlayerVoiceChat chat, Speaker speaker, PhotonView view, int arrived, AudioSource source)
        {
            var name = NameOf(chat);
            var client = PunVoiceClient.Instance;
            var newest = client != null ? NewestStreamFor(client, view, speaker.RemoteVoice) : null;
            // A newer stream from the same player replaces the current one: the old link is
            // released first, then LinkSpeaker is invoked on the client.
            if (newest != null && newest != speaker.RemoteVoice)
            {
                if (speaker.IsLinked) Release(speaker);
                Repairs++;
                LinkSpeaker.Invoke(client, new object[] { speaker, newest });
                Plugin.Log.LogInfo($"[Voice fix] {name} was talking but you couldn't hear them; linked their current voice stream.");
                return;
            }
            // No frames decoded during the stuck period means the player sent nothing, so there is
            // nothing to restart.
            if (arrived <= 0)
            {
                NotSending++;
                return;
            }
            // Frames arrived but the AudioSource is missing or silent, so only playback is
            // restarted.
            if (speaker.IsLinked && (source == null || !source.isPlaying))
            {
                Repairs++;
                speaker.RestartPlayback();
                Plugin.Log.LogInfo($"[Voice fix] {name}'s voice was arriving but not playing; restarted their voice playback.");
            }
        }

        // The most recent cached stream carrying this view, from the same
        // player (by user id where known, otherwise by actor number).
        private static RemoteVoiceLink NewestStreamFor(PunVoiceClient client, PhotonView view, RemoteVoiceLink current)
        {
            // Null when the cached-stream field cannot be read, so no stream is chosen.
            var streams = CachedRemoteVoices?.GetValue(client) as List<RemoteVoiceLink>;
            if (streams == null) return null;
            var userId = view.Owner?.UserId;
            Room room = client.Client?.CurrentRoom;
            // Walks backwards so the last matching entry in the cache wins.
            for (int i = streams.Count - 1; i >= 0; i--)
            {
                var stream = streams[i];
                // UserData is compared with object.Equals, so only a boxed int equal to the view
                // id matches.
                if (stream == null || !Equals(stream.VoiceInfo.UserData, view.ViewID)) continue;
                var theirs = room != null ? room.GetPlayer(stream.PlayerId, false)?.UserId : null;
                // With both user ids known they must match; otherwise the stream must have the
                // current stream's PlayerId, and with no current stream nothing matches. Example:
                // ids "u1" and "u1" match; an empty id falls back to PlayerId.
                bool samePlayer = !string.IsNullOrEmpty(userId) && !string.IsNullOrEmpty(theirs)
                    ? userId == theirs
                    : current != null && current.PlayerId == stream.PlayerId;
                if (samePlayer) return stream;
            }
            return null;
        }

        [HarmonyPatch(typeof(Speaker), "Link")]
        internal static class SpeakerLinkPatch
        {
            private static void Prefix(Speaker __instance, RemoteVoiceLink stream)
            {
                try
                {
                    var old = __instance.RemoteVoice;
                    // Acts only when the speaker already holds a different stream from the same
                    // PlayerId; first links and streams from other players go straight through.
                    if (old == null || stream == null || old == stream || old.PlayerId != stream.PlayerId) return;
                    Release(__instance);
                    Repairs++;
                    Plugin.Log.LogInfo($"[Voice fix] {NameOf(__instance)} restarted their voice stream before the old one ended; " +
                                       "playing the new one (you'd have stopped hearing them).");
                }
                catch (Exception e) { Suppressed.Report("Voice fix (relink)", e); }
            }
        }

        [HarmonyPatch(typeof(PlayerVoiceChat), "Update")]
        internal static class WatchdogPatch
        {
            private static void Postfix(PlayerVoiceChat __instance)
            {
                try
                {
                    // Above 128 entries the whole table is cleared; each object rebuilds its state
                    // on its next Update.
                    int id = __instance.GetInstanceID();
                    if (!States.TryGetValue(id, out var state))
                    {
                        if (States.Count > 128) States.Clear();
                        // Components are looked up once per object and cached.
                        state = new State
                        {
                            View = __instance.GetComponent<PhotonView>(),
                            Speaker = __instance.GetComponent<Speaker>(),
                            Source = __instance.GetComponent<AudioSource>()
                        };
                        States[id] = state;
                    }
                    var view = state.View;
                    // Only other players' voice objects are watched, and only inside a room.
                    if (view == null || view.IsMine || !PhotonNetwork.InRoom) return;
                    var speaker = state.Speaker;
                    if (speaker == null || !speaker.isActiveAndEnabled) return;
                    // Playing or muted resets the timer; not talking returns without resetting, so
                    // pauses keep time already counted. Example: 3 s silent, a pause, then 1 s
                    // more reaches the 4 s limit.
                    if (speaker.IsPlaying)
                    {
                        state.Stuck = 0f;
                        return;
                    }
                    if (Muted(__instance))
                    {
                        state.Stuck = 0f;
                        return;
                    }
                    if (!IsTalking(__instance)) return;
                    // The frame count is snapshotted at the start of each stuck period, so arrived
                    // covers only that period.
                    if (state.Stuck <= 0f) state.FramesAtStart = FrameCount(speaker.RemoteVoice);
                    // The stuck timer uses scaled deltaTime, while the cooldown uses unscaledTime.
                    state.Stuck += Time.deltaTime;
                    float now = Time.unscaledTime;
                    // Example: Stuck 4.1 with the cooldown passed triggers Repair and sets the
                    // next allowed repair 20 s later. During the cooldown Stuck keeps growing, so
                    // a repair follows as soon as it ends.
                    if (state.Stuck < StuckSeconds || now < state.NextRepair) return;
                    int arrived = FrameCount(speaker.RemoteVoice) - state.FramesAtStart;
                    state.Stuck = 0f;
                    state.NextRepair = now + RepairCooldown;
                    Repair(__instance, speaker, view, arrived, state.Source);
                }
                catch (Exception e) { Suppressed.Report("Voice fix (watchdog)", e); }
            }
        }
    }

    [HarmonyPatch(typeof(ItemUpgradePlayerTumbleWingsLogic), "FixedUpdate")]
    internal static class TumbleWingsFixedUpdateFinalizerPatch
    {
        /// <summary>
        /// A Harmony finalizer returning null swallows the exception once it has been reported.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            if (__exception != null) Suppressed.Report("ItemUpgradePlayerTumbleWingsLogic.FixedUpdate", __exception);
            return null;
        }
    }

    [HarmonyPatch(typeof(PlayerHealth), "Update")]
    internal static class PlayerHealthUpdateFinalizerPatch
    {
        private static readonly AccessTools.FieldRef<PlayerAvatar, string> PlayerName =
            AccessTools.FieldRefAccess<PlayerAvatar, string>("playerName");

        // Without an avatar the update is skipped; a menu avatar borrows
        // the local player's.
        private static bool Prefix(PlayerHealth __instance, ref PlayerAvatar ___playerAvatar)
        {
            // ___playerAvatar refers to the private playerAvatar field; returning false skips
            // PlayerHealth.Update.
            if (___playerAvatar) return true;
            if (__instance.isMenuAvatar && PlayerAvatar.instance)
            {
                // The borrowed avatar stays in the field, so later updates of this menu avatar
                // take the first branch.
                ___playerAvatar = PlayerAvatar.instance;
                return true;
            }
            return false;
        }

        private static Exception Finalizer(Exception __exception, PlayerAvatar ___playerAvatar)
        {
            if (__exception != null)
            {
                // The name lookup has its own try so a failure there cannot stop the original
                // exception being reported.
                string name = "unknown player";
                try
                {
                    if (___playerAvatar != null) name = PlayerName(___playerAvatar) ?? name;
                }
                catch
                {
                }
                Suppressed.Report("PlayerHealth.Update (" + name + ")", __exception);
            }
            return null;
        }
    }

    [HarmonyPatch(typeof(SpectateCamera), "StopSpectate")]
    internal static class StopSpectateFinalizerPatch
    {
        private static Exception Finalizer(Exception __exception, SpectateCamera __instance)
        {
            if (__exception != null)
            {
                try
                {
                    // When StopSpectate throws, the camera's whole game object is destroyed, then
                    // the exception is reported and swallowed.
                    if (__instance != null) UnityEngine.Object.Destroy(__instance.gameObject);
                }
                catch
                {
                }
                Suppressed.Report("SpectateCamera.StopSpectate", __exception);
            }
            return null;
        }
    }

    [HarmonyPatch(typeof(EnvironmentDirector), "AmbientLightLogic")]
    internal static class AmbientLightLogicFinalizerPatch
    {
        private static Exception Finalizer(Exception __exception)
        {
            // Same report-and-swallow finalizer pattern as above, here for ambient light, fog and
            // enemy setup.
            if (__exception != null) Suppressed.Report("EnvironmentDirector.AmbientLightLogic", __exception);
            return null;
        }
    }

    [HarmonyPatch(typeof(EnvironmentDirector), "FogLogic")]
    internal static class FogLogicFinalizerPatch
    {
        private static Exception Finalizer(Exception __exception)
        {
            if (__exception != null) Suppressed.Report("EnvironmentDirector.FogLogic", __exception);
            return null;
        }
    }

    [HarmonyPatch(typeof(EnemyDirector), "Start")]
    internal static class EnemyDirectorStartFinalizerPatch
    {
        private static Exception Finalizer(Exception __exception)
        {
            if (__exception != null) Suppressed.Report("EnemyDirector.Start", __exception);
            return null;
        }
    }
}
