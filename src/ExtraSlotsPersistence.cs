/*
 * Keeps, on the host or in single player, a record per player of which item name hash sits in each
 * slot from index FirstExtraSpot up. Record is fed from inventory updates; TryReequip runs when an
 * item's name is set on spawn. TryReequip matches the item's hash against the records, claims the
 * first matching record in Taken, and starts a coroutine that equips the item into that slot once
 * the slot is ready. Taken is cleared at each scene end, and both collections are cleared on a
 * full stats reset.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;

namespace REPOFixesPlus
{
    /// <summary>
    /// Remembers which item each player held in a slot past the vanilla three, and puts the item back
    /// in that slot when it is spawned again.
    /// </summary>
    internal static class ExtraSlotsPersistence
    {
        /// <summary>
        /// Accessor for the avatar's private steamID field, used to match avatars to records.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerAvatar, string> SteamID =
            AccessTools.FieldRefAccess<PlayerAvatar, string>("steamID");

        // Per Steam ID: slot index -> hash of the item name held there.
        private static readonly Dictionary<string, Dictionary<int, int>> Records =
            new Dictionary<string, Dictionary<int, int>>();
        /// <summary>
        /// Keys have the form "steamID:slot". A claimed record is not used again until ClearTaken
        /// runs, so two copies of one item fill two different recorded slots.
        /// </summary>
        private static readonly HashSet<string> Taken = new HashSet<string>();

        internal static void Record(string steamID, string itemName, int spot)
        {
            // Slots below FirstExtraSpot, empty IDs and non-host clients are ignored.
            if (spot < FirstExtraSpot || string.IsNullOrEmpty(steamID) || !SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }

            if (!Records.TryGetValue(steamID, out Dictionary<int, int> spots))
            {
                spots = new Dictionary<int, int>();
                Records[steamID] = spots;
            }

            // An empty name means the slot was emptied, so its record is removed; the log fires
            // only if a record existed.
            if (string.IsNullOrEmpty(itemName))
            {
                if (spots.Remove(spot))
                {
                    Plugin.Log.LogInfo($"[Extra slots] Slot {spot + 1} emptied.");
                }
            }
            else
            {
                spots[spot] = itemName.GetHashCode();
                // Logs count slots from 1, so spot 3 is reported as slot 4.
                Plugin.Log.LogInfo($"[Extra slots] Remembering '{itemName}' in slot {spot + 1}.");
            }
        }

        private const int FirstExtraSpot = 3;
        /// <summary>
        /// Limit in seconds on waiting for a local slot to appear.
        /// </summary>
        private const float LocalTimeout = 10f;
        /// <summary>
        /// Fixed wait in seconds for a remote player, since their slots cannot be observed from
        /// here.
        /// </summary>
        private const float RemoteSettle = 4f;

        internal static void TryReequip(string itemName, int photonViewID, ItemAttributes itemAttributes)
        {
            if (Records.Count == 0 || string.IsNullOrEmpty(itemName) || !SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }

            ItemEquippable equippable;
            int nameHash;
            // In multiplayer the passed attributes are replaced by those found through the view
            // ID, or by null if the view is not found.
            if (SemiFunc.IsMultiplayer())
            {
                Photon.Pun.PhotonView pv = Photon.Pun.PhotonView.Find(photonViewID);
                itemAttributes = pv ? pv.GetComponent<ItemAttributes>() : null;
            }

            equippable = itemAttributes ? itemAttributes.GetComponent<ItemEquippable>() : null;
            // An item that is already equipped, or cannot be equipped, is skipped, so each spawn
            // is placed at most once.
            if (!equippable || equippable.IsEquipped())
            {
                return; // Already placed, or not an item that equips at all.
            }

            nameHash = itemName.GetHashCode();
            // Players are visited in list order, and the first unclaimed matching record wins.
            foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
            {
                string steamID = player ? SteamID.Invoke(player) : null;
                if (steamID == null || !Records.TryGetValue(steamID, out Dictionary<int, int> spots))
                {
                    continue;
                }

                foreach (KeyValuePair<int, int> record in spots)
                {
                    string key = steamID + ":" + record.Key;
                    if (record.Value != nameHash || Taken.Contains(key))
                    {
                        continue;
                    }

                    // The record is claimed before the coroutine starts, so it stays claimed even
                    // if PunManager is missing or the wait later fails.
                    Taken.Add(key);
                    if (PunManager.instance != null)
                    {
                        // PunManager hosts the coroutine.
                        PunManager.instance.StartCoroutine(ReequipWhenReady(equippable, record.Key, player, itemName));
                    }
                    return;
                }
            }
        }

        // Waits until the slot exists for a local player, or a settle time for a remote one, then equips.
        private static IEnumerator ReequipWhenReady(ItemEquippable equippable, int spot, PlayerAvatar player, string itemName)
        {
            // A local player is the single player, or the one whose photonView is owned by this
            // machine.
            bool local = !SemiFunc.IsMultiplayer() || (player.photonView != null && player.photonView.IsMine);
            float start = UnityEngine.Time.unscaledTime;
            while (true)
            {
                if (!equippable || !player)
                {
                    yield break; // The item or the player is gone.
                }

                float elapsed = UnityEngine.Time.unscaledTime - start;
                // Local players wait for their slot to exist; remote players wait the settle time
                // of 4 s.
                if (local ? LocalSpotExists(spot) : elapsed >= RemoteSettle)
                {
                    break;
                }

                // This only triggers for local players, because remote players have already left
                // the loop at 4 s.
                if (elapsed >= LocalTimeout)
                {
                    Plugin.Log.LogWarning($"[Extra slots] Slot {spot + 1} never appeared; leaving '{itemName}' in the truck.");
                    yield break;
                }

                // Checks once per frame on unscaled time, so a paused time scale does not stall
                // the wait.
                yield return null;
            }

            // The item may have been equipped by other means during the wait, in which case
            // nothing more is done.
            if (equippable.IsEquipped())
            {
                yield break;
            }

            // In single player -1 is passed in place of a view ID.
            equippable.RequestEquip(spot, SemiFunc.IsMultiplayer() ? player.photonView.ViewID : -1);
            Plugin.Log.LogInfo($"[Extra slots] Put '{itemName}' back in slot {spot + 1} (after {UnityEngine.Time.unscaledTime - start:0.0}s).");
        }

        private static bool LocalSpotExists(int spot)
        {
            Inventory instance = Inventory.instance;
            if (instance == null)
            {
                return false;
            }

            List<InventorySpot> allSpots = instance.GetAllSpots();
            // Bounds-checked: spot 3 needs at least four entries, and a non-null one at index 3.
            return allSpots != null && spot < allSpots.Count && allSpots[spot] != null;
        }

        // Each scene lets every record be used again; a full stats reset forgets them all.
        internal static void ClearTaken()
        {
            Taken.Clear();
        }

        internal static void ClearAll()
        {
            Records.Clear();
            Taken.Clear();
        }
    }
}
