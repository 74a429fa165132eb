// Crates on a vehicle's spots and decks, their locks, keypad and saved bytes.
using System;
using System.Linq;
using MobileWorkstations;
using UnityEngine;
using Xunit;

public class CrateTests
{
    static LocalPlayerUI UI => LocalPlayerUI.GetUIForPlayer(TestGame.Player);

    // A new vehicle with a wooden crate installed by the menu on spot 1, the player at its right.
    public static EntityVehicle WithCrate()
    {
        EntityVehicle v = TestGame.NewVehicle();
        TestGame.Player.SetPosition(v.position + new Vector3(1.8f, 0f, -3.2f));
        TestGame.Hold("cntWoodWritableCrate");
        TestGame.AimAt(v, new Vector3(0.9f, 1.3f, -2.2f));
        Assert.True(TestGame.Pick(v, "mws_install"));
        return v;
    }

    // Plays as another user of this machine until the result is disposed.
    static IDisposable As(string _id)
    {
        // The current identity is kept before it is replaced so that disposing puts it back. The
        // keypad's Enter reads this same identifier to decide between setting a code as owner and
        // trying one as someone else. Without the restore, every later test would run as the other
        // user.
        PlatformUserIdentifierAbs me = Platform.PlatformManager.InternalLocalUserIdentifier;
        Platform.PlatformManager.InternalLocalUserIdentifier = new PlatformUserIdentifierAbs(_id);
        return new Undo(() => Platform.PlatformManager.InternalLocalUserIdentifier = me);
    }

    /// <summary>
    /// Runs the stored action on each Dispose, so disposing twice would restore twice.
    /// </summary>
    sealed class Undo : IDisposable
    {
        readonly Action a;
        public Undo(Action _a) { a = _a; }
        public void Dispose() { a(); }
    }

    /// <summary>
    /// Looked up again on each use. The cast assumes the group found under the loot ID is the loot
    /// window group.
    /// </summary>
    static XUiC_LootWindowGroup Loot => (XUiC_LootWindowGroup)UI.xui.FindWindowGroupByName(XUiC_LootWindowGroup.ID);

    /// <summary>
    /// Only the window's state after the pick counts, not the pick's own answer. The window is
    /// closed afterwards because the window manager's Open returns early for a window that is
    /// already open, so a loot window left open would make the next call report true whatever the
    /// crate allowed.
    /// </summary>
    static bool UseOpensLoot(EntityVehicle _v)
    {
        TestGame.Pick(_v, "mws_use");
        bool open = UI.windowManager.IsWindowOpen(XUiC_LootWindowGroup.ID);
        UI.windowManager.Close(XUiC_LootWindowGroup.ID);
        return open;
    }

    [Fact]
    public void ACrateOpensTheLootWindowOnItsStorageAndItsItemsComeBackAfterAReload()
    {
        EntityVehicle v = WithCrate();
        // Installing stores the block name in the vehicle's metadata under the spot's key.
        Assert.Equal("cntWoodWritableCrate", TestGame.Meta(v, "mws.slot1"));
        Assert.True(TestGame.Pick(v, "mws_use"));
        Assert.True(UI.windowManager.IsWindowOpen(XUiC_LootWindowGroup.ID));
        // The loot window holds the crate's own storage object, not a copy, so the UpdateSlot
        // below writes straight into the crate.
        Assert.Same(Stations.Of(v).Get(1).Crate.Storage, Loot.te);
        Loot.te.UpdateSlot(2, new ItemStack(ItemClass.GetItem("resourceWood"), 7));
        UI.windowManager.Close(XUiC_LootWindowGroup.ID);
        // Holding items, it cannot be taken off.
        Assert.False(TestGame.Pick(v, "mws_remove"));
        // The menu command was refused above, so the direct request is made to check the reason it
        // shows.
        Stations.RequestRemove(Stations.Of(v), 1);
        Assert.Equal("Empty it first", TestGame.GM.Tooltips.Last());
        GameManager.RunFrames(120);
        ItemValue saved = VehicleManager.Instance.Saved[v.entityId];
        TestGame.World.Unload(v);
        // The saved item value is cloned so that the respawned vehicle does not share the object
        // kept in Saved.
        EntityVehicle again = TestGame.World.SpawnVehicle("vehicleMwsFlatbed", v.position, 0f, saved.Clone());
        // Slot 2 is the slot filled through the loot window, so this checks that its 7 wood came
        // through the unload and respawn.
        ItemStack s = Crates.Items(Stations.Of(again).Get(1).Crate.Storage)[2];
        Assert.Equal(("resourceWood", 7), (s.itemValue.ItemClass.GetItemName(), s.count));
    }

