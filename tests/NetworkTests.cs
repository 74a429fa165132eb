// Client and dedicated server as two processes on a free loopback port: the example's --server
// role, and for the client either the example's --client role or this test assembly run as one
// (Main below), whose player plays one scenario through the network and throws where a result
// does not show on the client; the server's log shows the other side.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using MobileWorkstations;
using UnityEngine;
using Xunit;

public class NetworkTests
{
    /// <summary>
    /// The example dll's path is found by swapping tests/bin for example/bin in this directory, so
    /// both projects must build into matching output folders.
    /// </summary>
    static readonly string Here = AppContext.BaseDirectory;
    static readonly string Example = Here.Replace(Path.Combine("tests", "bin"), Path.Combine("example", "bin")) + "Example.dll";

    [Fact]
    public void TheExampleJoinsAServerAndInstallsAndUsesThroughIt()
    {
        // The example's own --client role plays the client here, and both processes' outputs are
        // checked.
        var (server, client) = Play(Example, "--client");
        Assert.Contains("Prompt: Press [E] to use Forge", client);
        Assert.Contains("Open windows: workstation_forge", client);
        Assert.Contains("dedicated server on", server);
        Assert.Contains("Player (Local_player1) joined as", server);
        Assert.Contains("forge bolted onto", server);
    }

    [Fact]
    public void CratesDecksAndBridgeWorkFromAClient()
    {
        // This assembly runs as the client, and "Crates" names the private static method below
        // that Main finds by reflection.
        var (server, client) = Play(typeof(NetworkTests).Assembly.Location, "Crates");
        // The client's whole output is the failure message, so a failed scenario shows its
        // exception.
        Assert.True(client.Contains("SCENARIO OK"), client);
        Assert.Contains("cntWoodWritableCrate taken off", server);
        Assert.Contains("forge placed on", server);
    }

    [Fact]
    public void YardActionsWorkFromAClient()
    {
        var (_, client) = Play(typeof(NetworkTests).Assembly.Location, "Yard");
        Assert.True(client.Contains("SCENARIO OK"), client);
    }

    [Fact]
    public void AStationIsUsedFromAClientAndCraftsOnTheServer()
    {
        var (server, client) = Play(typeof(NetworkTests).Assembly.Location, "Stations");
        Assert.True(client.Contains("SCENARIO OK"), client);
        Assert.Contains("forge bolted onto", server);
    }

    [Fact]
    public void APackageWhoseSizeIsPastTheReadLimitIsIgnored()
    {
        // Runs locally with no processes: an install package is packed and then changed before it
        // is unpacked.
        EntityVehicle v = TestGame.NewVehicle();
        TestGame.AimAt(v, new Vector3(-0.9f, 1.3f, -2.2f));
        byte[] b = NetPackageManager.Pack(NetPackageManager.GetPackage<NetPackageMobileWorkstation>().Setup(Net.OpInstall, v.entityId, 0, "forge", 0, null));
        // 16777217, one more than 2^24, is written over the last four bytes of the packed install
        // package in machine byte order. The package is then processed, and the log must report it
        // too big while mws.slot0 stays unset.
        BitConverter.GetBytes(16777217).CopyTo(b, b.Length - 4);
        NetPackageManager.Unpack(b, null).ProcessPackage(TestGame.World, TestGame.GM);
        Assert.Contains("bytes (op 0, vehicle " + v.entityId + ") was too big and is ignored", Log.Lines.Last());
        Assert.Null(TestGame.Meta(v, "mws.slot0"));
    }

    // ---- the two processes --------------------------------------------------------------

    static (string Server, string Client) Play(string _client, string _arg)
    {
        // The port is free when chosen and is then handed to the server on its command line.
        int port = FreePort();
        var so = new StringBuilder();
        var co = new StringBuilder();
        using Process s = Start(Example, "--server " + port + " --seconds 90", so);
        for (int i = 0; i < 300 && !Text(so).Contains("dedicated server on"); i++) { Thread.Sleep(100); }
        using Process c = Start(_client, _arg == "--client" ? "--client " + port : port + " " + _arg, co);
        // The client gets 60 s, and if it hangs its process tree is killed. The half-second pause
        // gives the server time to log the last requests before it is killed.
        bool done = c.WaitForExit(60000);
        if (!done) { c.Kill(true); }
        Thread.Sleep(500);
        s.Kill(true);
        // Both processes are waited on after the kill, so their output builders are complete
        // before they are read.
        s.WaitForExit();
        c.WaitForExit();
        return (Text(so), Text(co));
    }

