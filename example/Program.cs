// The host's part: hands the built plugin (and, with --mods, the mods' stand-ins) to the
// stand-in chainloader with <folder>/BepInEx/config as the config folder, runs Start and a frame.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

var folder = args.FirstOrDefault(a => !a.StartsWith("--"));
if (folder == null)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <folder> [--mods]");
    return 2;
}
Paths.ConfigPath = Path.Combine(Path.GetFullPath(folder), "BepInEx", "config");
Directory.CreateDirectory(Paths.ConfigPath);

var here = AppContext.BaseDirectory;
var plugins = new[] { Assembly.LoadFrom(Path.Combine(here, "Fixes.dll")) }.ToList();
if (args.Contains("--mods")) plugins.Add(Assembly.LoadFrom(Path.Combine(here, "Mods.dll")));

Chainloader.Load(plugins.ToArray());
World.Step();
Console.WriteLine("Settings: " + Path.Combine(Paths.ConfigPath, "brineno.repo.fixes.cfg"));
return 0;
