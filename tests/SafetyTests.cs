// Save safety and the Driver's place part: keys through a client's vehicle sync and a
// collect, aboard items dropped with a destroyed vehicle, the flush before the vehicle save,
// stations on retired spots.
using System;
using System.IO;
using System.Linq;
using MobileWorkstations;
using UnityEngine;
using Xunit;

public class SafetyTests
{
    /// <summary>
    /// The same vehicle-local point that Play.Spot aims at for spot 0.
    /// </summary>
    private static readonly Vector3 Spot0 = new Vector3(-0.9f, 1.3f, -2.2f);

    private static EntityVehicle WithForge()
    {
        EntityVehicle v = TestGame.NewVehicle();
        TestGame.Hold("forge");
        TestGame.AimAt(v, Spot0);
        Assert.True(TestGame.Pick(v, "mws_install"));
        return v;
    }

    [Fact]
    public void AClientsVehicleSyncKeepsTheServersKeysAndAThrowClearsTheFlag()
    {
        EntityVehicle v = WithForge();
        // A vehicle sync as if sent by client entity 9, carrying one item of the vehicle's type
        // without metadata; after one frame, the server's slot key must still be there.
        var sync = new NetPackageVehicleDataSync().Setup(v);
        sync.items = new[] { new ItemStack(new ItemValue(v.GetVehicle().itemValue.type), 1) };
        ConnectionManager.Instance.Receive(NetPackageManager.Pack(sync), new ClientInfo { entityId = 9 });
        GameManager.RunFrames(1);
        Assert.Equal("forge", TestGame.Meta(v, "mws.slot0"));
        // A sync that throws leaves no flag behind: a later load takes the item as it comes.
        Assert.ThrowsAny<Exception>(() => sync.ProcessPackage(null, TestGame.GM));
        v.GetVehicle().LoadItems(new[] { new ItemStack(new ItemValue(1), 1) });
        Assert.Null(TestGame.Meta(v, "mws.slot0"));
    }

    [Fact]
    public void AVehicleCollectedOnAClientLosesItsKeysAndOnTheServerKeepsThem()
    {
        EntityVehicle v = WithForge();
        v.OnCollectLocal();
        Assert.Equal("forge", TestGame.Meta(v, "mws.slot0"));
        // IsServer is restored in finally, so a failure cannot leave the shared game acting as a
        // client.
        ConnectionManager.Instance.IsServer = false;
        try { v.OnCollectLocal(); }
        finally { ConnectionManager.Instance.IsServer = true; }
        Assert.Null(TestGame.Meta(v, "mws.slot0"));
    }

    [Fact]
    public void ADestroyedVehicleDropsWhatItCarriedWithItsOwnLoot()
    {
        EntityVehicle v = WithForge();
        TestGame.Hold("cntWoodWritableCrate");
        TestGame.Player.SetPosition(v.position + new Vector3(1.8f, 0f, -3.2f));
        TestGame.AimAt(v, new Vector3(0.9f, 1.3f, -2.2f));
        Assert.True(TestGame.Pick(v, "mws_install"));
        TestGame.Hold("solarbank");
        TestGame.Player.SetPosition(v.position + new Vector3(0f, 0f, 0.6f));
        TestGame.AimAt(v, new Vector3(0f, 1f, 2.2f));
        Assert.True(TestGame.Pick(v, "mws_yard"));
        Host h = Stations.Of(v);
        h.Get(0).TE.Fuel[0] = new ItemStack(ItemClass.GetItem("resourceWood"), 5);
        Crates.Items(h.Get(1).Crate.Storage)[0] = new ItemStack(ItemClass.GetItem("resourceForgedIron"), 3);
        v.Storage.Add(new ItemStack(ItemClass.GetItem("resourceScrapIron"), 2));
        v.Destroyed();
        var drop = TestGame.GM.Drops.Last().Select(s => s.itemValue.ItemClass.GetItemName() + s.count);
        // The drop keeps this order: vehicle storage first, then each station followed by its
        // contents, then the yard item.
        Assert.Equal(new[] { "resourceScrapIron2", "forge1", "resourceWood5", "cntWoodWritableCrate1", "resourceForgedIron3", "solarbank1" }, drop);
    }