    /// <summary>
    /// The output handlers append from other threads, so every read locks the same builder they
    /// lock.
    /// </summary>
    static string Text(StringBuilder _b) { lock (_b) { return _b.ToString(); } }

    static int FreePort()
    {
        // Port 0 asks the system for a free loopback port, and the listener is stopped at once so
        // that the server can bind the port itself.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    static Process Start(string _dll, string _args, StringBuilder _out)
    {
        // The dll path is quoted for dotnet, and stdout and stderr both go, line by line, into one
        // builder.
        var p = new Process { StartInfo = new ProcessStartInfo("dotnet", "\"" + _dll + "\" " + _args) { RedirectStandardOutput = true, RedirectStandardError = true } };
        // A null Data marks the end of a stream and is not appended.
        DataReceivedEventHandler keep = (_s, _e) => { if (_e.Data != null) { lock (_out) { _out.AppendLine(_e.Data); } } };
        p.OutputDataReceived += keep;
        p.ErrorDataReceived += keep;
        p.Start();
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        return p;
    }

    // ---- the client process: `dotnet Tests.dll PORT SCENARIO` ------------------------------

    static EntityVehicle V;
    static EntityPlayerLocal P => TestGame.Player;
    static LocalPlayerUI UI => LocalPlayerUI.GetUIForPlayer(P);

    public static int Main(string[] _args)
    {
        // The client builds its own game from the files beside this assembly, loads the vehicles
        // and the mod, and then connects to the port in _args[0].
        TestGame.GM = GameManager.StartGame(Path.Combine(Here, "GameConfig"));
        Vehicle.LoadXml(Path.Combine(Here, "vehicles.xml"));
        Mod.Load(Here);
        ConnectionManager.Instance.Connect(int.Parse(_args[0]), Platform.PlatformManager.InternalLocalUserIdentifier, "Client", new Vector3(40f, 0f, 40f));
        try
        {
            // Waits until the server has given the client its player, which every scenario acts
            // as.
            Until(() => TestGame.World.GetPrimaryPlayer() != null, "joined");
            TestGame.Player = TestGame.World.GetPrimaryPlayer();
            V = TestGame.World.Entities.list.OfType<EntityVehicle>().First();
            // Invoke wraps a scenario's exception, which is why the failure line prints the inner
            // exception when there is one.
            typeof(NetworkTests).GetMethod(_args[1], BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
            Console.WriteLine("SCENARIO OK");
            return 0;
        }
        catch (Exception e)
        {
            Console.WriteLine("SCENARIO FAILED " + (e.InnerException ?? e));
            return 1;
        }
    }

    // Runs frames in real time until the server's answer shows.
    static void Until(Func<bool> _shows, string _what, int _seconds = 5)
    {
        // Each pass runs one frame and sleeps 20 ms until the condition holds or _seconds pass.
        // The final assert checks once more, so a timeout fails with the label.
        for (var t = Stopwatch.StartNew(); !_shows() && t.Elapsed.TotalSeconds < _seconds;)
        {
            GameManager.RunFrames(1);
            Thread.Sleep(20);
        }
        Assert.True(_shows(), "not shown: " + _what);
    }

    static void Pick(string _command)
    {
        Assert.True(TestGame.Pick(V, _command), _command + " is not enabled");
    }

    /// <summary>
    /// Looks for the localized text of the key among the tooltips, not the key itself.
    /// </summary>
    static bool Tip(string _key) => TestGame.GM.Tooltips.Contains(Localization.Get(_key, false));

    /// <summary>
    /// True when the item is in either the bag or the toolbar.
    /// </summary>
    static bool Has(string _item) => P.bag.HasItem(ItemClass.GetItem(_item)) || P.inventory.HasItem(ItemClass.GetItem(_item));

    static ItemStack Stack(string _item, int _count) => new ItemStack(ItemClass.GetItem(_item), _count);

    // Install, use (the server's contents, changes go back, closing releases it), a refusal, and
    // the server crafting meanwhile with its flags and station syncs redrawn here.
    static void Stations()
    {
        // Joined far off: the server's copy of the player walks over with this one.
        P.SetPosition(new Vector3(8.2f, 0f, 7f));
        TestGame.Hold("forge");
        P.SetPosition(new Vector3(8.2f, 0f, 7f));
        TestGame.AimAt(V, new Vector3(-0.9f, 1.3f, -2.2f));
        Pick("mws_install");
        // m is the client's module for spot 0, which the server's replies update; Until polls its
        // fields.
        MobileWorkstations.Module m = MobileWorkstations.Stations.Of(V).Get(0);
        Until(() => m.Block == "forge" && m.Model != null, "installed");
        // Pressed twice: the server gives the window once and refuses the second, shown here.
        Pick("mws_use");
        // The second press comes while the window from the first is open.
        Pick("mws_use");
        Until(() => UI.windowManager.IsWindowOpen("workstation_forge") && Tip("mwsInUse"), "the window and the refusal");
        StationTE te = m.TE;
        // The fuel array is read, changed and assigned back, so the change goes through the Fuel
        // setter.
        ItemStack[] fuel = te.Fuel;
        fuel[0] = Stack("resourceWood", 2);
        te.Fuel = fuel;
        te.AddToQueue(CraftingManager.GetRecipe("resourceForgedIron"), 1);
        UI.windowManager.Close("workstation_forge");
        Until(() => m.Burning && m.Crafting, "burning");
        // No tool went in, so the synced flags hide the tools the new model first showed.
        Assert.DoesNotContain(m.Tools, _t => _t.gameObject.activeSelf);
        // What the server saved comes over as op 22 while the window is shut.
        Until(() => !m.Crafting && m.TE.Output.Any(_s => !_s.IsEmpty() && _s.itemValue.ItemClass.Name == "resourceForgedIron"), "crafted and synced", 20);
        Pick("mws_use");
        Until(() => UI.windowManager.IsWindowOpen("workstation_forge"), "the window again");
        Assert.Contains(m.TE.Output, s => !s.IsEmpty() && s.itemValue.ItemClass.Name == "resourceForgedIron");
        UI.windowManager.Close("workstation_forge");
    }

    // A crate: its state, the loot window, lock, code, unlock, a quiet open from Bridge, taking it
    // off; then a forge placed on the deck and taken from Bridge, each answered by the server.
    static void Crates()
    {
        TestGame.Hold("cntWoodWritableCrate");
        P.SetPosition(V.position + new Vector3(1.8f, 0f, -3.2f));
        TestGame.AimAt(V, new Vector3(0.9f, 1.3f, -2.2f));
        Pick("mws_install");
        MobileWorkstations.Module m = MobileWorkstations.Stations.Of(V).Get(1);
        // The crate exists only after the server answers, and the lock must name the local player
        // as its owner.
        Until(() => m.Crate != null && m.Crate.Lock.LocalPlayerIsOwner(), "the crate and its owner");
        Pick("mws_use");
        Until(() => UI.windowManager.IsWindowOpen(XUiC_LootWindowGroup.ID), "the loot window");
        var loot = (XUiC_LootWindowGroup)UI.xui.FindWindowGroupByName(XUiC_LootWindowGroup.ID);
        // Seven wood go into slot 0 here; the reopen later must show the same seven coming from
        // the server.
        loot.te.UpdateSlot(0, Stack("resourceWood", 7));
        UI.windowManager.Close(XUiC_LootWindowGroup.ID);
        Pick("mws_lock");
        Until(() => m.Crate.Lock.Locked, "locked");
        Pick("mws_code");
        Until(() => UI.windowManager.IsWindowOpen(XUiC_KeypadWindow.ID), "the keypad");
        ((XUiC_KeypadWindow)UI.xui.FindWindowGroupByName(XUiC_KeypadWindow.ID)).Enter("1234");
        Until(() => m.Crate.Lock.HasPassword(), "the code");
        Pick("mws_unlock");
        Until(() => !m.Crate.Lock.Locked, "unlocked");
        bool? answer = null;
        // OpenCrate's return is checked at once, while the answer reaches the callback only after
        // frames run; CloseCrate follows before the crate is used again.
        Assert.True(Bridge.OpenCrate(Bridge.Crate(V.entityId, 1), _b => answer = _b));
        Until(() => answer == true, "the quiet open");
        Bridge.CloseCrate(Bridge.Crate(V.entityId, 1));
        Pick("mws_use");
        Until(() => UI.windowManager.IsWindowOpen(XUiC_LootWindowGroup.ID) && loot.te.items[0].count == 7, "the crate's wood from the server");
        loot.te.UpdateSlot(0, new ItemStack());
        UI.windowManager.Close(XUiC_LootWindowGroup.ID);
        // Slot 0 of the toolbar is emptied before the crate comes off; Has then finds the returned
        // crate in the bag or the toolbar.
        TestGame.Player.inventory.SetItem(0, new ItemStack());
        Pick("mws_remove");
        Until(() => m.Crate == null && Has("cntWoodWritableCrate"), "the crate taken off");

        TestGame.Hold("forge");
        P.SetPosition(V.position + new Vector3(-4.5f, 0f, -0.5f));
        TestGame.AimAt(V, new Vector3(-2.5f, 0.8f, -1f));
        // Presses directly, after the same 13-frame wait that Play.Press uses.
        GameManager.RunFrames(13);
        BlockToolSelection.Instance.ExecuteUseAction(P.inventory.holdingItemData, false, P.playerInput);
        // The first deck piece is looked up as index 100.
        Until(() => MobileWorkstations.Stations.Of(V).Get(100).Block == "forge", "the forge on the deck");
        answer = null;
        Assert.True(Bridge.TakeStation(Bridge.Station(V.entityId, 100), _b => answer = _b));
        Until(() => answer == true, "the take");
        Bridge.ReleaseStation(Bridge.Station(V.entityId, 100));
    }

    static void AimYard(int _spot)
    {
        YardSpot s = YardSpec.For(V).Spots[_spot];
        // Each spot's At is in vehicle space; the player stands offset from it by (1, -0.8, 2.6)
        // and aims 0.3 above it.
        P.SetPosition(V.ModelTransform.TransformPoint(s.At + new Vector3(1f, -0.8f, 2.6f)));
        TestGame.AimAt(V, s.At + new Vector3(0f, 0.3f, 0f));
    }

    // Each yard action goes to the server and its yard state comes back: plot, seed, pulling the
    // seedling, a solar cell and the bank taken back, bedroll, and the dew collector's window.
    static void Yard()
    {
        YardModule[] m = MobileWorkstations.Yard.Of(V).M;
        AimYard(0);
        TestGame.Hold("farmPlotBlock");
        Pick("mws_yard");
        Until(() => m[0].Item == "farmPlotBlock", "the plot");
        TestGame.Hold("plantedCorn1");
        Pick("mws_yard");
        Until(() => m[0].Crop != "", "the seed");
        Pick("mws_yard_take");
        Until(() => m[0].Crop == "", "the seedling pulled");
        TestGame.Hold("plantedMushroom1");
        Pick("mws_yard");
        // The mushroom must grow, so this waits up to 15 s for the yard's action on spot 0 to read
        // "harvest".
        Until(() => m[0].Crop != "" && MobileWorkstations.Yard.Of(V).Action(P, 0, out _) == "harvest", "the crop grown", 15);
        Pick("mws_yard");
        Until(() => Has("foodCropMushrooms"), "the harvest");
        AimYard(1);
        TestGame.Hold("solarbank");
        Pick("mws_yard");
        Until(() => m[1].Item == "solarbank", "the solar bank");
        TestGame.Hold("solarCell");
        Pick("mws_yard");
        Until(() => m[1].Cells.Count == 1, "the cell");
        Pick("mws_yard_take");
        Until(() => m[1].Cells.Count == 0 && Has("solarCell"), "the cell given back");
        Pick("mws_yard_take");
        Until(() => m[1].Item == "" && Has("solarbank"), "the solar bank given back");
        AimYard(2);
        TestGame.Hold("bedroll");
        Pick("mws_yard");
        // The player's saved bedroll position must equal the block position of spot 2's spawn
        // point.
        Until(() => m[2].Item == "bedroll" && TestGame.GM.GetPersistentPlayerList().GetPlayerDataFromEntityID(P.entityId).BedrollPos.Equals(World.worldToBlockPos(MobileWorkstations.Yard.Of(V).SpawnWorld(2, out _))), "the bedroll and its spawn");
        AimYard(3);
        TestGame.Hold("cntDewCollector");
        Pick("mws_yard");
        Until(() => m[3].Item == "cntDewCollector", "the dew collector");
        Pick("mws_yard");
        Until(() => UI.windowManager.IsWindowOpen(XUiC_DewCollectorWindowGroup.ID), "the dew window");
        UI.windowManager.Close(XUiC_DewCollectorWindowGroup.ID);
    }
}
