// Decks as a player uses them: the ghost over the deck, turning the held item, placing on a cell,
// stacking crates, and every reason a place is refused; then the rules they rest on.
using System.IO;
using System.Linq;
using MobileWorkstations;
using UnityEngine;
using Xunit;

public class DeckTests
{
    private static EntityPlayerLocal P => Play.P;

    // The ghost under the vehicle (it is on layer 2) and its tint.
    private static Transform Ghost(EntityVehicle _v) => _v.ModelTransform.GetComponentsInChildren<Transform>().SingleOrDefault(t => t.name.StartsWith("MobileWorkstation_") && t.gameObject.layer == 2);
    /// <summary>
    /// Renderer.material gives the renderer its own copy of the material. That copy is what the
    /// stale-material check later in the first test looks for.
    /// </summary>
    private static Color Tint(EntityVehicle _v) => Ghost(_v).GetComponentsInChildren<Renderer>().Single().material.color;
    /// <summary>
    /// True while any renderer of the game's own block preview is shown. Aiming at a deck hides it
    /// in favour of the mod's ghost.
    /// </summary>
    private static bool GamePreview => P.GetComponent<RenderDisplacedCube>().transformBlockPreview.GetComponentsInChildren<Renderer>().Any(r => r.enabled);

    [Fact]
    public void ACrateStacksOnACrateAndAStationGoesOnTheCellUnderTheGhostTurnedAsHeld()
    {
        EntityVehicle v = Play.Vehicle();
        TestGame.Hold("cntWoodWritableCrate", 3);
        // Aiming far off the deck shows the game's preview, so the next assertions can see the
        // deck ghost take its place.
        TestGame.AimAt(v, new Vector3(-9f, 1f, -1f));
        Assert.True(GamePreview);
        Play.Deck(v, 0.5f, 0.5f);
        Assert.False(GamePreview);
        Play.Press();
        Play.Press(0);
        // After that press nothing is stacked at slot 101; the next press puts the second crate
        // there.
        Assert.Null(TestGame.Meta(v, "mws.slot101"));
        Play.Press();
        // The positions read as deck, x, z, turn and an optional height. The second crate sits at
        // height 1 on the first crate's cell, and one of the three crates stays in hand.
        Assert.Equal("0,0,0,0", TestGame.Meta(v, "mws.slot100.at"));
        Assert.Equal("0,0,0,0,1", TestGame.Meta(v, "mws.slot101.at"));
        Assert.Equal(1, TestGame.Count("cntWoodWritableCrate"));

        // A new item starts straight; one turn turns the ghost and the footprint.
        TestGame.Hold("forge");
        Play.Deck(v, 2.1f, 1.5f);
        // Dark green is the tint of a place the item may go.
        Assert.Equal(new Color(0f, 0.5f, 0f), Tint(v));
        Material tinted = Ghost(v).GetComponentsInChildren<Renderer>().Single().material;
        Assert.Equal("[RMB] to place Forge, [R] / [LMB] to turn", v.GetActivationText());
        Block.GetBlockByName("forge").RotateHoldingBlock(P.inventory.holdingItemData, true);
        GameManager.RunFrames(1);
        // After one turn the ghost faces +X, a quarter turn from straight. The check holds to
        // three decimal places.
        Assert.Equal(1f, (Ghost(v).rotation * Vector3.forward).x, 3);
        // The ghost built again for the turn leaves no copy of the old one's material behind.
        Assert.False(tinted);
        Play.Press();
        Assert.Equal("forge", TestGame.Meta(v, "mws.slot102"));
        // The turned forge is recorded at cell (2,0) with turn 1, and none is left in hand.
        Assert.Equal("0,2,0,1", TestGame.Meta(v, "mws.slot102.at"));
        Assert.Equal(0, TestGame.Count("forge"));
    }

    /// <summary>
    /// Holds the item and aims at deck point (fx, fz) at height y, from the right side when asked.
    /// It returns the reason the aim gives, which is null where placing is allowed.
    /// </summary>
    private static string Why(EntityVehicle _v, string _held, float _fx, float _fz, float _y = 0.8f, bool _right = false)
    {
        TestGame.Hold(_held);
        Play.Deck(_v, _fx, _fz, _y, _right);
        return Decks.AimWhy;
    }