    [Fact]
    public void TheVehicleSaveFirstWritesUnsavedStationsAndCollectors()
    {
        // Each window is filled and closed as the player does; no tick saves them before the save.
        EntityVehicle v = WithForge();
        var wm = LocalPlayerUI.GetUIForPlayer(TestGame.Player).windowManager;
        Assert.True(TestGame.Pick(v, "mws_use") && wm.IsWindowOpen("workstation_forge"));
        Stations.Of(v).Get(0).TE.Fuel[0] = new ItemStack(ItemClass.GetItem("resourceWood"), 5);
        // The saved strings are read while the windows are open, and the save must write different
        // strings for both.
        string station = TestGame.Meta(v, "mws.slot0.te");
        wm.Close("workstation_forge");
        TestGame.Player.SetPosition(v.position + new Vector3(0f, 0f, 5.5f));
        TestGame.Hold("cntDewCollector");
        TestGame.AimAt(v, new Vector3(0f, 1f, 3.4f));
        Assert.True(TestGame.Pick(v, "mws_yard"));
        Assert.True(TestGame.Pick(v, "mws_yard") && wm.IsWindowOpen("dewcollector"));
        Yard.Of(v).Get(3).Dew.Items[0] = new ItemStack(ItemClass.GetItem("drinkJarRiverWater"), 2);
        string dew = TestGame.Meta(v, "mws.yard3.te");
        wm.Close("dewcollector");
        VehicleManager.Instance.Save();
        ItemValue saved = VehicleManager.Instance.Saved[v.entityId];
        Assert.True(saved.TryGetMetadata("mws.slot0.te", out string s) && s != station);
        Assert.True(saved.TryGetMetadata("mws.yard3.te", out string d) && d != dew);
    }

    // A vehicle of a type whose spots 0 and 1 are retired (spot 2 stands where 0 stood) and whose
    // deck has room for one forge, spawned from a saved item where a new vehicle would stand.
    private static EntityVehicle Spawn(params string[] _meta)
    {
        const string name = "vehicleMwsRetired";
        TestGame.Start();
        // The type is loaded from a temp XML file whenever PropertyMap lacks it, and it is removed
        // after spawning, so every call loads it afresh.
        if (!Vehicle.PropertyMap.ContainsKey(name))
        {
            string f = Path.Combine(Path.GetTempPath(), name + ".xml");
            File.WriteAllText(f, "<vehicles><vehicle name=\"" + name + "\"><property class=\"workstations\">"
                + "<property name=\"slot0\" value=\"-0.9, 0.8, -2.2, 0 | gone\"/><property name=\"slot1\" value=\"0.9, 0.8, -2.2, 0 | gone\"/>"
                + "<property name=\"slot2\" value=\"-0.9, 0.8, -2.2, 0\"/><property name=\"deck0\" value=\"-1, 0.8, 0, 0, 2, 1\"/>"
                + "</property></vehicle></vehicles>");
            Vehicle.LoadXml(f);
        }
        EntityVehicle at = TestGame.NewVehicle();
        // The saved item takes the fresh vehicle's item type, and the fresh vehicle only lends its
        // type and position before it is unloaded.
        var item = new ItemValue(at.GetVehicle().itemValue.type);
        for (int i = 0; i < _meta.Length; i += 2)
        {
            item.SetMetadata(_meta[i], _meta[i + 1]);
        }
        TestGame.World.Unload(at);
        EntityVehicle v = TestGame.World.SpawnVehicle(name, at.position, 0f, item);
        Vehicle.PropertyMap.Remove(name);
        return v;
    }

