/*
 * Four smoke tests on the shared test game: the mod's start line and Harmony patches, the
 * per-frame driver (notice and Alt+F), the spots parsed from the example vehicle's workstations
 * properties, and the compat wrappers for logging and buffs. TestGame.Start builds the game only
 * on its first call and returns at once after that, so these tests may run in any order.
 */
using System.Linq;
using HarmonyLib;
using LorviRia.Compat;
using MobileWorkstations;
using UnityEngine;
using Xunit;

public class StartTests
{
    [Fact]
    public void InitModPatchesTheGameAndLogsTheStartLine()
    {
        TestGame.Start();
        // The start line is found by the mod's tag followed by the version prefix, so other lines
        // in the shared log do not match.
        string start = Log.Lines.First(l => l.Contains("[MobileWorkstations] v"));
        Assert.Contains("v" + MobileWorkstationsMod.Version() + " for game", start);
        Assert.EndsWith(".", start);
        Assert.DoesNotContain("MISSING", start);
        Assert.Equal("", StreamCompat.Missing);
        // The patch on EntityVehicle.GetActivationText must be owned by this Harmony id, and some
        // BlockToolSelection method must be patched; the yard tests place a plot and a dew
        // collector through that tool.
        var owners = Harmony.GetPatchInfo(AccessTools.Method(typeof(EntityVehicle), "GetActivationText")).Owners;
        Assert.Contains("com.lorviria.mobileworkstations", owners);
        Assert.Contains(Harmony.GetAllPatchedMethods(), m => m.DeclaringType == typeof(BlockToolSelection));
    }

    [Fact]
    public void TheDriverRunsItsPartsEveryFrame()
    {
        TestGame.Start();
        // The notice part names the vehicles with spots once the player stands in the world.
        Assert.Contains(Log.Lines, l => l.Contains("station spots on: vehicleMwsFlatbed"));
        // The keys part: Alt+F while riding opens the station list.
        EntityVehicle v = TestGame.NewVehicle();
        TestGame.Hold("forge");
        TestGame.AimAt(v, new Vector3(-0.9f, 1.3f, -2.2f));
        Assert.True(TestGame.Pick(v, "mws_install"));
        TestGame.Player.AttachTo(v);
        Input.SetKey(KeyCode.LeftAlt, true);
        Input.SetKey(KeyCode.F, true);
        GameManager.RunFrames(4);
        Input.SetKey(KeyCode.F, false);
        Input.SetKey(KeyCode.LeftAlt, false);
        LocalPlayerUI ui = LocalPlayerUI.GetUIForPlayer(TestGame.Player);
        // With only one station the list may be skipped and the forge window opened at once, so
        // either window passes.
        bool opened = ui.windowManager.IsWindowOpen("mwsStationList") || ui.windowManager.IsWindowOpen("workstation_forge");
        ui.windowManager.Close("mwsStationList");
        ui.windowManager.Close("workstation_forge");
        TestGame.Player.Detach();
        // The checks come after the windows close and the player detaches, so a failure does not
        // leave the shared game in a state that breaks later tests.
        Assert.True(opened);
        // Holding F as part of Alt+F must not also switch the headlight on.
        Assert.False(v.HeadlightOn);
    }

    [Fact]
    public void AVehiclesWorkstationsPropertiesGiveItsSpots()
    {
        EntityVehicle v = TestGame.NewVehicle();
        SlotSpec s = SlotSpec.For(v);
        Assert.Equal(2, s.Slots.Length);
        Assert.Equal(new Vector3(-0.9f, 0.8f, -2.2f), s.Slots[0].At);
        Assert.Equal(new[] { "stations", "crates" }, s.Slots[1].Only);
        Assert.Single(s.Decks);
        Assert.Equal(3, s.Decks[0].W);
        Assert.Equal(2, s.Decks[0].D);
        Assert.True(s.TakesCrates());
        YardSpec y = YardSpec.For(v);
        // The yard spots come in plot, solar, bed, dew order, so index 2 is the bedroll spot with
        // a spawn yaw of 180.
        Assert.Equal(new[] { YardKind.Plot, YardKind.Solar, YardKind.Bed, YardKind.Dew }, y.Spots.Select(p => p.Kind));
        Assert.Equal(180f, y.Spots[2].SpawnYaw);
        // A deck line with fewer than six numbers is refused.
        Assert.Null(DeckSpec.Parse("0, 1, 2, 90, 4"));
        // Only the flatbed counts, because StationListTests removes its trailer from
        // Vehicle.PropertyMap right after spawning it.
        Assert.Equal(new[] { "vehicleMwsFlatbed" }, Notice.VehiclesWithSpots());
    }

    [Fact]
    public void TheCompatHelpersReachTheGame()
    {
        TestGame.Start();
        GameLog.Error("compat {0}", 7);
        // GameLog.Error fills the {0} placeholder and prefixes ERR on the line it writes.
        Assert.Equal("ERR compat 7", Log.Lines.Last());
        var buffs = new EntityBuffs();
        Assert.Equal(EntityBuffs.BuffStatus.Added, buffs.AddBuffCompat("buffMwsTest"));
        Assert.Contains("buffMwsTest", buffs.ActiveBuffs);
    }
}