    [Fact]
    public void ACrateOnTheDeckLocksByTheMenuAndLetsOthersInByTheKeypadCode()
    {
        EntityVehicle v = TestGame.NewVehicle();
        TestGame.Player.SetPosition(v.position + new Vector3(-3.5f, 0f, -0.5f));
        TestGame.Hold("cntWoodWritableCrate");
        TestGame.AimAt(v, new Vector3(-2.5f, 0.8f, -1f));
        GameManager.RunFrames(2);
        // Placing on the deck goes through the game's block tool use action, not through a menu
        // pick. The frames around it let the aim settle before the use and let the placement land
        // after it.
        BlockToolSelection.Instance.ExecuteUseAction(new ItemInventoryData(TestGame.Player.inventory, 0), false, null);
        GameManager.RunFrames(2);
        // Aiming higher hits the placed crate itself rather than the deck cell under it.
        TestGame.AimAt(v, new Vector3(-2.5f, 1.2f, -1f));
        Assert.True(UseOpensLoot(v));
        // An unlocked crate offers no unlock command.
        Assert.False(TestGame.Pick(v, "mws_unlock"));
        Assert.True(TestGame.Pick(v, "mws_lock"));
        Assert.True(TestGame.Pick(v, "mws_code"));
        var pad = (XUiC_KeypadWindow)UI.xui.FindWindowGroupByName(XUiC_KeypadWindow.ID);
        // As owner, Enter stores the code's hash as the new code.
        Assert.True(pad.Enter("1234"));
        using (As("Local_other"))
        {
            TestGame.GM.Tooltips.Clear();
            Assert.False(UseOpensLoot(v));
            Assert.Equal(new[] { "Locked" }, TestGame.GM.Tooltips);
            Assert.False(TestGame.Pick(v, "mws_unlock"));
            Assert.True(TestGame.Pick(v, "mws_code"));
            // A wrong code leaves the crate shut for this user, and the code command stays on
            // offer.
            Assert.False(pad.Enter("1111"));
            Assert.False(UseOpensLoot(v));
            Assert.True(TestGame.Pick(v, "mws_code"));
            Assert.True(pad.Enter("1234"));
            Assert.True(UseOpensLoot(v));
            // Let in by the code, but neither unlocking nor taking it off is theirs.
            Assert.False(TestGame.Pick(v, "mws_code"));
            Assert.False(TestGame.Pick(v, "mws_unlock"));
            Assert.False(TestGame.Pick(v, "mws_remove"));
        }
        // Past the using block the owner is back, and only the owner's unlock and take-off
        // succeed. The deck crate is read back from slot 100.
        Assert.True(TestGame.Pick(v, "mws_unlock"));
        Assert.False(Stations.Of(v).Get(100).Crate.Lock.Locked);
        Assert.True(TestGame.Pick(v, "mws_remove"));
        // Taking the crate off returns exactly one crate to the bag, summed over every bag slot.
        Assert.Equal(1, TestGame.Player.bag.GetSlots().Sum(x => x.itemValue.ItemClass?.GetItemName() == "cntWoodWritableCrate" ? x.count : 0));
    }

