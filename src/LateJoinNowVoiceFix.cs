/*
 * Rewrites LateJoinNow's routine that refreshes existing players for a new joiner, so that each
 * PhotonNetwork.RaiseEvent call in it goes through Send instead. TryApply finds the routine's
 * enumerator MoveNext by reflection and applies the Transpiler only if that body contains such a
 * call. Send passes every event through unchanged except instantiation events naming the Voice
 * prefab. Those go to RaiseEventInternal through a delegate that is looked up on the first such
 * send. If the lookup fails, the public call is used; if an exception is thrown, it is reported
 * and the send counts as failed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;

namespace REPOFixesPlus
{
    /// <summary>
    /// LateJoinNow re-sends existing players' objects to a new joiner with PhotonNetwork.RaiseEvent.
    /// For voice objects (instantiation event 202) the public call refuses the send; those events
    /// are raised through PUN's internal RaiseEventInternal instead. All other events go out
    /// unchanged.
    /// </summary>
    internal static class LateJoinNowVoiceFix
    {
        /// <summary>
        /// PUN's instantiation event code; only sends with this code are checked for voice content.
        /// </summary>
        private const byte InstantiationEvent = 202;

        // PhotonNetwork.RaiseEventInternal, looked up once by name.
        private static Func<byte, object, RaiseEventOptions, SendOptions, bool> _raiseInternal;
        /// <summary>
        /// Set before the lookup, so a missing RaiseEventInternal is searched for and warned about
        /// only once; _raiseInternal then stays null and voice sends use the public call.
        /// </summary>
        private static bool _lookedUp;
        /// <summary>
        /// Counts successful internal sends so that the info message is logged only on the first
        /// one.
        /// </summary>
        private static int _sent;

        internal static bool TryApply(Harmony harmony)
        {
            Type plugin = Plugin.ModLoaded("zichen.latejoinnow")
                ? AccessTools.TypeByName("Zichen_LateJoinNow.Plugin")
                : null;
            MethodInfo refresh = plugin != null
                ? AccessTools.Method(plugin, "RefreshOldPlayersForNewJoiner")
                : null;
            // The refresh method is an iterator, so the calls to rewrite sit in its enumerator's
            // MoveNext, not in the method itself.
            MethodInfo move = refresh != null ? AccessTools.EnumeratorMoveNext(refresh) : null;
            // Without a RaiseEvent call in MoveNext the transpiler would change nothing, so the
            // fix reports itself as not applied.
            if (move == null || CountRaiseEventCalls(move) == 0)
            {
                return false;
            }
            harmony.Patch(move, transpiler: new HarmonyMethod(typeof(LateJoinNowVoiceFix), nameof(Transpiler)));
            return true;
        }

        private static int CountRaiseEventCalls(MethodBase method)
        {
            int n = 0;
            foreach (CodeInstruction ci in PatchProcessor.GetOriginalInstructions(method))
            {
                if (ci.Calls(PublicRaiseEvent))
                {
                    n++;
                }
            }
            return n;
        }

        // Routes every PhotonNetwork.RaiseEvent call in the MoveNext through Send.
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo send = AccessTools.Method(typeof(LateJoinNowVoiceFix), nameof(Send));
            foreach (CodeInstruction ci in instructions)
            {
                if (ci.Calls(PublicRaiseEvent))
                {
                    // Send is static with the same parameters and bool return as RaiseEvent, so
                    // the arguments already pushed and the use of the result stay valid.
                    ci.opcode = OpCodes.Call;
                    ci.operand = send;
                }
                yield return ci;
            }
        }

        private static bool Send(byte eventCode, object eventContent, RaiseEventOptions options, SendOptions sendOptions)
        {
            // Event 202 whose table holds "Voice" at key 0 goes on below; event 202 for any other
            // object, or any other code, goes straight to the public call.
            if (eventCode != InstantiationEvent || !IsVoiceInstantiation(eventContent))
            {
                return PhotonNetwork.RaiseEvent(eventCode, eventContent, options, sendOptions);
            }
            try
            {
                if (!_lookedUp)
                {
                    _lookedUp = true;
                    MethodInfo m = AccessTools.Method(typeof(PhotonNetwork), "RaiseEventInternal",
                        new Type[] { typeof(byte), typeof(object), typeof(RaiseEventOptions), typeof(SendOptions) });
                    if (m != null)
                    {
                        _raiseInternal = (Func<byte, object, RaiseEventOptions, SendOptions, bool>)
                            Delegate.CreateDelegate(typeof(Func<byte, object, RaiseEventOptions, SendOptions, bool>), m);
                    }
                    else
                    {
                        Plugin.Log.LogWarning("[LateJoinNow voice fix] PUN's RaiseEventInternal wasn't found;"
                            + " leaving LateJoinNow's voice step as it was.");
                    }
                }
                if (_raiseInternal == null)
                {
                    return PhotonNetwork.RaiseEvent(eventCode, eventContent, options, sendOptions);
                }
                bool ok = _raiseInternal(eventCode, eventContent, options, sendOptions);
                if (ok && ++_sent == 1)
                {
                    Plugin.Log.LogInfo("[LateJoinNow voice fix] Sent an existing player's voice object to a"
                        + " joiner without LateJoinNow (this step used to be refused by Photon).");
                }
                return ok;
            }
            catch (Exception ex)
            {
                Suppressed.Report("LateJoinNow voice fix", ex);
                // The coroutine sees a failed send instead of an exception.
                return false;
            }
        }

        // Only an instantiation whose key 0 holds the string "Voice" counts as a voice object.
        private static bool IsVoiceInstantiation(object content)
        {
            Hashtable table = content as Hashtable;
            // The key must be a boxed byte: a boxed int 0 does not equal it, so the lookup would
            // miss.
            return table != null && table.TryGetValue((byte)0, out object name)
                && name is string s && s == "Voice";
        }

        /// <summary>
        /// Static field initializers run before the first static field access, so declaring this
        /// last does not leave it null in CountRaiseEventCalls or Transpiler.
        /// </summary>
        private static readonly MethodInfo PublicRaiseEvent = AccessTools.Method(
            typeof(PhotonNetwork), "RaiseEvent",
            new Type[] { typeof(byte), typeof(object), typeof(RaiseEventOptions), typeof(SendOptions) });
    }
}
