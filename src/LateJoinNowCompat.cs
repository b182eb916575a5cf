using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace REPOFixesPlus
{
    /// <summary>
    /// Two small fixes for the optional LateJoinNow mod. Its methods are reached by reflection
    /// only, so each fix does nothing when the mod is absent.
    ///
    /// Equipped items: the view ids of equipped items are added to the set of player-owned view
    /// ids the mod builds, so they are never treated as duplicates.
    ///
    /// Lobby lock: the mod's own lobby lock check is answered from the last LockLobby or
    /// UnlockLobby call seen.
    /// </summary>
    internal static class LateJoinNowEquipFix
    {
        private static readonly AccessTools.FieldRef<ItemEquippable, bool> IsEquippedRef =
            AccessTools.FieldRefAccess<ItemEquippable, bool>("isEquipped");

        internal static bool TryApply(Harmony harmony)
        {
            Type plugin = Plugin.ModLoaded("zichen.latejoinnow")
                ? AccessTools.TypeByName("Zichen_LateJoinNow.Plugin")
                : null;
            MethodInfo build = plugin != null
                ? AccessTools.Method(plugin, "BuildPlayerPersistentViewIdSet")
                : null;
            if (build == null)
            {
                return false;
            }
            harmony.Patch(build, postfix: new HarmonyMethod(typeof(LateJoinNowEquipFix), nameof(Postfix)));
            return true;
        }

        // Adds the view ids of all equipped items to the returned set.
        private static void Postfix(object __result)
        {
            try
            {
                HashSet<int> ids = __result as HashSet<int>;
                if (ids == null)
                {
                    return;
                }
                foreach (ItemEquippable item in UnityEngine.Object.FindObjectsOfType<ItemEquippable>(true))
                {
                    if (item == null || item.photonView == null)
                    {
                        continue;
                    }
                    if (IsEquippedRef(item))
                    {
                        ids.Add(item.photonView.ViewID);
                    }
                }
            }
            catch (Exception ex)
            {
                Suppressed.Report("LateJoinNow equipped-item protection", ex);
            }
        }
    }

    internal static class LateJoinNowLobbyFix
    {
        private static bool? _locked;

        internal static bool TryApply(Harmony harmony)
        {
            Type plugin = Plugin.ModLoaded("zichen.latejoinnow")
                ? AccessTools.TypeByName("Zichen_LateJoinNow.Plugin")
                : null;
            MethodInfo check = plugin != null
                ? AccessTools.Method(plugin, "IsSteamLobbyActuallyLocked")
                : null;
            MethodInfo lockLobby = AccessTools.Method(typeof(SteamManager), "LockLobby");
            MethodInfo unlockLobby = AccessTools.Method(typeof(SteamManager), "UnlockLobby");
            if (check == null || check.ReturnType != typeof(bool) || lockLobby == null || unlockLobby == null)
            {
                return false;
            }
            harmony.Patch(lockLobby, postfix: new HarmonyMethod(typeof(LateJoinNowLobbyFix), nameof(LockedPostfix)));
            harmony.Patch(unlockLobby, postfix: new HarmonyMethod(typeof(LateJoinNowLobbyFix), nameof(UnlockedPostfix)));
            harmony.Patch(check, prefix: new HarmonyMethod(typeof(LateJoinNowLobbyFix), nameof(CheckPrefix)));
            return true;
        }

        private static void LockedPostfix() => _locked = true;
        private static void UnlockedPostfix() => _locked = false;

        private static bool CheckPrefix(ref bool __result)
        {
            if (_locked == null)
            {
                return true;
            }
            __result = _locked.Value;
            return false;
        }
    }
}
