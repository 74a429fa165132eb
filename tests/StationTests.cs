/*
 * Installs a forge or a combine bench in slot 0 of a fresh example vehicle through the vehicle's
 * menu, then checks how the station behaves there. The tests cover its workstation window,
 * crafting that keeps running with the window closed, saving into the vehicle item's metadata and
 * coming back on a new vehicle, refusal to be removed while holding items, and the combine window.
 * Forge and Fill build the state each test starts from.
 */
using System.Linq;
using MobileWorkstations;
using UnityEngine;
using Xunit;

public class StationTests
{
    /// <summary>
    /// Aim point for slot 0, 0.5 above the slot's stored height of 0.8.
    /// </summary>
    private static readonly Vector3 Spot0 = new Vector3(-0.9f, 1.3f, -2.2f);

    private static Host Forge(out EntityVehicle _v)
    {
        _v = TestGame.NewVehicle();
        TestGame.Hold("forge");
        TestGame.AimAt(_v, Spot0);
        Assert.True(TestGame.Pick(_v, "mws_install"));
        return Stations.Of(_v);
    }

    private static StationTE Fill(StationTE _te)
    {
        _te.Fuel[0] = new ItemStack(ItemClass.GetItem("resourceWood"), 2);
        _te.Input[0] = new ItemStack(ItemClass.GetItem("resourceScrapIron"), 5);
        // Two wood and five scrap iron, with one forged iron queued, which the test later finds in
        // the output.
        _te.AddToQueue(CraftingManager.GetRecipe("resourceForgedIron"), 1);
        return _te;
    }

    [Fact]
    public void UseOpensTheWorkstationWindowItCraftsClosedAndClosingSaves()
    {
        Host h = Forge(out EntityVehicle v);
        // The slot's saved station data before crafting, compared later to show that it changed.
        string before = TestGame.Meta(v, "mws.slot0.te");
        Assert.True(TestGame.Pick(v, "mws_use"));
        GameManager.RunFrames(2);
        LocalPlayerUI ui = LocalPlayerUI.GetUIForPlayer(TestGame.Player);
        Assert.True(ui.windowManager.TryGetWindow("workstation_forge", out GUIWindow w) && ui.windowManager.IsWindowOpen("workstation_forge"));
        var te = ((XUiC_WorkstationWindowGroup)((XUiWindowGroup)w).Controller).WorkstationData.TileEntity as StationTE;
        Assert.Same(h.Get(0).TE, te);
        Fill(te);
        ui.windowManager.Close("workstation_forge");
        // 60 frames after the window closes the forge is still burning and crafting, so the
        // station runs with no window open.
        GameManager.RunFrames(60);
        Assert.True(te.IsBurning && te.IsCrafting);
        GameManager.RunFrames(240);
        Assert.NotEqual(before, TestGame.Meta(v, "mws.slot0.te"));
        Assert.Equal(1, te.Output.Where(s => !s.IsEmpty() && s.itemValue.ItemClass.GetItemName() == "resourceForgedIron").Sum(s => s.count));
        // The same vehicle item on a new vehicle gives the same station back.
        VehicleManager.Instance.Save();
        // A cloned item value from the saved vehicle carries the slot metadata to the new vehicle.
        EntityVehicle again = TestGame.World.SpawnVehicle("vehicleMwsFlatbed", v.position + new Vector3(0f, 0f, 20f), 0f, v.GetVehicle().itemValue.Clone());
        GameManager.RunFrames(1);
        StationTE back = Stations.Of(again).Get(0).TE;
        Assert.Equal(1, back.Output.Where(s => !s.IsEmpty()).Sum(s => s.count));
        Assert.Equal(te.Fuel.Sum(s => s.count), back.Fuel.Sum(s => s.count));
    }

    [Fact]
    public void AStationHoldingAnythingIsNotTakenOffAndGivesAllBack()
    {
        Host h = Forge(out EntityVehicle v);
        StationTE te = h.Get(0).TE;
        te.Output[2] = new ItemStack(ItemClass.GetItem("resourceForgedIron"), 4);
        // The remove command is disabled while the output holds four forged iron, and a direct
        // RequestRemove is refused with the empty-first tooltip.
        Assert.False(TestGame.Pick(v, "mws_remove"));
        Stations.RequestRemove(h, 0);
        GameManager.RunFrames(2);
        Assert.Equal("forge", h.Get(0).Block);
        Assert.Contains(Localization.Get("mwsEmptyFirst"), TestGame.GM.Tooltips);
        // DropList reports the held stack: four iron in one entry.
        Assert.Equal(4, te.DropList().Single().count);
        te.Output[2] = new ItemStack();
        Assert.True(TestGame.Pick(v, "mws_remove"));
        Assert.Equal("", h.Get(0).Block);
        // The removed forge goes back to the player.
        Assert.Equal(1, TestGame.Count("forge"));
        // With the last station off, the vehicle's own take comes back.
        Assert.True(TestGame.Pick(v, "take"));
        Assert.Equal(1, TestGame.Count(v.GetVehicle().itemValue.ItemClass.GetItemName()));
    }

    [Fact]
    public void ACombiningStationOpensTheCombineWindow()
    {
        EntityVehicle v = TestGame.NewVehicle();
        TestGame.Hold("combineBench");
        TestGame.AimAt(v, Spot0);
        Assert.True(TestGame.Pick(v, "mws_install"));
        Assert.True(TestGame.Pick(v, "mws_use"));
        GameManager.RunFrames(2);
        LocalPlayerUI ui = LocalPlayerUI.GetUIForPlayer(TestGame.Player);
        Assert.True(ui.windowManager.IsWindowOpen("combine"));
        // The combine bench opens the combine window, not a workstation window named after the
        // block.
        Assert.False(ui.windowManager.IsWindowOpen("workstation_combineBench"));
        ui.windowManager.Close("combine");
    }
}
