// The host's part, as the game does it: load the mod from its build output, spawn the example
// vehicle and a player beside it, run frames, and as that player aim at spot 0, install the
// forge from the vehicle's menu and use it. Prints the prompt, the log and the saved mws. keys.
// --server PORT [--seconds N] runs the world as a dedicated server on 127.0.0.1 (until killed, or
// for N seconds); --client PORT joins it and does the same steps with the server's vehicle.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;

public static class Program
{
    private static bool networked;

    public static int Main(string[] _args)
    {
        string here = AppContext.BaseDirectory;
        string modFolder = typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "ModFolder").Value;
        int server = Arg(_args, "--server"), client = Arg(_args, "--client");
        networked = server > 0 || client > 0;
        GameManager gm = GameManager.StartGame(Path.Combine(here, "GameConfig"), server > 0);
        Vehicle.LoadXml(Path.Combine(here, "vehicles.xml"));
        Mod.Load(modFolder);
        World world = gm.World;

        EntityVehicle v = client > 0 ? null : world.SpawnVehicle("vehicleMwsFlatbed", new Vector3(10f, 0f, 10f), 0f);
        if (server > 0)
        {
            ConnectionManager.Instance.Listen(server);
            int seconds = Arg(_args, "--seconds");
            for (var t = System.Diagnostics.Stopwatch.StartNew(); seconds <= 0 || t.Elapsed.TotalSeconds < seconds;)
            {
                Frames(1);
            }
            return 0;
        }
        Vector3 at0 = new Vector3(8.2f, 0f, 7f);
        if (client > 0)
        {
            ConnectionManager.Instance.Connect(client, Platform.PlatformManager.InternalLocalUserIdentifier, "Player", at0);
            for (int i = 0; i < 200 && world.GetPrimaryPlayer() == null; i++)
            {
                Frames(1);
            }
            v = world.Entities.list.OfType<EntityVehicle>().First();
        }
        EntityPlayerLocal p = world.GetPrimaryPlayer() ?? world.SpawnLocalPlayer(at0, Platform.PlatformManager.InternalLocalUserIdentifier, "Player");
        p.bag.AddItem(new ItemStack(ItemClass.GetItem("cntWoodWritableCrate"), 1));
        p.inventory.SetItem(0, new ItemStack(ItemClass.GetItem("forge"), 1));
        p.inventory.SetHoldingItemIdx(0);
        Frames(3);

        // Spot 0 as the vehicle XML gives it, a little above its base, in the world.
        float[] at = Vehicle.PropertyMap["vehicleMwsFlatbed"].Classes["workstations"].Values["slot0"]
            .Split('|')[0].Split(',').Select(s => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        p.LookAt(v.ModelTransform.TransformPoint(new Vector3(at[0], at[1] + 0.5f, at[2])));
        Frames(1);
        Console.WriteLine("Prompt: " + v.GetActivationText());

        Pick(v, p, "mws_install");
        Frames(3);
        Console.WriteLine("Prompt: " + v.GetActivationText());
        Pick(v, p, "mws_use");
        Frames(3);
        Console.WriteLine("Open windows: " + string.Join(", ", LocalPlayerUI.GetUIForPlayer(p).windowManager.OpenWindows()));

        Console.WriteLine("Saved keys of " + v + ":");
        foreach (var kv in (v.GetVehicle().itemValue.Metadata ?? new System.Collections.Generic.Dictionary<string, TypedMetadataValue>()).Where(k => k.Key.StartsWith("mws.")).OrderBy(k => k.Key))
        {
            Console.WriteLine("  " + kv.Key + " = " + kv.Value);
        }
        return 0;
    }

    private static int Arg(string[] _args, string _flag)
    {
        int i = Array.IndexOf(_args, _flag);
        return i >= 0 && i + 1 < _args.Length ? int.Parse(_args[i + 1]) : 0;
    }

    // Frames; over the network each takes its time, so the other side's answers come in.
    private static void Frames(int _count)
    {
        for (int i = 0; i < _count * (networked ? 10 : 1); i++)
        {
            GameManager.RunFrames(1);
            Thread.Sleep(networked ? 20 : 0);
        }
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
