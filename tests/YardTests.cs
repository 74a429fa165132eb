// The yard: a farm plot, the solar bank, a bedroll and a dew collector on the example vehicle,
// each run as a player runs it, then the rules they rest on.
using System.Linq;
using System.Xml.Linq;
using MobileWorkstations;
using UnityEngine;
using Xunit;

public class YardTests
{
    static EntityPlayerLocal P => TestGame.Player;
    /// <summary>
    /// Spawned once by Other and reused by later tests in the shared game.
    /// </summary>
    static EntityPlayer other;

    // A new vehicle, with the player standing behind it aiming at a yard spot.
    static EntityVehicle Yard(int _spot)
    {
        EntityVehicle v = TestGame.NewVehicle();
        Aim(v, _spot);
        return v;
    }

    static void Aim(EntityVehicle _v, int _spot)
    {
        Vector3 at = YardSpec.For(_v).Spots[_spot].At;
        // The player stands 1 to the side, 0.8 lower and 2.6 behind the spot in the vehicle's
        // space, then aims 0.3 above the spot.
        P.SetPosition(_v.ModelTransform.TransformPoint(at + new Vector3(1f, -0.8f, 2.6f)));
        TestGame.AimAt(_v, at + new Vector3(0f, 0.3f, 0f));
    }

    static void HoldQ(string _item, int _quality)
    {
        TestGame.Hold(_item);
        // Sets the quality on the held item's value; the solar test's cell wattages follow it.
        P.inventory.holdingItemItemValue.Quality = (ushort)_quality;
    }


    static float Drawn(EntityVehicle _v)
    {
        // Fires one fuel-remove event of 1 and returns how far the tank dropped: 1 means the full
        // draw, 0 means solar covered it all.
        VPFuelTank tank = _v.GetVehicle().FuelTank;
        float before = tank.fuelLevel;
        tank.HandleEvent(VehiclePart.Event.FuelRemove, 1f);
        return before - tank.fuelLevel;
    }

    // Another player beside the vehicle sends the server a yard request, as a client does.
    static void Other(byte _op, EntityVehicle _v, int _spot, string _text)
    {
        other ??= TestGame.World.SpawnRemotePlayer(Vector3.zero, new PlatformUserIdentifierAbs("Steam_other"), "Other");
        other.SetPosition(_v.position + Vector3.right * 3f);
        // The client info carries the remote player's entity id and internal id, as a real client
        // would.
        var from = new ClientInfo { entityId = other.entityId, InternalId = other.PlayerId };
        // Setup takes the op, the vehicle's entity id, the spot index and the text; the last two
        // arguments are 0 and null.
        ConnectionManager.Instance.Receive(NetPackageManager.Pack(new NetPackageMobileWorkstation().Setup(_op, _v.entityId, _spot, _text, 0, null)), from);
        GameManager.RunFrames(1);
    }

    [Fact]
    public void APlotGrowsItsSeedOnTheServerTickAndGivesTheCrop()
    {
        EntityVehicle v = Yard(0);
        TestGame.Hold("farmPlotBlock");
        // The plot goes in through the block tool's use action, the path patched on
        // BlockToolSelection.
        Assert.True(BlockToolSelection.Instance.ExecuteUseAction(P.inventory.holdingItemData, false, P.playerInput));
        TestGame.Hold("plantedCorn1");
        Assert.True(TestGame.Pick(v, "mws_yard"));
        // Planting sets a ready time, and the activation text counts down from 2 min.
        Assert.Contains("Corn Seed growing, ready in 2 min", v.GetActivationText());
        // 1220 frames later the plant has reached its second stage, shown both in the text and as
        // a model named after that stage.
        GameManager.RunFrames(1220);
        Assert.Contains("Corn Sprout growing, ready in 1 min", v.GetActivationText());
        Assert.NotNull(Visuals.FindDeep(v.transform, "MobileYard_plantedCorn2"));
        GameManager.RunFrames(1220);
        Assert.True(TestGame.Pick(v, "mws_yard"));
        // A harvest yields two or three corn, so only the range is checked.
        Assert.InRange(TestGame.Count("foodCropCorn"), 2, 3);
        // Planted again and pulled while growing: the plant is not kept.
        TestGame.Hold("plantedCorn1");
        Assert.True(TestGame.Pick(v, "mws_yard"));
        Assert.True(TestGame.Pick(v, "mws_yard_take"));
        Assert.Equal(1, TestGame.Count("plantedCorn1"));
        // The spot's saved line keeps the plot but clears the crop and sets the ready time to 0.
        Assert.Equal("farmPlotBlock||0||||", TestGame.Meta(v, "mws.yard0"));
        Assert.True(TestGame.Pick(v, "mws_yard_take"));
        Assert.Equal(1, TestGame.Count("farmPlotBlock"));
    }

