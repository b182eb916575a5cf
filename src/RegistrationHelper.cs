/*
 * Links players and enemy trackers in both directions. RegisterPlayerWithAllTrackers pushes one
 * view ID into every EnemyVision and EnemyOnScreen in the scene. RegisterAllCurrentPlayers feeds
 * every listed player into a single tracker, which the Awake postfixes use for trackers created
 * late. A GetOnScreen prefix registers the player being checked just before each check.
 * LateJoinPlusCovers lets callers step aside when the named mod is present and switched on.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace REPOFixesPlus
{
    /// <summary>
    /// The game registers players with enemy trackers at level start. A player who joins later, or a
    /// tracker created later, misses that registration, so both sides are registered here as well.
    /// </summary>
    internal static class RegistrationHelper
    {
        /// <summary>
        /// Cached lookup of the other mod's On property; it stays null when the mod or the property
        /// is absent.
        /// </summary>
        private static PropertyInfo _lateJoinOn;
        /// <summary>
        /// Ensures the lookup happens only once per session, even when it finds nothing.
        /// </summary>
        private static bool _lookedForLateJoin;

        /// <summary>True when Late Join+ is installed and switched on, since it registers the player itself.</summary>
        public static bool LateJoinPlusCovers()
        {
            // Only the first call searches; a missing type or property leaves _lateJoinOn null, so
            // every later call returns false.
            if (!_lookedForLateJoin)
            {
                _lookedForLateJoin = true;
                if (Plugin.ModLoaded("brineno.repo.latejoinplus"))
                {
                    _lateJoinOn = AccessTools.Property(AccessTools.TypeByName("LateJoinPlus.Core.ModConfig"), "On");
                }
            }

            // The property type is checked before the cast, so a non-bool property counts as not
            // covering. GetValue(null) reads it as a static property.
            return _lateJoinOn != null && _lateJoinOn.PropertyType == typeof(bool) && (bool)_lateJoinOn.GetValue(null);
        }

        /// <summary>Calls playerAdded with the view ID of every player in the player list.</summary>
        public static void RegisterAllCurrentPlayers(Action<int> playerAdded)
        {
            if (GameDirector.instance == null || GameDirector.instance.PlayerList == null)
            {
                return;
            }

            // A null or view-less entry is skipped, so one bad entry does not stop the others.
            foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
            {
                if (player != null && player.photonView != null)
                {
                    playerAdded(player.photonView.ViewID);
                }
            }
        }

        /// <summary>Registers one player with every enemy tracker in the scene and returns how many there were.</summary>
        public static int RegisterPlayerWithAllTrackers(int viewID)
        {
            int registered = 0;
            // The true argument includes inactive objects, so trackers on disabled enemies are
            // registered as well.
            EnemyVision[] visions = UnityEngine.Object.FindObjectsOfType<EnemyVision>(true);
            foreach (EnemyVision vision in visions)
            {
                if (vision == null)
                {
                    continue;
                }

                vision.PlayerAdded(viewID);
                // An enemy that carries both an EnemyVision and an EnemyOnScreen adds 2 to the
                // returned count.
                registered++;
            }

            EnemyOnScreen[] onScreens = UnityEngine.Object.FindObjectsOfType<EnemyOnScreen>(true);
            foreach (EnemyOnScreen onScreen in onScreens)
            {
                if (onScreen == null)
                {
                    continue;
                }

                onScreen.PlayerAdded(viewID);
                registered++;
            }

            return registered;
        }
    }

    [HarmonyPatch(typeof(EnemyVision), "Awake")]
    internal static class EnemyVisionAwakePatch
    {
        private static void Postfix(EnemyVision __instance)
        {
            try
            {
                // The instance method is passed as the Action<int>, so every current player's view
                // ID goes to this one tracker.
                RegistrationHelper.RegisterAllCurrentPlayers(__instance.PlayerAdded);
            }
            catch (Exception e)
            {
                Suppressed.Report("EnemyVision.Awake postfix", e);
            }
        }
    }

    [HarmonyPatch(typeof(EnemyOnScreen), "Awake")]
    internal static class EnemyOnScreenAwakePatch
    {
        private static void Postfix(EnemyOnScreen __instance)
        {
            try
            {
                // The same late-tracker registration, applied to the on-screen tracker.
                RegistrationHelper.RegisterAllCurrentPlayers(__instance.PlayerAdded);
            }
            catch (Exception e)
            {
                Suppressed.Report("EnemyOnScreen.Awake postfix", e);
            }
        }
    }

    /// <summary>
    /// Makes sure the player being checked is registered before GetOnScreen runs.
    /// </summary>
    [HarmonyPatch(typeof(EnemyOnScreen), nameof(EnemyOnScreen.GetOnScreen))]
    internal static class GetOnScreenPatch
    {
        /// <summary>
        /// Runs before every GetOnScreen call; the original still runs afterwards, since a void
        /// prefix never skips it.
        /// </summary>
        private static void Prefix(EnemyOnScreen __instance, PlayerAvatar _playerAvatar)
        {
            if (_playerAvatar != null && _playerAvatar.photonView != null)
            {
                __instance.PlayerAdded(_playerAvatar.photonView.ViewID);
            }
        }
    }
}
