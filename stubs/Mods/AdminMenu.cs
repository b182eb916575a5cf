// Stand-in for the admin menu mod (proferabg.REPO.RepoAdminMenu), which the guard in
// src/Compat.cs acts on: its plugin and a per-player check looked up by Steam id.
using System.Collections.Generic;
using BepInEx;

namespace RepoAdminMenu
{
    [BepInPlugin("proferabg.REPO.RepoAdminMenu", "Admin Menu", "1.0.0")]
    public class Plugin : BaseUnityPlugin { }

    public static class Settings
    {
        public static readonly Dictionary<string, bool> godMode = new Dictionary<string, bool>();

        // Throws for a player whose Steam id isn't known yet (a null key).
        public static bool isGodMode(PlayerAvatar player) => godMode.TryGetValue(SemiFunc.PlayerGetSteamID(player), out var on) && on;
    }
}