    [Fact]
    public void AStationOnARetiredSpotMovesOntoTheDeckOrIsHandedBackInABag()
    {
        EntityVehicle v = Spawn("mws.slot0", "forge", "mws.slot1", "forge");
        int drops = TestGame.GM.Drops.Count;
        // On spawn, slot 0's forge moves to the deck key mws.slot100, and slot 1's forge stays
        // where it is.
        Assert.Equal(new[] { "", "forge", "forge" }, new[] { "mws.slot0", "mws.slot1", "mws.slot100" }.Select(k => TestGame.Meta(v, k)));
        GameManager.RunFrames(50);
        // No drop within 50 frames; by 90 frames slot 1's forge has been dropped on its own and
        // its key emptied.
        Assert.Equal(drops, TestGame.GM.Drops.Count);
        GameManager.RunFrames(40);
        Assert.Equal("forge", TestGame.GM.Drops.Last().Single().itemValue.ItemClass.GetItemName());
        Assert.Equal("", TestGame.Meta(v, "mws.slot1"));
    }

    [Fact]
    public void ABlockTheGameNoLongerHasStaysInTheSaveAndStrandsItsSpot()
    {
        // The unknown block sits in both retired slot 0 and live slot 2. Spot0 aims at slot 2's
        // position, so the install meets a taken spot.
        EntityVehicle v = Spawn("mws.slot0", "mwsGoneModStation", "mws.slot2", "mwsGoneModStation");
        int drops = TestGame.GM.Drops.Count;
        TestGame.Hold("forge");
        TestGame.AimAt(v, Spot0);
        Assert.True(TestGame.Pick(v, "mws_install"));
        GameManager.RunFrames(90);
        Assert.Equal(drops, TestGame.GM.Drops.Count);
        Assert.Equal(new[] { "mwsGoneModStation", "mwsGoneModStation" }, new[] { "mws.slot0", "mws.slot2" }.Select(k => TestGame.Meta(v, k)));
        // Installing there is refused and the forge handed back.
        Assert.Equal(Localization.Get("mwsCannotInstall"), TestGame.GM.Tooltips.Single());
        Assert.True(TestGame.Player.bag.HasItem(ItemClass.GetItem("forge")));
    }

    [Fact]
    public void APressPlacesOnTheDeckAndTheReleaseIsLeftToTheGame()
    {
        EntityVehicle v = TestGame.NewVehicle();
        TestGame.Hold("forge", 2);
        TestGame.Player.SetPosition(v.position + new Vector3(-4.5f, 0f, -0.5f));
        TestGame.AimAt(v, new Vector3(-2.5f, 0.8f, -0.5f));
        // A non-null AimHost with a null AimWhy means the aimed deck point accepts the held item.
        Assert.True(Decks.AimHost != null && Decks.AimWhy == null);
        var data = TestGame.Player.inventory.holdingItemData;
        Assert.True(BlockToolSelection.Instance.ExecuteUseAction(data, false, TestGame.Player.playerInput));
        Assert.Equal("forge", TestGame.Meta(v, "mws.slot100"));
        int blocks = TestGame.World.PlacedBlocks.Count, lines = Log.Lines.Count;
        GameManager.RunFrames(3);
        // A second use call three frames later, with its second argument true, returns false.
        // After 20 frames one forge is still held, no mws.slot101 exists, no world block was
        // placed and no log line says "failed".
        Assert.False(BlockToolSelection.Instance.ExecuteUseAction(data, true, TestGame.Player.playerInput));
        GameManager.RunFrames(20);
        Assert.Equal(1, data.itemStack.count);
        Assert.Null(TestGame.Meta(v, "mws.slot101"));
        Assert.Equal(blocks, TestGame.World.PlacedBlocks.Count);
        Assert.DoesNotContain(Log.Lines.Skip(lines), l => l.Contains("failed"));
        // The aim is rebuilt each frame: the placed forge now stands under it.
        Assert.Null(Decks.AimHost);
    }
}