    [Fact]
    public void TheLockRulesDecideByOwnerNoOwnerAndCode()
    {
        EntityVehicle v = WithCrate();
        CrateLock l = Stations.Of(v).Get(1).Crate.Lock;
        var owner = l.Owner;
        var other = new PlatformUserIdentifierAbs("Local_other");
        // The crate's owner is the player who installed it.
        Assert.Equal("Local_player1", owner.CombinedString);
        // With an owner: others may neither lock nor set a code; the owner may.
        Assert.False(l.Apply(CrateLock.OpLock, "", other));
        Assert.False(l.Apply(CrateLock.OpSetCode, "h", other));
        Assert.True(l.Apply(CrateLock.OpSetCode, "h", owner));
        Assert.True(l.Apply(CrateLock.OpLock, "", owner));
        // Locking a crate that is already locked answers false.
        Assert.False(l.Apply(CrateLock.OpLock, "", owner));
        // Each change is saved with the vehicle.
        Assert.Equal(Stations.Of(v).Get(1).Crate.Base64(), TestGame.Meta(v, "mws.slot1.te"));
        Assert.False(l.Apply(CrateLock.OpTryCode, "x", other));
        Assert.True(l.Apply(CrateLock.OpTryCode, "h", other));
        // A user already let in by this code is not let in again, so the same code now answers
        // false.
        Assert.False(l.Apply(CrateLock.OpTryCode, "h", other));
        Assert.False(l.Apply(CrateLock.OpUnlock, "", other));
        Assert.True(l.Apply(CrateLock.OpUnlock, "", owner));
        // Earlier the other user could not lock; being let in by the code is what allows it now.
        Assert.True(l.Apply(CrateLock.OpLock, "", other));
        // A new code lets go of those the old one let in.
        Assert.True(l.Apply(CrateLock.OpSetCode, "k", owner));
        Assert.False(l.IsUserAllowed(other));
        // No owner: anyone locks and unlocks, and nobody sets a code.
        l.Owner = null;
        Assert.True(l.Apply(CrateLock.OpUnlock, "", other));
        Assert.True(l.Apply(CrateLock.OpLock, "", other));
        Assert.False(l.Apply(CrateLock.OpSetCode, "z", other));
        Assert.True(Stations.Of(v).Get(1).Crate.MayTakeOff(other));
    }

    [Fact]
    public void TheCratesBytesCarryLockAndItemsAndADamagedSnapshotIsRefused()
    {
        EntityVehicle v = WithCrate();
        CrateTE c = Stations.Of(v).Get(1).Crate;
        c.Storage.UpdateSlot(23, new ItemStack(ItemClass.GetItem("resourceWood"), 5));
        c.Lock.Apply(CrateLock.OpSetCode, "h", c.Lock.Owner);
        c.Lock.Apply(CrateLock.OpTryCode, "h", new PlatformUserIdentifierAbs("Local_other"));
        c.Lock.Apply(CrateLock.OpLock, "", c.Lock.Owner);
        // Both parts are written so that each Load below can choose what to take from the same
        // bytes.
        byte[] all = c.Bytes(CrateTE.HasLock | CrateTE.HasItems);
        CrateTE d = Crates.Make(Stations.Of(v), 1, "cntWoodWritableCrate");
        // Items alone leave the lock as it was.
        Assert.True(d.Load(all, false));
        Assert.Equal(5, Crates.Items(d.Storage)[23].count);
        // A fresh crate starts unlocked, and a load without the lock part keeps it that way.
        Assert.False(d.Lock.Locked);
        Assert.True(d.Load(all, true));
        Assert.Equal((true, "h", "Local_player1"), (d.Lock.Locked, d.Lock.Hash, d.Lock.Owner.CombinedString));
        Assert.Equal(new[] { "Local_other" }, d.Lock.Users.Select(u => u.CombinedString));
        // Loading and writing again gives byte-for-byte the same snapshot.
        Assert.Equal(all, d.Bytes(CrateTE.HasLock | CrateTE.HasItems));
        CrateTE e = Crates.Make(Stations.Of(v), 1, "cntWoodWritableCrate");
        // Refused are three bytes cut from the end, a changed first byte, and a single byte on its
        // own.
        Assert.False(e.Load(all.Take(all.Length - 3).ToArray(), true));
        Assert.False(e.Load(new byte[] { 2 }.Concat(all.Skip(1)).ToArray(), true));
        Assert.False(e.Load(new byte[] { 1 }, true));
        e.LoadBase64("not base64!");
        // An unreadable save leaves the crate empty and writes a log line, with no exception.
        Assert.True(e.IsEmptyNow);
        Assert.Contains(Log.Lines, l => l.Contains("had an unreadable save"));
    }
}
