// The vehicle's menu, installing and taking off, as a player does them: aim with the look ray,
// open the menu (activation commands, text, radial), press the place key with the item held.
using System.Linq;
using MobileWorkstations;
using UnityEngine;
using Xunit;

public static class Play
{
    public static EntityPlayerLocal P => TestGame.Player;
    public static readonly PlatformUserIdentifierAbs Other = new PlatformUserIdentifierAbs("Steam_other");

    // A vehicle of its own; with metadata, the example vehicle as loaded from a save holding it.
    public static EntityVehicle Vehicle(string _name = null, params string[] _meta)
    {
        // A fresh vehicle is made even when a named one or one with metadata is wanted, because
        // its position is where the replacement spawns; it is then unloaded so that only the
        // returned vehicle remains.
        EntityVehicle v = TestGame.NewVehicle();
        // With no name and no metadata, the fresh vehicle itself is the result.
        if (_name == null && _meta.Length == 0) return v;
        ItemValue item = new ItemValue();
        // _meta is read as key, value pairs, so ("mws.slot1", "goneModForge") sets one key on the
        // item the vehicle is spawned from.
        for (int i = 0; i < _meta.Length; i += 2) item.SetMetadata(_meta[i], _meta[i + 1]);
        // With no name given, the flatbed type is spawned, at the fresh vehicle's position and
        // with rotation 0.
        EntityVehicle w = TestGame.World.SpawnVehicle(_name ?? "vehicleMwsFlatbed", v.position, 0f, item);
        TestGame.World.Unload(v);
        return w;
    }

    /// <summary>
    /// The vehicle-local point at ground height goes through the model transform to world space,
    /// and Origin.position is added, so the offsets stay relative to the vehicle wherever it
    /// stands.
    /// </summary>
    public static void Stand(EntityVehicle _v, float _x, float _z) => P.SetPosition(_v.ModelTransform.TransformPoint(new Vector3(_x, 0f, _z)) + Origin.position);

    // Fixed spot _i, seen from beside it.
    public static void Spot(EntityVehicle _v, int _i)
    {
        // Index 0 is on the left and any other index on the right. For _i = 1 the player stands at
        // local (1.8, 0, -3.2) and aims at (0.9, 1.3, -2.2).
        Stand(_v, _i == 0 ? -1.8f : 1.8f, -3.2f);
        TestGame.AimAt(_v, new Vector3(_i == 0 ? -0.9f : 0.9f, 1.3f, -2.2f));
    }

    // A point of the deck (fx, fz in cells from its corner, at height _y), seen along its row from the left or right.
    public static void Deck(EntityVehicle _v, float _fx, float _fz, float _y = 0.8f, bool _right = false)
    {
        // Cells count from the deck corner at local x -3, z -1.5, and the player stands on the
        // same row. For example, Deck(v, 0.5, 0.5) stands at (-4.5, 0, -1.0) and aims at (-2.5,
        // 0.8, -1.0).
        Stand(_v, _right ? 2.5f : -4.5f, -1.5f + _fz);
        TestGame.AimAt(_v, new Vector3(-3f + _fx, _y, -1.5f + _fz));
    }

    // The place key pressed once the cooldown of the last press is over (or _wait frames later).
    public static void Press(int _wait = 13)
    {
        // Thirteen frames by default lets the previous press's cooldown run out before the use
        // action, and the two frames after it let the result apply before anything is checked.
        GameManager.RunFrames(_wait);
        BlockToolSelection.Instance.ExecuteUseAction(P.inventory.holdingItemData, false, P.playerInput);
        GameManager.RunFrames(2);
    }

    public static string Tip()
    {
        // Returns the newest tooltip, or null if there is none, and clears the list, so the next
        // call sees only tooltips shown after this one.
        string t = TestGame.GM.Tooltips.LastOrDefault();
        TestGame.GM.Tooltips.Clear();
        return t;
    }


    public static string On(EntityVehicle _v)
    {
        // Commands are refreshed for the player first, because the enabled flags depend on what is
        // held and aimed at. The ids of the enabled commands are joined with spaces in menu order.
        _v.UpdateActivationCommands(P);
        return string.Join(" ", _v.GetActivationCommands().Where(c => c.enabled).Select(c => c.commandId));
    }

    public static string Radial(EntityVehicle _v)
    {
        _v.UpdateActivationCommands(P);
        // A radial menu is built for this entity the way the game builds one, and the result is
        // the id of the command it preselects, or null when nothing is selected. The selected menu
        // item is mapped back to the command list through CommandIndex.
        var r = new XUiC_Radial();
        r.SetCurrentEntityData(_v, P);
        return r.selectedIndex < 0 ? null : _v.GetActivationCommands()[r.menuItem[r.selectedIndex].CommandIndex].commandId;
    }

