// Save safety (job 11) and the Driver's place part: keys through a client's vehicle sync and a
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
        ConnectionManager.Instance.IsServer = false;
        try { v.OnCollectLocal(); }
        finally { ConnectionManager.Instance.IsServer = true; }
        Assert.Null(TestGame.Meta(v, "mws.slot0"));
    }
}

public class SafetyDropTests
{
    [Fact]
    public void ADestroyedVehicleDropsWhatItCarriedWithItsOwnLoot()
    {
        EntityVehicle v = TestGame.NewVehicle();
        TestGame.Hold("forge");
        TestGame.AimAt(v, new Vector3(-0.9f, 1.3f, -2.2f));
        Assert.True(TestGame.Pick(v, "mws_install"));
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
        Assert.Equal(new[] { "resourceScrapIron2", "forge1", "resourceWood5", "cntWoodWritableCrate1", "resourceForgedIron3", "solarbank1" }, drop);
    }
}

public class SafetySaveTests
{
    [Fact]
    public void TheVehicleSaveFirstWritesUnsavedStationsAndCollectors()
    {
        // Each window is filled and closed as the player does; no tick saves them before the save.
        EntityVehicle v = TestGame.NewVehicle();
        var wm = LocalPlayerUI.GetUIForPlayer(TestGame.Player).windowManager;
        TestGame.Hold("forge");
        TestGame.AimAt(v, new Vector3(-0.9f, 1.3f, -2.2f));
        Assert.True(TestGame.Pick(v, "mws_install"));
        Assert.True(TestGame.Pick(v, "mws_use") && wm.IsWindowOpen("workstation_forge"));
        Stations.Of(v).Get(0).TE.Fuel[0] = new ItemStack(ItemClass.GetItem("resourceWood"), 5);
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
}