    [Fact]
    public void SolarCellsLowerTheFuelDrawnByDayAndComeBackAtTheirQuality()
    {
        EntityVehicle v = Yard(1);
        TestGame.Hold("solarbank");
        Assert.True(TestGame.Pick(v, "mws_yard"));
        foreach (int q in new[] { 1, 6, 3 })
        {
            HoldQ("solarCell", q);
            Assert.True(TestGame.Pick(v, "mws_yard"));
        }
        // 17 + 30 + 22 W of the 150 the vehicle needs.
        Assert.Contains("69 W (46% of", v.GetActivationText());
        // The draw is 1 - 69/150 = 0.54, checked to four decimals.
        Assert.Equal(1f - 69f / 150f, Drawn(v), 4);
        // Adding 47000 - t % 24000 lands on 23000 in the 24000 cycle; there the cells give nothing
        // and the full 1 is drawn.
        TestGame.World.worldTime += 47000 - TestGame.World.worldTime % 24000;
        Assert.Equal(1f, Drawn(v));
        TestGame.World.worldTime += 10000;
        P.inventory.SetItem(0, new ItemStack());
        for (int i = 0; i < 4; i++)
        {
            // Four takes empty the bank: the three cells, then the bank itself.
            Assert.True(TestGame.Pick(v, "mws_yard_take"));
        }
        // The bag gets the cells highest quality first, whatever order they went in, and the bank
        // last at quality 0.
        Assert.Equal(new[] { "solarCell6", "solarCell3", "solarCell1", "solarbank0" },
            P.bag.GetSlots().Where(s => !s.IsEmpty()).Select(s => s.itemValue.ItemClass.Name + s.itemValue.Quality));
    }

    [Fact]
    public void ABedrollSpawnFollowsTheVehicleAndAnotherPlayersBedIsRefused()
    {
        EntityVehicle v = Yard(2);
        TestGame.Hold("bedroll");
        Assert.True(TestGame.Pick(v, "mws_yard"));
        Assert.Contains("Your bedroll: your spawn point", v.GetActivationText());
        // The vehicle moves 20 by 7; after 45 frames the player's bedroll position follows the
        // spot's new world position.
        v.position += new Vector3(20f, 0f, 7f);
        GameManager.RunFrames(45);
        Vector3 bed = MobileWorkstations.Yard.Of(v).SpawnWorld(2, out _);
        Assert.Equal(World.worldToBlockPos(bed), GameManager.Instance.GetPersistentPlayerList().GetPlayerDataFromEntityID(P.entityId).BedrollPos);
        Assert.True(P.CheckSpawnPointStillThere());
        P.Respawn();
        Assert.Equal(bed, P.position);

        EntityVehicle w = Yard(2);
        // After the other player's request with op 9 and text bed:bedroll, spot 2 of the second
        // vehicle shows their bedroll.
        Other(9, w, 2, "bed:bedroll");
        Aim(w, 2);
        Assert.Contains("Other's bedroll", w.GetActivationText());
        TestGame.Hold("bedroll");
        // The local player can neither place a bedroll there nor take the other player's.
        Assert.False(TestGame.Pick(w, "mws_yard"));
        Assert.False(TestGame.Pick(w, "mws_yard_take"));
    }

