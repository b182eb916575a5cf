/*
 * Checks how the plugin behaves when the mods assembly is loaded too. It covers four cases: a
 * Gameboy runtime with no controller on the host, items spawned through REPOLib during a level and
 * in the shop, bought items that overflow the truck's spots, and the Late Join+ conflict setting
 * for extraction points. Each test first calls Run.Start(mods: true), which resets the world, the
 * network record and the log. NewItem builds the items, and Events reads back what was sent over
 * the network.
 */
using System.IO;
using System.Linq;
using EmpressGameboy;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>Fixes of the emulator mod, REPOLib, NoItemSpawnLimit, and the Late Join+ gate.</summary>
public class ModGuardsC
{
    /// <summary>
    /// Only the name and the volume are set, and every other field keeps its default. The spawn and
    /// placement code under test reads just these two.
    /// </summary>
    private static Item NewItem(string name, SemiFunc.itemVolume volume)
    {
        var item = ScriptableObject.CreateInstance<Item>();
        item.itemName = name;
        item.itemVolume = volume;
        return item;
    }

    /// <summary>
    /// Returns the payloads of the recorded "Event" messages whose target, cast to byte, matches
    /// the code, in the order they were recorded.
    /// </summary>
    private static object[] Events(byte code) =>
        PhotonNetwork.Sent.Where(m => m.Kind == "Event" && (byte)m.Target == code).Select(m => m.Data).ToArray();

    [Fact]
    public void IdleGameboyIsPausedOnTheHost()
    {
        // The host is in a room with one other actor, 2. No controller has been assigned, so 1.5
        // seconds of world time should run no emulator frames.
        Run.Start(mods: true);
        PhotonNetwork.JoinTestRoom(true, 2);
        var gb = new GameObject("gameboy").AddComponent<EmpressGameboyRuntime>();
        World.Step();
        World.RunFor(1.5f);

        Assert.Equal(0, gb._hostEmulator.Frames);
        Assert.Equal(1, gb._hostEmulator.Saves);
        Assert.Null(gb._lastPackedFrame);
        Assert.All(gb._display, c => Assert.Equal((0, 255), (c.r, c.a)));
        // Exactly one event with code 192 went out. Its first element is 1, and its second is a
        // byte array in which every byte is 0xFF.
        var frame = (object[])Assert.Single(Events(192));
        Assert.Equal(1, frame[0]);
        Assert.All((byte[])frame[1], b => Assert.Equal(0xFF, b));
        Assert.Equal(2, Events(193).Length); // at once, then a second later

        // Giving control to actor 2 restarts emulation. One step runs one frame, and the newest
        // 192 event carries 2 in its first slot.
        gb._controllerActorNumber = 2;
        World.Step();
        Assert.Equal(1, gb._hostEmulator.Frames);
        Assert.Equal(2, ((object[])Events(192).Last())[0]);
    }

    [Fact]
    public void ModSpawnedItemCountsAsBoughtButNotInTheShop()
    {
        Run.Start(mods: true);
        Run.Game(multiplayer: true, others: 2);
        var stats = StatsManager.instance;
        var item = NewItem("Item Drone", SemiFunc.itemVolume.small);
        // The item is registered under its name so that ItemFetchName can look it up.
        stats.itemDictionary[item.itemName] = item;

        // The same item is spawned twice, first with levelCurrent set to "Level" and then to
        // "Shop". Each spawn returns its instance name and its view ID.
        var named = new[] { "Level", "Shop" }.Select(level =>
        {
            RunManager.instance.levelCurrent = level;
            var attributes = REPOLib.Modules.Items.SpawnItem(item, Vector3.zero, Quaternion.identity).GetComponent<ItemAttributes>();
            int id = attributes.GetComponent<PhotonView>().ViewID;
            stats.ItemFetchName(item.itemName, attributes, id);
            return (attributes.instanceName, id);
        }).ToArray();

        // Only one of the two spawns counts as bought. The level spawn is named "/0" and recorded
        // in stats.item, while the shop spawn is named after its view ID and is not recorded.
        Assert.Equal(1, stats.itemsPurchased["Item Drone"]);
        Assert.Equal(1, stats.itemsPurchasedTotal["Item Drone"]);
        Assert.Equal("Item Drone/0", named[0].instanceName);
        Assert.Equal(["Item Drone/0"], stats.item.Keys);
        Assert.Equal("Item Drone/" + named[1].id, named[1].instanceName);
    }

