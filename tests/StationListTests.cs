// The station list (Alt+F while riding) and joined vehicles: a trailer of the test's own, with
// three spots front to back, is joined to the flatbed by a RegisterJoined provider.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MobileWorkstations;
using UnityEngine;
using Xunit;

public class StationListTests
{
    /// <summary>
    /// One joined group for every test; Pack returns it whatever vehicle is asked about, so Join
    /// alone decides the whole group.
    /// </summary>
    static readonly List<EntityVehicle> pack = new List<EntityVehicle>();
    static IList<EntityVehicle> Pack(EntityVehicle _v) => pack;
    static LocalPlayerUI UI => LocalPlayerUI.GetUIForPlayer(TestGame.Player);
    static XUiC_MwsStationList List => XUiC_MwsStationList.Current;

    // Joins the vehicles (none: each stands alone); the player rides the first.
    static void Join(params EntityVehicle[] _vs)
    {
        // Windows left from an earlier step are closed first, so each join starts with nothing
        // open.
        CloseAll();
        Stations.RegisterJoined(Pack);
        pack.Clear();
        pack.AddRange(_vs);
        // The player rides the first vehicle, which the list title names; with no vehicles the
        // player is attached to null.
        TestGame.Player.AttachTo(_vs.Length > 0 ? _vs[0] : null);
    }

    static EntityVehicle Trailer()
    {
        // The trailer definition is written to a temp file and loaded as vehicle XML; its three
        // slots run front (z 2), middle (z 0) and back (z -2), and left to right in x.
        string f = Path.Combine(Path.GetTempPath(), "mwsTrailer.xml");
        File.WriteAllText(f, "<vehicles><vehicle name=\"vehicleMwsTrailer\"><property class=\"workstations\">"
            + "<property name=\"slot0\" value=\"-0.9, 0.8, 2, 0\"/><property name=\"slot1\" value=\"0, 0.8, 0, 0\"/>"
            + "<property name=\"slot2\" value=\"0.9, 0.8, -2, 0\"/></property></vehicle></vehicles>");
        Vehicle.LoadXml(f);
        // The display name Trailer is what the place labels show.
        Localization.Entries["vehicleMwsTrailer"] = "Trailer";
        // Spawned 30 ahead of the player on z, with the flatbed item as its vehicle item.
        EntityVehicle t = TestGame.World.SpawnVehicle("vehicleMwsTrailer", TestGame.Player.position + new Vector3(0f, 0f, 30f), 0f, ItemClass.GetItem("vehicleMwsFlatbed"));
        // Kept out of the list of vehicles with spots, which other tests read.
        Vehicle.PropertyMap.Remove("vehicleMwsTrailer");
        return t;
    }

    // Walks up to the spot at x, z of the vehicle and installs the block from its menu.
    static Module Install(EntityVehicle _v, float _x, float _z, string _block)
    {
        // The player stands 2.5 out on the side the spot is on, level with its z, before aiming at
        // it from there.
        TestGame.Player.SetPosition(_v.position + new Vector3(_x < 0 ? -2.5f : 2.5f, 0f, _z));
        TestGame.Hold(_block);
        TestGame.AimAt(_v, new Vector3(_x, 1.3f, _z));
        Assert.True(TestGame.Pick(_v, "mws_install"), _block);
        Host h = Stations.Of(_v);
        // The newest module with that block is returned, which matters when one vehicle holds the
        // same block more than once.
        return h.Modules.Last(m => m.Block == _block);
    }

    static EntityVehicle Flatbed()
    {
        EntityVehicle v = TestGame.NewVehicle();
        Install(v, -0.9f, -2.2f, "forge");
        Install(v, 0.9f, -2.2f, "workbench");
        return v;
    }

    /// <summary>
    /// Keys are held for exactly one frame and then released, after which the game runs _frames
    /// more; AltF(0) therefore checks the state right after the release frame.
    /// </summary>
    static void Keys(int _frames, params KeyCode[] _keys)
    {
        foreach (KeyCode k in _keys) Input.SetKey(k, true);
        GameManager.RunFrames(1);
        foreach (KeyCode k in _keys) Input.SetKey(k, false);
        GameManager.RunFrames(_frames);
    }

    static void AltF(int _frames = 1) => Keys(_frames, KeyCode.LeftAlt, KeyCode.F);

    /// <summary>
    /// Only visible rows count, so a short last page gives fewer entries than the nine of a full
    /// page.
    /// </summary>
    static string[] Rows(string _binding) =>
        List.Rows.Where(r => r.ViewComponent.IsVisible).Select(r => r.GetBinding(_binding)).ToArray();

    static string Open() => string.Join(",", UI.windowManager.OpenWindows());

    static void CloseAll()
    {
        foreach (string w in UI.windowManager.OpenWindows()) UI.windowManager.Close(w);
    }

