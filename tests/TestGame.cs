// One game for all tests, started as the example starts it: the game's Config, the example
// vehicle, the mod loaded from its folder, one local player. Each test takes a vehicle of its own.
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class TestGame
{
    public static GameManager GM;
    public static EntityPlayerLocal Player;
    private static float nextX = 100f;

    public static World World => GM.World;

    public static void Start()
    {
        if (GM != null)
        {
            return;
        }
        string here = AppContext.BaseDirectory;
        GM = GameManager.StartGame(Path.Combine(here, "GameConfig"));
        Vehicle.LoadXml(Path.Combine(here, "vehicles.xml"));
        Mod.Load(here);
        Player = World.SpawnLocalPlayer(Vector3.zero, Platform.PlatformManager.InternalLocalUserIdentifier, "Tester");
        // Past the once-a-world notice, which waits six seconds after the spawn.
        GameManager.RunFrames(130);
    }

    // A new example vehicle of its own, with the player standing off its left side, hands empty.
    public static EntityVehicle NewVehicle()
    {
        Start();
        nextX += 50f;
        EntityVehicle v = World.SpawnVehicle("vehicleMwsFlatbed", new Vector3(nextX, 0f, 0f), 0f);
        Player.Detach();
        Player.SetPosition(new Vector3(nextX - 1.8f, 0f, -3.2f));
        Player.bag.SetSlots(new ItemStack[Player.bag.GetSlots().Length].Select(_ => new ItemStack()).ToArray());
        Player.inventory.SetSlots(new ItemStack[Player.inventory.GetSlots().Length].Select(_ => new ItemStack()).ToArray());
        GM.Tooltips.Clear();
        // Past the place press's shared 0.6 s cooldown left by an earlier test.
        GameManager.RunFrames(13);
        return v;
    }

    public static void Hold(string _item, int _count = 1)
    {
        Player.inventory.SetItem(0, new ItemStack(ItemClass.GetItem(_item), _count));
        Player.inventory.SetHoldingItemIdx(0);
    }

    // Aims the player at a point given in the vehicle's own space.
    public static void AimAt(EntityVehicle _v, Vector3 _local)
    {
        Player.LookAt(_v.ModelTransform.TransformPoint(_local) + Origin.position);
        GameManager.RunFrames(1);
    }

    // Opens the vehicle's menu and picks a command; false when it is not enabled.
    public static bool Pick(EntityVehicle _v, string _command)
    {
        _v.UpdateActivationCommands(Player);
        EntityActivationCommand c = _v.GetActivationCommands().FirstOrDefault(x => x.commandId == _command);
        if (!c.enabled)
        {
            return false;
        }
        _v.OnEntityActivated(c, Player);
        GameManager.RunFrames(2);
        return true;
    }

    // How many of an item the player has, bag and toolbelt together.
    public static int Count(string _item)
    {
        return Player.bag.GetItemCount(ItemClass.GetItem(_item)) + Player.inventory.GetItemCount(ItemClass.GetItem(_item));
    }

    public static string Meta(EntityVehicle _v, string _key)
    {
        return _v.GetVehicle().itemValue.TryGetMetadata(_key, out string s) ? s : null;
    }
}