    [Fact]
    public void AGhostWhereItMayNotGoIsRedWithTheReason()
    {
        EntityVehicle v = Play.Vehicle();
        // Two crates stacked at (0,0), a crate at (0,1), a forge on (1,1)-(2,1).
        TestGame.Hold("cntWoodWritableCrate", 3);
        Play.Deck(v, 0.5f, 0.5f);
        Play.Press();
        Play.Press();
        Play.Deck(v, 0.5f, 1.5f);
        Play.Press();
        TestGame.Hold("forge");
        Play.Deck(v, 2.1f, 1.5f, 0.8f, true);
        Play.Press();
        Assert.Equal(0, TestGame.Count("forge"));

        // At height 2.3 above the two-crate stack, the ghost goes dark red and the reason leads
        // the activation text in colour. Pressing repeats it as a tooltip.
        Assert.Equal("mwsStackFull", Why(v, "cntWoodWritableCrate", 0f, 0.5f, 2.3f));
        Assert.Equal(new Color(0.5f, 0f, 0f), Tint(v));
        Assert.StartsWith("[ff8080]No room to stack higher[-]\n", v.GetActivationText());
        Play.Press();
        Assert.Equal("No room to stack higher", Play.Tip());
        // Aimed at the forge's top from the right: only crates may be stacked on, so nothing may
        // go there.
        Assert.Equal("mwsStackOnCrates", Why(v, "cntWoodWritableCrate", 3f, 1.5f, 2.95f, true));
        Assert.Equal("mwsDeckTaken", Why(v, "forge", 1.1f, 0.5f, 0.8f, true));
        Play.Piece(v, "0,0,1,0").Crate.Lock.Owner = Play.Other;
        Play.Piece(v, "0,0,1,0").Crate.Lock.Locked = true;
        // A crate locked by someone else cannot be stacked on by this player.
        Assert.Equal("mwsStackNotYours", Why(v, "cntWoodWritableCrate", 0f, 1.5f, 1.2f));
        v.isLocked = true;
        v.Owner = Play.Other;
        // A vehicle locked by its owner refuses this player before any deck rule is checked.
        Assert.Equal("ttLocked", Why(v, "cntWoodWritableCrate", 2.5f, 0.5f, 0.8f, true));

        // A deck whose 96 pieces are all taken (here by crates of a mod no longer there).
        v = Play.Vehicle(null, Enumerable.Range(100, 96).SelectMany(i => new[] { "mws.slot" + i, "goneModCrate" }).ToArray());
        // The aim gives no reason on the full deck; the refusal comes only at the press, and the
        // crate stays in hand.
        Assert.Null(Why(v, "cntWoodWritableCrate", 0.5f, 0.5f));
        Play.Press();
        Assert.Equal("The deck is full", Play.Tip());
        Assert.Equal(1, TestGame.Count("cntWoodWritableCrate"));
    }

    [Fact]
    public void ALowDeckWithABlockedCellRefusesWhatDoesNotFit()
    {
        // A vehicle the example does not have: one row of three cells, 1.5 high, the last blocked.
        string xml = Path.Combine(Path.GetTempPath(), "mwsLowbed.xml");
        // This property line is the deck the comment above describes.
        File.WriteAllText(xml, "<vehicles><vehicle name=\"vehicleMwsLowbed\"><property class=\"workstations\">"
            + "<property name=\"deck0\" value=\"-1.5, 0.8, -1, 0, 3, 1, 1.5 | block=2:0\"/></property></vehicle></vehicles>");
        Vehicle.LoadXml(xml);
        try
        {
            EntityVehicle v = Play.Vehicle("vehicleMwsLowbed");
            // This vehicle offers no yard commands.
            Assert.DoesNotContain(v.GetActivationCommands(), c => c.commandId.StartsWith("mws_yard"));
            Assert.Equal("mwsDeckLow", Why(v, "forge", 1f, 0.5f));
            Assert.Equal("mwsDeckBlocked", Why(v, "cntWoodWritableCrate", 2.5f, 0.5f));
            TestGame.Hold("forge");
            Block.GetBlockByName("forge").RotateHoldingBlock(P.inventory.holdingItemData, true);
            // Turned, the forge's footprint becomes one wide and two deep. On a deck one row deep
            // it runs off the edge, so the press is refused and the forge stays in hand.
            Assert.Equal("mwsDeckEdge", Why(v, "forge", 1f, 0.5f));
            Play.Press();
            Assert.Equal("It does not fit on the deck", Play.Tip());
            Assert.Equal(1, TestGame.Count("forge"));
        }
        finally { Vehicle.PropertyMap.Remove("vehicleMwsLowbed"); }
    }