    [Fact]
    public void ItemsThatDontFitAreStackedOnTruckSpots()
    {
        Run.Start(mods: true);
        Run.Game(multiplayer: true, others: 2);
        var items = ItemManager.instance;
        // The spawn point sits at x = 50, away from every truck spot, so an item placed outside
        // the truck would show up there.
        new GameObject("spawn").AddComponent<SpawnPoint>().transform.position = new Vector3(50, 0, 0);
        // There are three spots: a medium one at x = 0, a medium one at x = 1 and a small one at x
        // = 2.
        foreach (var (type, x) in new[] { (SemiFunc.itemVolume.medium, 0f), (SemiFunc.itemVolume.medium, 1f), (SemiFunc.itemVolume.small, 2f) })
        {
            var volume = new GameObject("volume").AddComponent<ItemVolume>();
            volume.itemVolume = type;
            volume.transform.position = new Vector3(x, 0, 0);
            items.itemVolumes.Add(volume);
        }
        var bought = Enumerable.Range(1, 5).Select(i => NewItem("Box " + i, SemiFunc.itemVolume.medium))
            .Append(NewItem("Cart", SemiFunc.itemVolume.large)).Select(i => new PunManager.ItemSpawn(i)).ToList();

        PunManager.instance.TruckPopulateItemVolumes(bought);

        Vector3 At(string name) => GameObject.Find(name).transform.position;
        // Box 2 takes the second medium spot. Boxes 3 to 5 then stack 0.6 higher per layer,
        // alternating between the two medium spots: (0, 0.6), then (1, 0.6), then (0, 1.2).
        Assert.Equal(new Vector3(1, 0, 0), At("Box 2"));
        Assert.Equal(new Vector3(0, 0.6f, 0), At("Box 3"));
        Assert.Equal(new Vector3(1, 0.6f, 0), At("Box 4"));
        Assert.Equal(new Vector3(0, 1.2f, 0), At("Box 5"));
        Assert.Equal(new Vector3(0, 0.6f, 0), At("Cart")); // no large spot: the first spot of any type
        // The log names the four overflowing items in the order they were bought.
        Assert.True(Run.Logged("[Truck items] 4 bought item(s) didn't fit the truck's spots; put them on top of spots in the truck instead of outside it: Box 3, Box 4, Box 5, Cart."));
    }

    [Theory]
    [InlineData("KeepMine", ExtractionPoint.State.Active)]
    [InlineData("KeepOther", ExtractionPoint.State.Complete)]
    public void LeftOutUnderLateJoinPlusUnlessItKeepsOurs(string choice, ExtractionPoint.State after)
    {
        // The Late Join+ cfg is written before the plugin loads, so its Conflicts choice is read
        // at start.
        Run.Start(dir => File.WriteAllText(Path.Combine(dir, "brineno.repo.latejoinplus.cfg"),
            $"[Conflicts]\nExtractionSoftlock = {choice}\n"), mods: true);
        Run.Game(multiplayer: true, others: 2);
        var point = new GameObject("point", typeof(PhotonView)).AddComponent<ExtractionPoint>();
        point.currentState = ExtractionPoint.State.Complete;

        // The point starts out Complete. Under KeepMine, activating it by view ID makes it Active.
        // Under KeepOther, it stays Complete.
        RoundDirector.instance.ExtractionPointActivate(point.GetComponent<PhotonView>().ViewID);

        Assert.Equal(after, point.currentState);
    }
}
