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
    static readonly string Here = AppContext.BaseDirectory;
    static readonly string Example = Here.Replace(Path.Combine("tests", "bin"), Path.Combine("example", "bin")) + "Example.dll";

    [Fact]
    public void TheExampleJoinsAServerAndInstallsAndUsesThroughIt()
    {
        var (server, client) = Play(Example, "--client");
        Assert.Contains("Prompt: Press [E] to use Forge", client);
        Assert.Contains("Open windows: workstation_forge", client);
        Assert.Contains("dedicated server on", server);
        Assert.Contains("Player (Local_player1) joined as", server);
        Assert.Contains("forge bolted onto", server);
        // Nothing is drawn, noticed or pressed on the dedicated server.
        Assert.DoesNotContain("station spots on", server);
    }

    [Fact]
    public void AStationIsUsedFromAClientAndCraftsOnTheServer()
    {
        var (server, client) = Play(typeof(NetworkTests).Assembly.Location, "Stations");
        Assert.Contains("SCENARIO OK", client);
        Assert.Contains("forge bolted onto", server);
    }

    // ---- the two processes --------------------------------------------------------------

    static (string Server, string Client) Play(string _client, string _arg)
    {
        int port = FreePort();
        var so = new StringBuilder();
        var co = new StringBuilder();
        using Process s = Start(Example, "--server " + port + " --seconds 90", so);
        for (int i = 0; i < 300 && !Text(so).Contains("dedicated server on"); i++) { Thread.Sleep(100); }
        using Process c = Start(_client, _arg == "--client" ? "--client " + port : port + " " + _arg, co);
        bool done = c.WaitForExit(60000);
        if (!done) { c.Kill(true); }
        Thread.Sleep(500);
        s.Kill(true);
        s.WaitForExit();
        c.WaitForExit();
        return (Text(so), Text(co));
    }

    static string Text(StringBuilder _b) { lock (_b) { return _b.ToString(); } }

    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    static Process Start(string _dll, string _args, StringBuilder _out)
    {
        var p = new Process { StartInfo = new ProcessStartInfo("dotnet", "\"" + _dll + "\" " + _args) { RedirectStandardOutput = true, RedirectStandardError = true } };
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
        TestGame.GM = GameManager.StartGame(Path.Combine(Here, "GameConfig"));
        Vehicle.LoadXml(Path.Combine(Here, "vehicles.xml"));
        Mod.Load(Here);
        ConnectionManager.Instance.Connect(int.Parse(_args[0]), Platform.PlatformManager.InternalLocalUserIdentifier, "Client", new Vector3(8.2f, 0f, 7f));
        try
        {
            Until(() => TestGame.World.GetPrimaryPlayer() != null, "joined");
            TestGame.Player = TestGame.World.GetPrimaryPlayer();
            V = TestGame.World.Entities.list.OfType<EntityVehicle>().First();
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

    static bool Tip(string _key) => TestGame.GM.Tooltips.Contains(Localization.Get(_key, false));

    static ItemStack Stack(string _item, int _count) => new ItemStack(ItemClass.GetItem(_item), _count);

    // Install, use (the server's contents, changes go back, closing releases it), a refusal, and
    // the server crafting meanwhile with its flags and station syncs redrawn here.
    static void Stations()
    {
        TestGame.Hold("forge");
        P.SetPosition(new Vector3(8.2f, 0f, 7f));
        TestGame.AimAt(V, new Vector3(-0.9f, 1.3f, -2.2f));
        Pick("mws_install");
        MobileWorkstations.Module m = MobileWorkstations.Stations.Of(V).Get(0);
        Until(() => m.Block == "forge" && m.Model != null, "installed");
        // Pressed twice: the server gives the window once and refuses the second, shown here.
        Pick("mws_use");
        Pick("mws_use");
        Until(() => UI.windowManager.IsWindowOpen("workstation_forge") && Tip("mwsInUse"), "the window and the refusal");
        StationTE te = m.TE;
        ItemStack[] fuel = te.Fuel;
        fuel[0] = Stack("resourceWood", 2);
        te.Fuel = fuel;
        te.AddToQueue(CraftingManager.GetRecipe("resourceForgedIron"), 1);
        UI.windowManager.Close("workstation_forge");
        Until(() => m.Burning && m.Crafting, "burning");
        Until(() => !m.Crafting, "crafted", 15);
        Pick("mws_use");
        Until(() => UI.windowManager.IsWindowOpen("workstation_forge"), "the window again");
        Assert.Contains(m.TE.Output, s => !s.IsEmpty() && s.itemValue.ItemClass.Name == "resourceForgedIron");
        UI.windowManager.Close("workstation_forge");
    }
}