    // A menu command the game would not offer, sent anyway (as a stale menu does).
    public static void Force(EntityVehicle _v, string _cmd)
    {
        // The command is activated whatever its enabled flag says, so the refusal and its tooltip
        // can be checked. First throws if no command has that id.
        _v.OnEntityActivated(_v.GetActivationCommands().First(c => c.commandId == _cmd), P);
        GameManager.RunFrames(2);
    }

    /// <summary>
    /// Picks the deck module whose At prints as _at; First throws when none matches.
    /// </summary>
    public static Module Piece(EntityVehicle _v, string _at) => Stations.Of(_v).Modules.First(m => m.OnDeck && m.At.ToString() == _at);
}

public class MenuTests
{
    private static EntityPlayerLocal P => Play.P;

    [Fact]
    public void TheMenuOffersWhatTheAimedSpotTakes()
    {
        EntityVehicle v = Play.Vehicle();
        Play.Spot(v, 0);
        // The full command list keeps this fixed order in every state; only the enabled flags
        // change, which is why On filters on them.
        Assert.Equal(new[] { "drive", "take", "mws_use", "mws_install", "mws_remove", "mws_lock", "mws_unlock", "mws_code", "mws_yard", "mws_yard_take" },
            v.GetActivationCommands().Select(c => c.commandId));
        Assert.Equal("Empty spot. Fits: Forge, Workbench, Chemistry Station, Campfire, Combining Bench (Flatbed)", v.GetActivationText());
        TestGame.Hold("cementMixer");
        // A station that is too big puts its refusal on the first line, with the empty-spot text
        // kept below it.
        Assert.StartsWith("Cement Mixer is too big for this spot\nEmpty spot.", v.GetActivationText());
        TestGame.Hold("forge");
        Assert.Equal("Press [E] to install Forge (Flatbed)", v.GetActivationText());
        // Holding a station that fits leaves only drive, take and install enabled, and the radial
        // menu preselects install.
        Assert.Equal("drive take mws_install", Play.On(v));
        Assert.Equal("mws_install", Play.Radial(v));
        Assert.True(TestGame.Pick(v, "mws_install"));
        Assert.Equal("Press [E] to use Forge (Flatbed)", v.GetActivationText());
        Assert.Equal("drive mws_use mws_remove", Play.On(v));
        Assert.Equal("mws_use", Play.Radial(v));

        TestGame.Hold("cntWoodWritableCrate");
        Play.Spot(v, 1);
        Assert.True(TestGame.Pick(v, "mws_install"));
        Assert.Equal("Press [E] to open Writable Wooden Crate (Flatbed)", v.GetActivationText());
        Assert.Equal("drive mws_use mws_remove mws_lock mws_code", Play.On(v));
        // Locking the crate directly, without the menu, swaps lock for unlock in the menu and adds
        // "(locked)" to the prompt.
        Stations.Of(v).Get(1).Crate.Lock.Locked = true;
        Assert.Equal("Press [E] to open Writable Wooden Crate (locked) (Flatbed)", v.GetActivationText());
        Assert.Equal("drive mws_use mws_remove mws_unlock mws_code", Play.On(v));

        // When the vehicle is locked and owned by someone else, only drive stays enabled and
        // "Locked" heads the text.
        v.isLocked = true;
        v.Owner = Play.Other;
        Assert.Equal("Locked\nPress [E] to open Writable Wooden Crate (locked) (Flatbed)", v.GetActivationText());
        Assert.Equal("drive", Play.On(v));
    }

    [Fact]
    public void APressWithAStationHeldInstallsItOnTheAimedSpot()
    {
        EntityVehicle v = Play.Vehicle();
        TestGame.Hold("forge");
        Play.Spot(v, 0);
        Play.Press();
        // Installing takes the held forge, writes its block name to mws.slot0 and a non-empty
        // state to mws.slot0.te, and adds the model and exactly one solid collider.
        Assert.Equal(0, TestGame.Count("forge"));
        Assert.Equal("forge", TestGame.Meta(v, "mws.slot0"));
        Assert.NotEmpty(TestGame.Meta(v, "mws.slot0.te"));
        Assert.Contains(v.ModelTransform.GetComponentsInChildren<Transform>(), t => t.name == "MobileWorkstation_forge");
        Assert.NotNull(v.PhysicsTransform.GetComponentsInChildren<BoxCollider>().Single(c => c.gameObject.name == "MobileWorkstationSolid_forge"));
    }