    [Fact]
    public void ADewCollectorOpensForOnePlayerAtATimeCollectsAndKeepsItsWater()
    {
        EntityVehicle v = Yard(3);
        TestGame.Hold("cntDewCollector");
        // The use action runs with a valid hit, and the flag is set back right after.
        P.HitInfo.bHitValid = true;
        Assert.True(BlockToolSelection.Instance.ExecuteUseAction(P.inventory.holdingItemData, false, P.playerInput));
        P.HitInfo.bHitValid = false;
        Assert.StartsWith("cntDewCollector|", TestGame.Meta(v, "mws.yard3"));
        GUIWindowManager wm = LocalPlayerUI.GetUIForPlayer(P).windowManager;
        // While the other player has its window, it does not open here.
        Other(14, v, 3, "");
        Assert.True(TestGame.Pick(v, "mws_yard"));
        Assert.False(wm.IsWindowOpen("dewcollector"));
        Assert.Contains("Someone is using it", TestGame.GM.Tooltips);
        Other(16, v, 3, "");
        // 2500 of world time and 25 frames let water gather; two jars come out at the end.
        TestGame.World.worldTime += 2500;
        GameManager.RunFrames(25);
        // Saved, and back after a reload.
        VehicleManager.Instance.Save();
        Vector3 at = v.position;
        TestGame.World.Unload(v);
        // The vehicle is rebuilt from the item saved under the old entity id; v is read for that
        // key before it is reassigned.
        v = TestGame.World.SpawnVehicle("vehicleMwsFlatbed", at, 0f, VehicleManager.Instance.Saved[v.entityId].Clone());
        Aim(v, 3);
        Assert.True(TestGame.Pick(v, "mws_yard"));
        Assert.True(wm.IsWindowOpen("dewcollector"));
        // An op 14 request from the other player while the local window is open leaves DewBy at
        // -1.
        Other(14, v, 3, "");
        Assert.Equal(-1, MobileWorkstations.Yard.Of(v).Get(3).DewBy);
        var window = (XUiC_DewCollectorWindowGroup)((XUiWindowGroup)wm.GetWindow("dewcollector")).Controller;
        // Taking everything, closing the window and taking the collector give two river water jars
        // and the collector back.
        window.TakeAll();
        wm.Close("dewcollector");
        Assert.True(TestGame.Pick(v, "mws_yard_take"));
        Assert.Equal(2, TestGame.Count("drinkJarRiverWater"));
        Assert.Equal(1, TestGame.Count("cntDewCollector"));
    }

