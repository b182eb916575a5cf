using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// One run of the host: a fresh stand-in world, a new config folder, and the plugin loaded anew
/// through the chainloader.
/// </summary>
public sealed class Run
{
    public const string Guid = "brineno.repo.fixes";
    public const string OldGuid = "brineno.repo.fixesplus";

    public string ConfigDir { get; }
    public Assembly Plugin { get; private set; }
    public string CfgPath => Path.Combine(ConfigDir, Guid + ".cfg");

    private Run(string configDir) { ConfigDir = configDir; }

    /// <summary>Sets up the config folder (write files there first), then loads the plugin.</summary>
    public static Run Start(Action<string> config = null, bool mods = false, params Assembly[] extra)
    {
        var run = Prepare();
        config?.Invoke(run.ConfigDir);
        return run.Load(mods, extra);
    }

    /// <summary>A fresh world and config folder, nothing loaded yet.</summary>
    public static Run Prepare()
    {
        // By owner, not by patch method, so every patch goes whichever run's copy of the plugin made it.
        var harmony = new Harmony("tests");
        foreach (var method in Harmony.GetAllPatchedMethods().ToList()) harmony.Unpatch(method, HarmonyPatchType.All, "*");
        World.Reset();
        PhotonNetwork.Reset();
        Chainloader.Reset();
        Steamworks.SteamClient.IsValid = false;
        lock (BepInEx.Logging.Logger.Lines) BepInEx.Logging.Logger.Lines.Clear();
        var dir = Path.Combine(Path.GetTempPath(), "fixes-tests", System.Guid.NewGuid().ToString("N"), "BepInEx", "config");
        Directory.CreateDirectory(dir);
        Paths.ConfigPath = dir;
        return new Run(dir);
    }

    public Run Load(bool mods = false, params Assembly[] extra)
    {
        Plugin = new AssemblyLoadContext(null).LoadFromStream(new MemoryStream(WithOwnModuleId(Path.Combine(AppContext.BaseDirectory, "Fixes.dll"))));
        var all = new List<Assembly> { Plugin };
        if (mods) all.Add(Assembly.Load("Mods"));
        all.AddRange(extra);
        Chainloader.Load(all.ToArray());
        return this;
    }

    // Harmony finds a patch method again by its module id and token; copies loaded from one file share
    // that id, so patches and unpatching would land on another copy. Each copy gets its own id.
    private static byte[] WithOwnModuleId(string path)
    {
        var bytes = File.ReadAllBytes(path);
        using var pe = new System.Reflection.PortableExecutable.PEReader(new MemoryStream(bytes));
        var md = System.Reflection.Metadata.PEReaderExtensions.GetMetadataReader(pe);
        var id = md.GetGuid(md.GetModuleDefinition().Mvid).ToByteArray();
        int start = pe.PEHeaders.MetadataStartOffset;
        int at = start + bytes.AsSpan(start, pe.PEHeaders.MetadataSize).IndexOf(id);
        System.Guid.NewGuid().ToByteArray().CopyTo(bytes, at);
        return bytes;
    }

    /// <summary>Writes a cfg with the given "Section.Key = value" settings.</summary>
    public static Action<string> Settings(params string[] lines) => dir =>
        File.WriteAllText(Path.Combine(dir, Guid + ".cfg"), string.Join("\n", lines.Select(l =>
        {
            var dot = l.IndexOf('.');
            return $"[{l.Substring(0, dot)}]\n{l.Substring(dot + 1)}";
        })) + "\n");

    public static List<string> Log
    {
        get { lock (BepInEx.Logging.Logger.Lines) return BepInEx.Logging.Logger.Lines.ToList(); }
    }

    public static bool Logged(string text) => Log.Any(l => l.Contains(text));

    /// <summary>The game's managers; multiplayer joins a room (this machine host or not) with the other actors.</summary>
    public static GameObject Game(bool multiplayer = false, bool host = true, params int[] others)
    {
        var go = new GameObject("Game");
        go.AddComponent<GameManager>().gameMode = multiplayer ? 1 : 0;
        go.AddComponent<RunManager>();
        go.AddComponent<DataDirector>();
        go.AddComponent<GameDirector>();
        go.AddComponent<StatsManager>();
        go.AddComponent<PunManager>();
        go.AddComponent<RoundDirector>();
        go.AddComponent<ItemManager>();
        if (multiplayer) PhotonNetwork.JoinTestRoom(host, others);
        return go;
    }

    /// <summary>A player avatar owned by the given actor (1 is this machine in a room).</summary>
    public static PlayerAvatar Player(int actor, string steamId = null)
    {
        var go = new GameObject("Player " + actor);
        go.AddComponent<PhotonView>().OwnerActorNr = actor;
        var vision = new GameObject("Vision");
        vision.transform.SetParent(go.transform);
        vision.AddComponent<PlayerVisionTarget>();
        var avatar = go.AddComponent<PlayerAvatar>();
        avatar.steamID = steamId ?? "7656100" + actor;
        avatar.playerName = "player" + actor;
        return avatar;
    }

    /// <summary>A new object with the given component (Awake runs).</summary>
    public static T Make<T>(string name = null) where T : Component => new GameObject(name ?? typeof(T).Name).AddComponent<T>();
}
