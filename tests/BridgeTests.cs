// The Bridge other mods call, and StationTakes on the host.
using System.Collections.Generic;
using MobileWorkstations;
using UnityEngine;
using Xunit;

public class BridgeTests
{
    static LocalPlayerUI UI => LocalPlayerUI.GetUIForPlayer(TestGame.Player);

    // The crate vehicle of CrateTests with a forge on spot 0 as well.
    static EntityVehicle WithForgeAndCrate()
    {
        EntityVehicle v = CrateTests.WithCrate();
        TestGame.Player.SetPosition(v.position + new Vector3(-1.8f, 0f, -3.2f));
        TestGame.Hold("forge");
        TestGame.AimAt(v, new Vector3(-0.9f, 1.3f, -2.2f));
        Assert.True(TestGame.Pick(v, "mws_install"));
        return v;
    }

    static List<TileEntity> Listed(bool _crates)
    {
        var l = new List<TileEntity>();
        if (_crates) { Bridge.Crates(TestGame.Player, l); }
        else { Bridge.StationsInReach(TestGame.Player, l); }
        return l;
    }

    [Fact]
    public void EachBridgeCallAnswersAsItsCommentSays()
    {
        EntityVehicle v = WithForgeAndCrate();
        TileEntity forge = Bridge.Station(v.entityId, 0), crate = Bridge.Crate(v.entityId, 1);
        Assert.True(Bridge.IsStation(forge));
        Assert.False(Bridge.IsStation(crate));
        Assert.Null(Bridge.Station(v.entityId, 1));
        Assert.Null(Bridge.Crate(v.entityId, 0));
        Assert.Equal((v.entityId, 0, "forge"), (Bridge.StationVehicle(forge), Bridge.StationSlot(forge), Bridge.StationBlock(forge)));
        Assert.Equal((v.entityId, 1), (Bridge.CrateVehicle(crate), Bridge.CrateSlot(crate)));
        Assert.Equal((-1, -1, -1, null), (Bridge.CrateVehicle(forge), Bridge.StationSlot(crate), Bridge.StationVehicle(crate), Bridge.StationBlock(crate)));
        Assert.Equal(World.worldToBlockPos(v.ModelTransform.TransformPoint(new Vector3(-0.9f, 1.3f, -2.2f)) + Origin.position), Bridge.StationAt(forge));
        Assert.Equal(Vector3i.zero, Bridge.StationAt(crate));
        Assert.Equal(new[] { forge }, Listed(false));
        Assert.Equal(new[] { crate }, Listed(true));
        Assert.True(Bridge.OpenStation(forge));
        GameManager.RunFrames(3);
        Assert.True(UI.windowManager.IsWindowOpen("workstation_forge"));
        UI.windowManager.Close("workstation_forge");
        // The quiet crate open answers through the callback and holds the crate until closed.
        bool? answer = null;
        Assert.True(Bridge.OpenCrate(crate, a => answer = a));
        Assert.True(answer);
        Assert.False(Bridge.OpenCrate(crate, a => { }));
        // The host's own window stays shut on a crate it holds quietly, so no close frees the hold.
        Crates.Open(Stations.Of(v), 1, TestGame.Player);
        GameManager.RunFrames(3);
        Assert.False(UI.windowManager.IsWindowOpen(XUiC_LootWindowGroup.ID));
        Bridge.CloseCrate(crate);
        Assert.True(Bridge.OpenCrate(crate, a => { }));
        Bridge.CloseCrate(crate);
        // A crate locked against the player is neither listed nor opened.
        CrateLock l = Stations.Of(v).Get(1).Crate.Lock;
        l.Owner = new PlatformUserIdentifierAbs("Local_other");
        l.Apply(CrateLock.OpLock, "", l.Owner);
        Assert.Empty(Listed(true));
        Assert.False(Bridge.OpenCrate(crate, a => { }));
        // A stale handle, and a player out of reach, open nothing.
        Assert.True(TestGame.Pick(v, "mws_remove"));
        Assert.False(Bridge.OpenStation(forge));
        Assert.True(TestGame.Pick(v, "mws_install"));
        forge = Bridge.Station(v.entityId, 0);
        TestGame.Player.SetPosition(v.position + new Vector3(20f, 0f, 0f));
        Assert.False(Bridge.OpenStation(forge));
        Assert.Empty(Listed(false));
    }

    [Fact]
    public void ATakenForgeRefusesItsWindowUntilReleased()
    {
        EntityVehicle v = WithForgeAndCrate();
        TileEntity forge = Bridge.Station(v.entityId, 0);
        bool? answer = null;
        Assert.True(Bridge.TakeStation(forge, a => answer = a));
        Assert.True(answer);
        TestGame.GM.Tooltips.Clear();
        Assert.True(TestGame.Pick(v, "mws_use"));
        Assert.False(UI.windowManager.IsWindowOpen("workstation_forge"));
        Assert.Equal(new[] { "Someone is using it" }, TestGame.GM.Tooltips);
        Bridge.ReleaseStation(forge);
        Assert.True(TestGame.Pick(v, "mws_use"));
        Assert.True(UI.windowManager.IsWindowOpen("workstation_forge"));
        UI.windowManager.Close("workstation_forge");
    }

    [Fact]
    public void TheHostTakesOnlyAUsableStationThatNobodyHolds()
    {
        EntityVehicle v = WithForgeAndCrate();
        TileEntity forge = Bridge.Station(v.entityId, 0);
        Assert.False(Bridge.TakeStation(forge, null));
        Assert.False(Bridge.TakeStation(Bridge.Crate(v.entityId, 1), a => { }));
        // Its window open: no take, and a release of what was never taken frees nothing.
        Assert.True(TestGame.Pick(v, "mws_use"));
        Assert.False(Bridge.TakeStation(forge, a => { }));
        Bridge.ReleaseStation(forge);
        Assert.False(Bridge.TakeStation(forge, a => { }));
        UI.windowManager.Close("workstation_forge");
        Assert.True(Bridge.TakeStation(forge, a => { }));
        Assert.False(Bridge.TakeStation(forge, a => { }));
        Bridge.ReleaseStation(forge);
        // Locked against the player: neither listed nor taken.
        v.Owner = new PlatformUserIdentifierAbs("Local_other");
        v.isLocked = true;
        Assert.Empty(Listed(false));
        Assert.False(Bridge.TakeStation(forge, a => { }));
        v.isLocked = false;
        Assert.Equal(new[] { forge }, Listed(false));
        // Out of reach, and when the vehicle is loaded anew, the handle takes nothing.
        TestGame.Player.SetPosition(v.position + new Vector3(20f, 0f, 0f));
        Assert.Empty(Listed(false));
        Assert.False(Bridge.TakeStation(forge, a => { }));
        TestGame.Player.SetPosition(v.position + new Vector3(-1.8f, 0f, -3.2f));
        TestGame.World.Unload(v);
        EntityVehicle again = TestGame.World.SpawnVehicle("vehicleMwsFlatbed", v.position, 0f, v.GetVehicle().itemValue.Clone());
        Assert.False(Bridge.TakeStation(forge, a => { }));
        Assert.True(Bridge.TakeStation(Bridge.Station(again.entityId, 0), a => { }));
    }
}
