// The host's part, as the game does it: load the mod from its build output, spawn the example
// vehicle and a player beside it, run frames, and as that player aim at spot 0, install the
// forge from the vehicle's menu and use it. Prints the prompt, the log and the saved mws. keys.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

public static class Program
{
    public static int Main(string[] _args)
    {
        string here = AppContext.BaseDirectory;
        string modFolder = typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "ModFolder").Value;
        GameManager gm = GameManager.StartGame(Path.Combine(here, "GameConfig"));
        Vehicle.LoadXml(Path.Combine(here, "vehicles.xml"));
        Mod.Load(modFolder);
        World world = gm.World;

        EntityVehicle v = world.SpawnVehicle("vehicleMwsFlatbed", new Vector3(10f, 0f, 10f), 0f);
        EntityPlayerLocal p = world.SpawnLocalPlayer(new Vector3(8.2f, 0f, 7f), Platform.PlatformManager.InternalLocalUserIdentifier, "Player");
        p.bag.AddItem(new ItemStack(ItemClass.GetItem("cntWoodWritableCrate"), 1));
        p.inventory.SetItem(0, new ItemStack(ItemClass.GetItem("forge"), 1));
        p.inventory.SetHoldingItemIdx(0);
        GameManager.RunFrames(3);

        // Spot 0 as the vehicle XML gives it, a little above its base, in the world.
        float[] at = Vehicle.PropertyMap["vehicleMwsFlatbed"].Classes["workstations"].Values["slot0"]
            .Split('|')[0].Split(',').Select(s => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        p.LookAt(v.ModelTransform.TransformPoint(new Vector3(at[0], at[1] + 0.5f, at[2])));
        GameManager.RunFrames(1);
        Console.WriteLine("Prompt: " + v.GetActivationText());

        Pick(v, p, "mws_install");
        GameManager.RunFrames(3);
        Console.WriteLine("Prompt: " + v.GetActivationText());
        Pick(v, p, "mws_use");
        GameManager.RunFrames(3);
        Console.WriteLine("Open windows: " + string.Join(", ", LocalPlayerUI.GetUIForPlayer(p).windowManager.OpenWindows()));

        Console.WriteLine("Saved keys of " + v + ":");
        foreach (var kv in v.GetVehicle().itemValue.Metadata.Where(k => k.Key.StartsWith("mws.")).OrderBy(k => k.Key))
        {
            Console.WriteLine("  " + kv.Key + " = " + kv.Value);
        }
        return 0;
    }

    // The player opens the vehicle's menu and picks a command, when it is enabled for the aim.
    private static void Pick(EntityVehicle _v, EntityPlayerLocal _p, string _command)
    {
        _v.UpdateActivationCommands(_p);
        EntityActivationCommand c = _v.GetActivationCommands().First(x => x.commandId == _command);
        Console.WriteLine("Menu: " + _command + (c.enabled ? " picked" : " is not enabled"));
        if (c.enabled)
        {
            _v.OnEntityActivated(c, _p);
        }
    }
}