    [Fact]
    public void YardLinesGiveSpotsSkipShortLinesAndStopAtAGap()
    {
        var props = new DynamicProperties();
        // plot1 has too few numbers and is skipped; plot3 is missing, so plot4 after the gap is
        // never read.
        props.Add(XElement.Parse(@"<property class='workstations'>
            <property name='plot0' value='1, 0.5, -2, 90, 0.8, 1, 2, 3 | show=crop'/>
            <property name='plot1' value='1, x'/>
            <property name='plot2' value='0, 1, 2, 45, 0.5'/>
            <property name='plot4' value='0, 0, 0'/>
            <property name='bed0' value='0, 1, 2, 0.9, 2, 0.3'/>
            <property name='dew0' value='0, 1, 2, 45, 0.2, 0.3, 0.4'/>
            <property name='solarNeed' value='-5'/></property>"));
        Vehicle.PropertyMap["vehicleMwsYardLines"] = props;
        EntityVehicle v = TestGame.World.SpawnVehicle("vehicleMwsYardLines", new Vector3(-300f, 0f, 0f), 0f);
        try
        {
            YardSpec y = YardSpec.For(v);
            Assert.Equal(new[] { YardKind.Plot, YardKind.Plot, YardKind.Bed, YardKind.Dew }, y.Spots.Select(p => p.Kind));
            YardSpot plot = y.Spots[0];
            Assert.Equal((new Vector3(1f, 0.5f, -2f), 90f, 0.8f, new Vector3(1f, 2f, 3f), "crop"), (plot.At, plot.Yaw, plot.Scale, plot.Box, plot.Show));
            // plot2 gives scale 0.5 and no box, so its box takes the fallback value asserted here.
            Assert.Equal((0.5f, new Vector3(0.5f, 0.5f, 1f)), (y.Spots[1].Scale, y.Spots[1].Box));
            // The bed line's three numbers after the position are its box; spawn stays zero and
            // scale stays 1.
            Assert.Equal((new Vector3(0.9f, 2f, 0.3f), Vector3.zero, 1f), (y.Spots[2].Box, y.Spots[2].Spawn, y.Spots[2].Scale));
            Assert.Equal((45f, new Vector3(0.2f, 0.3f, 0.4f)), (y.Spots[3].Yaw, y.Spots[3].Box));
            // The negative solarNeed of -5 is not used; 150 is asserted instead.
            Assert.Equal(150f, y.SolarNeed);
        }
        finally
        {
            TestGame.World.Unload(v);
            Vehicle.PropertyMap.Remove("vehicleMwsYardLines");
        }
    }

    [Fact]
    public void AModuleSavesItsLineAndLoadsShortOrOddOnes()
    {
        var m = new YardModule { Item = "x", ReadyAt = 1200, DewFull = true };
        m.Cells.AddRange(new[] { 3, 5 });
        // Fields are item, crop, ready time, cell qualities, owner, dew-full flag and spawn flag,
        // joined by |; true is written as 1 and false as empty.
        Assert.Equal("x||1200|3,5||1|", m.Save());
        // The odd cell z is dropped and a DewFull field of 2 reads as false, while 1 sets Spawn.
        m.Load("bedroll|c|7|2,z,4|Steam_a|2|1");
        Assert.Equal(("c", 7UL, "Steam_a", false, true), (m.Crop, m.ReadyAt, m.Owner, m.DewFull, m.Spawn));
        Assert.Equal(new[] { 2, 4 }, m.Cells);
        // A line with only the item resets every other field to empty or zero.
        m.Load("solarbank");
        Assert.Equal(("solarbank", "", 0UL, "", false), (m.Item, m.Crop, m.ReadyAt, m.Owner, m.Spawn));
        Assert.Empty(m.Cells);
    }

    [Fact]
    public void TheSolarShareIsCappedScaledByThePowerModifierAndNoneAtNight()
    {
        // A bank with six of the best cells, from the vehicle's saved line: 180 W of 150 needed.
        var item = ItemClass.GetItem("vehicleMwsFlatbed");
        // Six quality-6 cells at 30 W each make 180 W against the vehicle's 150; the share is
        // capped at 1, so no fuel is drawn.
        item.SetMetadata("mws.yard1", "solarbank||0|6,6,6,6,6,6|||");
        EntityVehicle v = TestGame.World.SpawnVehicle("vehicleMwsFlatbed", new Vector3(-400f, 0f, 0f), 0f, item);
        P.SetPosition(v.position - Vector3.forward * 4f);
        P.bag.SetSlots(ItemStack.CreateArray(P.bag.GetSlots().Length));
        try
        {
            Assert.Equal(1f, MobileWorkstations.Yard.SolarShare(v));
            Assert.Equal(0f, Drawn(v));
            PowerSource.PowerOutputModifier = 0.5f;
            // With the modifier at 0.5 the cells give 90 W, and 90 / 150 = 0.6.
            Assert.Equal(0.6f, MobileWorkstations.Yard.SolarShare(v), 4);
            PowerSource.PowerOutputModifier = 1f;
            // A seventh cell is refused and given back.
            MobileWorkstations.Yard.ServerDo(v.entityId, 1, "cell:4", null, P.entityId);
            Assert.Equal(6, MobileWorkstations.Yard.Of(v).Get(1).Cells.Count);
            Assert.Equal(4, P.bag.GetSlots()[0].itemValue.Quality);
            TestGame.World.worldTime += 47000 - TestGame.World.worldTime % 24000;
            Assert.Equal(0f, MobileWorkstations.Yard.SolarShare(v));
            TestGame.World.worldTime += 10000;
        }
        finally
        {
            // The modifier is a shared static, so it is reset, and the vehicle unloaded, even when
            // an assertion fails.
            PowerSource.PowerOutputModifier = 1f;
            TestGame.World.Unload(v);
        }
    }
}