    [Fact]
    public void AltFListsTheJoinedVehiclesStationsWithPlaceAndStatus()
    {
        EntityVehicle v = Flatbed();
        EntityVehicle t = Trailer();
        Install(t, -0.9f, 2f, "chemistryStation");
        StationTE fire = Install(t, 0f, 0f, "campfire").TE;
        StationTE forge = Install(t, 0.9f, -2f, "forge").TE;
        // The flatbed's forge crafts two forged iron on a log; the campfire only burns; the
        // trailer's forge holds three made; a client's player Bob uses the workbench.
        StationTE craft = Stations.Of(v).Get(0).TE;
        craft.Fuel[0] = new ItemStack(ItemClass.GetItem("resourceWood"), 1);
        craft.AddToQueue(CraftingManager.GetRecipe("resourceForgedIron"), 2);
        fire.Fuel[0] = new ItemStack(ItemClass.GetItem("resourceWood"), 2);
        fire.IsBurning = true;
        forge.Output[0] = new ItemStack(ItemClass.GetItem("resourceForgedIron"), 3);
        EntityPlayer bob = TestGame.World.SpawnRemotePlayer(v.position + Vector3.right * 3f, new PlatformUserIdentifierAbs("Bob1"), "Bob");
        var bobs = new ClientInfo { entityId = bob.entityId };
        ConnectionManager.Instance.Clients.List.Add(bobs);
        // Bob's client sends an open request for slot 1 of the flatbed, the workbench, which the
        // list then shows as in use by Bob.
        ConnectionManager.Instance.Receive(NetPackageManager.Pack(new NetPackageMobileWorkstation().Setup(Net.OpOpen, v.entityId, 1, "", 0, null)), bobs);
        Join(v, t);
        // Two ticks at least: the first only starts the station's clock.
        GameManager.RunFrames(45);
        AltF();
        // Bob's client is taken off the list only after the list has been drawn.
        ConnectionManager.Instance.Clients.List.Remove(bobs);
        Assert.Equal("mwsStationList", Open());
        Assert.False(v.HeadlightOn);
        Assert.Equal("Stations on the Flatbed", List.GetBinding("title"));
        // Rows go flatbed first, then trailer, each in slot order: 2 + 3 stations give five
        // numbered rows.
        Assert.Equal(new[] { "1", "2", "3", "4", "5" }, Rows("num"));
        Assert.Equal(new[] { "Forge", "Workbench", "Chemistry Station", "Campfire", "Forge" }, Rows("name"));
        // With two vehicles, each place starts with the vehicle's name; the trailer's x and z give
        // Left/Middle/Right and Front/Back.
        Assert.Equal(new[] { "Flatbed · Left", "Flatbed · Right", "Trailer · Left, Front", "Trailer · Middle", "Trailer · Right, Back" }, Rows("where"));
        // The times are matched by pattern, so the last digit may vary.
        Assert.Matches(@"^Crafting resourceForgedIron x2 · 0:1\d · Fuel 0:2\d\|In use by Bob\|Idle\|Burning · Fuel (0:5\d|1:00)\|3 ready$", string.Join("|", Rows("status")));
        // The two busy rows share one color, and the idle chemistry station has another.
        Assert.Equal(new[] { "240,165,60,255", "240,165,60,255", "170,170,170,255" }, Rows("statuscolor").Take(3));
        CloseAll();

        // RiderKey steps through the carried stations of both vehicles and wraps round.
        var opened = new List<StationTE>();
        // Six presses over five stations: the sixth wraps back to the flatbed forge.
        for (int i = 0; i < 6; i++)
        {
            Stations.RiderKey(TestGame.Player, true);
            GameManager.RunFrames(3);
            Stations.OpenStationWindow(UI, out StationTE te);
            opened.Add(te);
            CloseAll();
        }
        // The workbench, still held by Bob's open request, gives no station window; that is why
        // null comes second and the busy tooltip is asserted.
        Assert.Equal(new[] { craft, null, Stations.Of(t).Get(0).TE, fire, forge, craft }, opened);
        Assert.Contains("Someone is using it", TestGame.GM.Tooltips);
        TestGame.Player.Detach();
        TestGame.World.Unload(bob);
    }