    [Fact]
    public void TurnsSwapTheFootprintAndTheAimKeepsItOnTheDeck()
    {
        Assert.Equal(new Vector2Int(2, 1), DeckSpec.Footprint("forge", 0));
        // Turn 3 swaps the forge's 2-by-1 footprint just as an odd turn would.
        Assert.Equal(new Vector2Int(1, 2), DeckSpec.Footprint("forge", 3));
        EntityVehicle v = Play.Vehicle();
        DeckSpec d = SlotSpec.For(v).Decks[0];
        SlotSpec.Slot s = d.SlotFor("forge", 2, 0, 1);
        Assert.Equal(new Vector3(-0.5f, 0.8f, -0.5f), s.At);
        // Turn 1 gives a yaw of 90 degrees, one quarter turn.
        Assert.Equal(90f, s.Yaw);
        // Turning back from straight is three quarters; a new item starts straight again.
        TestGame.Hold("workbench");
        Block.GetBlockByName("workbench").RotateHoldingBlock(P.inventory.holdingItemData, false);
        // Turning back from 0 wraps to 3.
        Assert.Equal(3, Decks.HeldRot(P));
        Why(v, "forge", 2.9f, 0.5f);
        // Holding a different item resets the aim's turn to 0.
        Assert.Equal(0, Decks.AimRot);
        // Aimed near the far edge, the footprint is pulled back onto the deck.
        Assert.Equal(1, Decks.AimX);
        Assert.True(Piece.TryParse("0,0,0,0,1", out Piece p) && p.Y == 1);
        // A negative height does not parse.
        Assert.False(Piece.TryParse("0,0,0,0,-1", out _));
    }

    [Fact]
    public void CratesStackOnlyOnCratesAndUnderTheHeadroom()
    {
        EntityVehicle v = Play.Vehicle();
        foreach (var (b, at) in new[] { ("cntWoodWritableCrate", "0,0,0,0"), ("cntWoodWritableCrate", "0,0,0,0,1"), ("forge", "0,1,1,0") })
        {
            Piece.TryParse(at, out Piece p);
            // Pieces are placed through the server call directly, with no aiming.
            Stations.ServerPlace(v.entityId, b, p, null);
        }
        Host h = Stations.Of(v);
        // The stack at (0,0) is two crates high, a forge cell reports the station marker, and an
        // empty cell reports 0.
        Assert.Equal(2, h.TopAt(0, 0, 0));
        Assert.Equal(Host.StationTop, h.TopAt(0, 2, 1));
        Assert.Equal(0, h.TopAt(0, 2, 0));
        // Slot 100 carries the crate above it; slot 101 is the top one and carries nothing.
        Assert.True(h.Carries(100));
        Assert.False(h.Carries(101));
        // The Why arguments read as deck, block, x, z, turn and height. Height 2 on the stack is
        // above the headroom, and height 1 is already occupied.
        Assert.Equal("mwsStackFull", Decks.Why(h, 0, "cntWoodWritableCrate", 0, 0, 0, 2));
        Assert.Equal("mwsDeckTaken", Decks.Why(h, 0, "cntWoodWritableCrate", 0, 0, 0, 1));
        Assert.Equal("mwsStackOnCrates", Decks.Why(h, 0, "cntWoodWritableCrate", 2, 0, 0, 1));
        // Height 2 at (1,1) lies over the forge, so it counts as stacking on something other than
        // a crate.
        Assert.Equal("mwsStackOnCrates", Decks.Why(h, 0, "cntWoodWritableCrate", 1, 1, 0, 2));
        Assert.Equal("mwsStackOnCrates", Decks.Why(h, 0, "campfire", 0, 0, 0, 2));
        // On the empty cell (2,0), a campfire at floor level is allowed.
        Assert.Null(Decks.Why(h, 0, "campfire", 2, 0, 0));
    }

    [Fact]
    public void ASpotBeforeTheDeckOnTheRayTakesTheAim()
    {
        EntityVehicle v = Play.Vehicle();
        TestGame.Hold("forge");
        // From this stand the ray to the deck point first meets spot 0. The spot takes the aim,
        // and the deck aim is -1.
        Play.Stand(v, -1f, -4.5f);
        TestGame.AimAt(v, new Vector3(-1.5f, 0.8f, -1f));
        Assert.Equal(-1, Decks.AimDeck);
        Assert.Equal(0, Decks.SpotSlot);
        Assert.Equal(new Color(0f, 0.5f, 0f), Tint(v));
        Play.Press();
        // The press installs on spot 0, and the deck stays empty.
        Assert.Equal("forge", TestGame.Meta(v, "mws.slot0"));
        Assert.Null(TestGame.Meta(v, "mws.slot100"));
    }
}