    [Fact]
    public void APressThatCannotInstallSaysWhyAndKeepsTheItem()
    {
        EntityVehicle v = Play.Vehicle();
        TestGame.Hold("cntWoodWritableCrate");
        Play.Spot(v, 0);
        Play.Press();
        Assert.Equal("This crate does not fit this spot", Play.Tip());
        // Two forges are held so that one is left after the install and can meet the taken spot.
        TestGame.Hold("forge", 2);
        v.isLocked = true;
        v.Owner = Play.Other;
        Play.Press();
        Assert.Equal("Locked", Play.Tip());
        v.isLocked = false;
        // Once the vehicle is unlocked, the first press installs and the second hits the taken
        // spot, which leaves one forge in hand.
        Play.Press();
        Play.Press();
        Assert.Equal("This spot is taken", Play.Tip());
        Assert.Equal(1, TestGame.Count("forge"));
        TestGame.Hold("cementMixer");
        Play.Spot(v, 1);
        Play.Press();
        Assert.Equal("Cement Mixer is too big for this spot", Play.Tip());

        // A spot saved with a station this game no longer has: the server refuses and hands it back.
        v = Play.Vehicle(null, "mws.slot1", "goneModForge");
        TestGame.Hold("forge");
        Play.Spot(v, 1);
        Play.Press();
        Assert.Equal("That cannot be installed here", Play.Tip());
        Assert.Equal(1, TestGame.Count("forge"));
        Assert.Equal("goneModForge", TestGame.Meta(v, "mws.slot1"));
    }

    [Fact]
    public void TakingOffIsRefusedWhileItHoldsOrCarriesSomethingOrIsNotYours()
    {
        EntityVehicle v = Play.Vehicle();
        TestGame.Hold("cntWoodWritableCrate");
        Play.Spot(v, 1);
        Assert.True(TestGame.Pick(v, "mws_install"));
        CrateTE crate = Stations.Of(v).Get(1).Crate;
        crate.Storage.items[0] = new ItemStack(ItemClass.GetItem("forge"), 1);
        // Pick fails while the crate holds an item, and forcing the command gives the reason as a
        // tooltip.
        Assert.False(TestGame.Pick(v, "mws_remove"));
        Play.Force(v, "mws_remove");
        Assert.Equal("Empty it first", Play.Tip());
        crate.Storage.items[0] = new ItemStack();
        crate.Lock.Owner = Play.Other;
        crate.Lock.Locked = true;
        Assert.False(TestGame.Pick(v, "mws_remove"));
        Play.Force(v, "mws_remove");
        Assert.Equal("This crate is locked by someone else", Play.Tip());
        crate.Lock.Locked = false;
        Assert.True(TestGame.Pick(v, "mws_remove"));
        // Taking the crate off sets the slot key to an empty string and gives the crate back.
        Assert.Equal("", TestGame.Meta(v, "mws.slot1"));
        Assert.Equal(1, TestGame.Count("cntWoodWritableCrate"));

        // A crate with another stacked on it stays until the top one is off.
        TestGame.Hold("cntWoodWritableCrate", 2);
        // Both presses go to the same deck cell, so the second crate lands on top of the first.
        Play.Deck(v, 0.5f, 0.5f);
        Play.Press();
        Play.Press();
        TestGame.Hold("forge");
        // Aiming low, at height 1.2, reaches the bottom crate and is refused. Aiming at 2.3
        // reaches the top crate, whose keys under mws.slot101 are emptied when it comes off.
        Play.Deck(v, 0f, 0.5f, 1.2f);
        Assert.True(TestGame.Pick(v, "mws_remove"));
        Assert.Equal("Take off the crate stacked on top first", Play.Tip());
        Play.Deck(v, 0f, 0.5f, 2.3f);
        Assert.True(TestGame.Pick(v, "mws_remove"));
        Assert.Equal("", TestGame.Meta(v, "mws.slot101"));
        Assert.Equal("", TestGame.Meta(v, "mws.slot101.at"));
        Assert.Equal(1, TestGame.Count("cntWoodWritableCrate"));
    }

    [Fact]
    public void AYardSpotBeforeADeckCrateTakesTheAimOnlyWhenItHasSomethingToDo()
    {
        EntityVehicle v = Play.Vehicle();
        TestGame.Hold("cntWoodWritableCrate");
        Play.Deck(v, 1.5f, 1.5f);
        Play.Press();
        // From the front, the empty plot spot stands before the crate on the ray.
        TestGame.Hold("forge");
        Play.Stand(v, -1.1f, 4f);
        // With a forge held, the crate's own commands show through the empty yard spot. Holding a
        // farm plot makes the yard spot take the aim instead.
        TestGame.AimAt(v, new Vector3(-1.2f, 1.2f, 0.5f));
        Assert.Equal("drive mws_use mws_remove mws_lock mws_code", Play.On(v));
        TestGame.Hold("farmPlotBlock");
        Assert.Equal("drive mws_yard", Play.On(v));
        Assert.Equal("mws_yard", Play.Radial(v));
        Assert.True(TestGame.Pick(v, "mws_yard"));
        TestGame.Hold("forge");
        // With the plot in place, the yard spot has something to do even while a forge is held, so
        // it offers only take.
        TestGame.AimAt(v, new Vector3(-1.1f, 1f, 2.2f));
        Assert.Equal("drive mws_yard_take", Play.On(v));
    }
}