    [Fact]
    public void NumberKeysClicksAndHoverWorkTheRowsAndTheListClosesAsItShould()
    {
        EntityVehicle v = Flatbed();
        Join(v);
        AltF();
        // One vehicle carries them all: no vehicle name in the place.
        Assert.Equal(new[] { "Left", "Right" }, Rows("where"));
        // Hovering the second row shows the pinpoint box at slot 1, that row's spot.
        List.Rows[1].OnHovered(true);
        Assert.True(Pinpoint.Showing(out int slot) && slot == 1);
        Transform box = (v.ModelTransform.Find("Mesh") ?? v.ModelTransform).Find("MobileWorkstationsPinpoint");
        Vector3 spot = v.ModelTransform.TransformPoint(new Vector3(0.9f, 0.8f, -2.2f));
        // The box must sit over the spot within 0.01 in x and z, and above it in height.
        Assert.True(Mathf.Abs(box.position.x - spot.x) < 0.01f && Mathf.Abs(box.position.z - spot.z) < 0.01f && box.position.y > spot.y);
        List.Rows[1].OnHovered(false);
        Assert.False(Pinpoint.Showing(out _));

        // Number key 2 picks the second row and opens the workbench window directly.
        Keys(3, KeyCode.Alpha2);
        Assert.Equal("workstation_workbench", Open());
        // Alt+F over an open station window closes it; the list follows two frames later.
        AltF(0);
        Assert.Equal("", Open());
        GameManager.RunFrames(2);
        Assert.Equal("mwsStationList", Open());
        // A press on the first row opens the forge, just as a number key does.
        List.Rows[0].Press();
        GameManager.RunFrames(3);
        Assert.Equal("workstation_forge", Open());
        CloseAll();

        AltF();
        // A second Alt+F while the list is up closes it again.
        AltF();
        Assert.Equal("", Open());
        AltF();
        // Moving off, the driver's pick is refused and the list closes.
        v.vehicleRB.velocity = Vector3.forward * 3f;
        Keys(3, KeyCode.Keypad1);
        Assert.Equal("", Open());
        Assert.Equal("Stop the vehicle first", TestGame.GM.Tooltips.Last());
        v.vehicleRB.velocity = Vector3.zero;
        AltF();
        TestGame.Player.Detach();
        GameManager.RunFrames(1);
        Assert.Equal("", Open());
    }

    [Fact]
    public void ALoneStationOpensAtOnceAndOnlyAMovingDriverIsStopped()
    {
        EntityVehicle v = TestGame.NewVehicle();
        Install(v, -0.9f, -2.2f, "forge");
        Join(v);
        v.vehicleRB.velocity = Vector3.forward * 3f;
        // Both ways in, Alt+F and RiderKey, are refused for the moving driver, so the tooltip
        // appears twice.
        AltF(3);
        Stations.RiderKey(TestGame.Player);
        GameManager.RunFrames(3);
        Assert.Equal("", Open());
        Assert.Equal(new[] { "Stop the vehicle first", "Stop the vehicle first" }, TestGame.GM.Tooltips);
        // A passenger is not held up, and the lone station opens without the list.
        EntityPlayer bob = TestGame.World.SpawnRemotePlayer(v.position, new PlatformUserIdentifierAbs("Bob2"), "Bob");
        TestGame.Player.Detach();
        // Bob attaches first and takes the vehicle, so the player who attaches after him is the
        // passenger.
        bob.AttachTo(v);
        TestGame.Player.AttachTo(v);
        AltF(3);
        // The vehicle is still moving at 3, yet the passenger's Alt+F opens the lone forge without
        // the list.
        Assert.Equal("workstation_forge", Open());
        CloseAll();
        bob.Detach();
        TestGame.World.Unload(bob);
        TestGame.Player.Detach();
        v.vehicleRB.velocity = Vector3.zero;
    }

    [Fact]
    public void TheScrollPagesPastNineRows()
    {
        // The flatbed's two stations plus three trailers of three give eleven, more than one page
        // of nine.
        EntityVehicle v = Flatbed();
        var all = new List<EntityVehicle> { v };
        for (int i = 0; i < 3; i++)
        {
            EntityVehicle t = Trailer();
            Install(t, -0.9f, 2f, "chemistryStation");
            Install(t, 0f, 0f, "campfire");
            Install(t, 0.9f, -2f, "forge");
            all.Add(t);
        }
        Join(all.ToArray());
        AltF();
        Assert.Equal(Enumerable.Range(1, 9).Select(n => n.ToString()), Rows("num"));
        List.Rows[1].OnHovered(true);
        XUiController body = List.GetChildById("rows");
        // Two scroll steps down end on the last page, holding stations ten and eleven numbered 1
        // and 2; the single step further on reaches the same page, so the second step does not go
        // past it.
        body.Scroll(-1f);
        body.Scroll(-1f);
        GameManager.RunFrames(1);
        Assert.Equal(new[] { "1", "2" }, Rows("num"));
        Assert.Equal(new[] { "Trailer · Middle", "Trailer · Right, Back" }, Rows("where"));
        // The hovered row now holds the eleventh station: the box moved to its spot.
        Assert.True(Pinpoint.Showing(out int slot) && slot == 2);
        // Scrolling up returns to the full first page.
        body.Scroll(1f);
        GameManager.RunFrames(1);
        Assert.Equal(9, Rows("num").Length);
        body.Scroll(-1f);
        // Back on the last page, key 2 picks the eleventh station, slot 2 of the last trailer.
        Keys(3, KeyCode.Alpha2);
        Stations.OpenStationWindow(UI, out StationTE te);
        Assert.Same(Stations.Of(all[3]).Get(2).TE, te);
        CloseAll();
        TestGame.Player.Detach();
    }
}
