/*
 * Decks described as text become cell grids in the vehicle's model frame, and each deck maps a
 * cell, footprint, rotation and stack height to the slot where a module stands. Each frame
 * Decks.Update clears the static Aim and Spot fields and reads the held item. It then looks across
 * all hosts for a module a crate could stack on, an open station slot, or a deck cell, and keeps
 * the nearest. Why gives the reason a placement is refused, and Show draws a ghost, green when it
 * may go and red when not. The Harmony patches read that shared state: one hides the game's own
 * preview while a deck or slot is aimed at and copies its outline once as a template, and the
 * other counts quarter turns of the held item.
 */
using HarmonyLib;
using UnityEngine;

namespace MobileWorkstations
{

    // Per-vehicle backyard: grid decks placed anywhere on the vehicle, modules snapped fitted per deck.
    public sealed class DeckSpec
    {
        /// <summary>
        /// Deck centre in the vehicle's model-local frame: Centre adds the rotated cell offset to
        /// it, and Aim subtracts it from the look ray brought into that frame.
        /// </summary>
        public Vector3 At;
        /// <summary>
        /// Degrees about the vertical axis; cell offsets are turned by it, and Aim and CellAt undo
        /// it before reading cells.
        /// </summary>
        public float Yaw;
        /// <summary>
        /// Cell counts along the deck's local x and z, kept between 1 and 32 by Parse.
        /// </summary>
        public int W, D;
        /// <summary>
        /// Kinds named after only=, handed to SlotSpec.TakesKind; left null when the text has no
        /// only= field.
        /// </summary>
        public string[] Only;
        /// <summary>
        /// Headroom in metres: Why refuses a module whose base height plus block height exceeds
        /// this by more than 0.05. A seventh number in the spec overrides the default.
        /// </summary>
        public float Height = 2.6f;
        public const float Cell = 1f;
        /// <summary>
        /// Keys of cells struck out with block=, packed by Key.
        /// </summary>
        public System.Collections.Generic.HashSet<int> Blocked = new System.Collections.Generic.HashSet<int>();
        /// <summary>
        /// Packs a cell as z*1000+x, so (3,2) is 2003; keys of in-deck cells never collide because
        /// W is at most 32.
        /// </summary>
        public int Key(int _x, int _z) { return (_z * 1000) + _x; }
        public bool Inside(int _x, int _z) { return _x >= 0 && _z >= 0 && _x < W && _z < D; }

        /// <summary>
        /// Reads "x,y,z,yaw,w,d[,height]" and then, after a bar, space- or tab-separated fields
        /// such as block=1:0,2:0 and only=a,b. Numbers that fail to parse are skipped and the rest
        /// are taken in order, and fewer than six numbers gives null.
        /// </summary>
        public static DeckSpec Parse(string _s)
        {
            string extra = "";
            int bar = _s.IndexOf('|');
            // Everything after the first bar is the extra fields; only the part before it holds
            // numbers.
            if (bar >= 0) { extra = _s.Substring(bar + 1); _s = _s.Substring(0, bar); }
            System.Collections.Generic.List<float> v = new System.Collections.Generic.List<float>();
            foreach (string part in _s.Split(','))
            {
                float f;
                // Invariant culture makes "2.5" read the same whatever the machine's locale is.
                if (float.TryParse(part.Trim(), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out f))
                    v.Add(f);
            }
            if (v.Count < 6) return null;
            // Width and depth are rounded and clamped, so 4.6 gives 5, 0 gives 1 and 50 gives 32.
            DeckSpec d = new DeckSpec
            {
                At = new Vector3(v[0], v[1], v[2]), Yaw = v[3],
                W = Mathf.Clamp(Mathf.RoundToInt(v[4]), 1, 32),
                D = Mathf.Clamp(Mathf.RoundToInt(v[5]), 1, 32)
            };
            if (v.Count >= 7) d.Height = v[6];
            foreach (string field in extra.Split(new[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                if (field.StartsWith("block="))
                {
                    // Each x:z pair is added as a key; malformed pairs are dropped. An
                    // out-of-range pair is harmless, because Why checks Inside before Blocked.
                    foreach (string cell in field.Substring(6).Split(','))
                    {
                        string[] xz = cell.Split(':');
                        int bx, bz;
                        if (xz.Length == 2 && int.TryParse(xz[0], out bx) && int.TryParse(xz[1], out bz))
                            d.Blocked.Add(d.Key(bx, bz));
                    }
                }
                else if (field.StartsWith("only=")) d.Only = field.Substring(5).Split(',');
            }
            return d;
        }

        // How many cells a module of this block covers on a deck at a rotation: odd rotations swap the sides.
        public static UnityEngine.Vector2Int Footprint(string _block, int _rot)
        {
            Vector3 s = SlotSpec.Size(_block);
            int x = Mathf.Max(1, Mathf.RoundToInt(s.x)), z = Mathf.Max(1, Mathf.RoundToInt(s.z));
            // A block measuring 2.4 by 0.6 rounds to (2,1); at rotation 1 or 3 it covers (1,2).
            return (_rot & 1) == 0 ? new UnityEngine.Vector2Int(x, z) : new UnityEngine.Vector2Int(z, x);
        }
        /// <summary>
        /// Centre of a footprint whose lowest cell is (x,z), measured from the deck middle and then
        /// turned and moved into the frame of At. With W=4, x=1 and foot.x=2, local x is 1+1-2=0,
        /// which is the deck's middle.
        /// </summary>
        public Vector3 Centre(int _x, int _z, UnityEngine.Vector2Int _foot)
        {
            Vector3 local = new Vector3((_x + (_foot.x * 0.5f) - (W * 0.5f)) * Cell, 0f, (_z + (_foot.y * 0.5f) - (D * 0.5f)) * Cell);
            return At + (Quaternion.Euler(0f, Yaw, 0f) * local);
        }
        /// <summary>
        /// Builds the slot a module stands in: the footprint centre raised by y cells, deck yaw
        /// plus the quarter turns, and Fit ordered as width, depth, then height. The height is a
        /// crate's whole cells, or otherwise the larger of deck Height and block height.
        /// </summary>
        public SlotSpec.Slot SlotFor(string _block, int _x, int _z, int _rot, int _y = 0)
        {
            Vector3 size = SlotSpec.Size(_block);
            return new SlotSpec.Slot
            {
                At = Centre(_x, _z, Footprint(_block, _rot)) + (UnityEngine.Vector3.up * (_y * Cell)),
                Yaw = Yaw + (90f * (_rot & 3)),
                Fit = new Vector3(Mathf.Max(1f, size.x), Mathf.Max(1f, size.z),
                    Crates.IsCrate(_block) ? Tall(_block) * Cell : Mathf.Max(Height, size.y))
            };
        }
        /// <summary>
        /// Block height in whole cells, at least 1: 1.4 gives 1 and 1.6 gives 2.
        /// </summary>
        public static int Tall(string _block) { return Mathf.Max(1, Mathf.RoundToInt(SlotSpec.Size(_block).y)); }
        /// <summary>
        /// Inverse of Centre for a single point: it undoes the deck offset and yaw, then floors.
        /// With W=4, local x -0.1 gives floor(1.9)=1. The outs are set even when the result is
        /// false.
        /// </summary>
        public bool CellAt(Vector3 _frame, out int _x, out int _z)
        {
            Vector3 local = Quaternion.Inverse(Quaternion.Euler(0f, Yaw, 0f)) * (_frame - At);
            _x = Mathf.FloorToInt((local.x / Cell) + (W * 0.5f));
            _z = Mathf.FloorToInt((local.z / Cell) + (D * 0.5f));
            return Inside(_x, _z);
        }
        public bool Takes(string _block) { return SlotSpec.TakesKind(_block, Only, true); }
    }

    // One fitted module: a deck and the cell it sits in (rotation in quarter turns).
    public struct Piece
    {
        /// <summary>
        /// Deck indexes Spec.Decks, X and Z are the lowest footprint cell, Rot counts quarter
        /// turns, and Y is the stack height in cells.
        /// </summary>
        public int Deck, X, Z, Rot, Y;
        public override string ToString()
        {
            // Y is left out when zero, so "0,3,2,1" and "0,3,2,1,2" are both written, and TryParse
            // accepts both.
            return Deck + "," + X + "," + Z + "," + Rot + (Y != 0 ? "," + Y : "");
        }
        public static bool TryParse(string _s, out Piece _p)
        {
            _p = new Piece();
            if (string.IsNullOrEmpty(_s)) return false;
            string[] v = _s.Split(',');
            if (v.Length != 4 && v.Length != 5) return false;
            // A fifth value must be a whole number of at least zero. Rot is not range-checked
            // here; readers mask it with &1 or &3.
            if (v.Length == 5 && (!int.TryParse(v[4], out _p.Y) || _p.Y < 0)) return false;
            return int.TryParse(v[0], out _p.Deck) && int.TryParse(v[1], out _p.X)
                && int.TryParse(v[2], out _p.Z) && int.TryParse(v[3], out _p.Rot);
        }
    }

    public static class Decks
    {
        /// <summary>
        /// Empty while no ghost exists; Show rebuilds when the held block differs.
        /// </summary>
        static string ghostBlock = "";
        static int deckRot;           // quarter turns of the held fitting
        static string rotFor;          // the item the turns were holding, so a new item starts straight
        static Transform ghost;
        public static int SpotSlot = -1;       // the open slot the ghost module fits, else -1
        static readonly System.Collections.Generic.List<Material> ghostMats = new System.Collections.Generic.List<Material>();
        static Transform outline;             // the copied outline, drawn around the ghost
        internal static GameObject OutlineTemplate;
        static SlotSpec.Slot ghostSlot;       // the slot the ghost was built for, to notice a retarget
        public static Host SpotHost;   // the station whose open slot the player is aiming at
        /// <summary>
        /// Colour state last applied to ghostMats; Show retints only when validity differs from it.
        /// </summary>
        static bool ghostOk;

        public static int AimDeck = -1;   // the deck aimed at last frame, or -1
        /// <summary>
        /// Slot index of the module under the aim when a crate would stack on it.
        /// </summary>
        public static int AimOn = -1;    // the module underfoot a crate would stack onto, else -1

        public static bool Placeable(string _block) { return SlotSpec.IsStation(_block) || Crates.IsCrate(_block); }

        // What stops a module from being installed on a deck, or null when it may go: the deck must take
        // it, stay on the deck, and not cover cells already used or struck out. _ignoreSlot keeps a
        // module being fitted from blocking itself.
        public static string Why(Host _h, int _deck, string _block, int _x, int _z, int _rot, int _y = 0, int _ignoreSlot = -1)
        {
            DeckSpec deck = _h.Spec.Decks[_deck];
            if (!deck.Takes(_block)) return "mwsCannotInstall";
            // Only crates may sit above the deck floor, and a negative height is always refused.
            if (_y < 0 || (_y > 0 && !Crates.IsCrate(_block))) return "mwsStackOnCrates";
            UnityEngine.Vector2Int foot = DeckSpec.Footprint(_block, _rot);
            // a crate takes only its own height
            int top = Crates.IsCrate(_block) ? _y + DeckSpec.Tall(_block) : Host.StationTop;
            // Every footprint cell is checked in turn, and the first failing check gives the
            // reason. The edge test comes first so Key and Overlaps only see cells on the deck.
            for (int cx = _x; cx < _x + foot.x; cx++)
            {
                for (int cz = _z; cz < _z + foot.y; cz++)
                {
                    if (!deck.Inside(cx, cz)) return "mwsDeckEdge";
                    if (deck.Blocked.Contains(deck.Key(cx, cz))) return "mwsDeckBlocked";
                    bool onStation;
                    // An overlap with a station found while stacking is reported as a stacking
                    // problem, as only crates take a stack; any other overlap means the cell is taken.
                    if (_h.Overlaps(_deck, cx, cz, _y, top, _ignoreSlot, out onStation))
                        return _y > 0 && onStation ? "mwsStackOnCrates" : "mwsDeckTaken";
                    // Every cell under a raised crate must be a crate top at that height according
                    // to CrateTopAt, so a stack cannot hang over empty cells.
                    if (_y > 0 && !_h.CrateTopAt(_deck, cx, cz, _y, _ignoreSlot)) return "mwsStackOnCrates";
                }
            }
            // Headroom is checked after the cells. With Height 2.6 and a crate 1 tall, y=1 gives
            // 2, which fits; y=2 gives 3, which is more than 2.65, so the result is mwsStackFull.
            if ((_y * DeckSpec.Cell) + SlotSpec.Size(_block).y > deck.Height + 0.05f)
                return _y <= 0 ? "mwsDeckLow" : "mwsStackFull";
            return null;
        }

        // Finds the deck and the cell under the player's aim, by ray against each deck plane.
        public static int Aim(Host _h, EntityPlayerLocal _p, string _block, int _rot, out int _x, out int _z, out float _t)
        {
            // _t carries the nearest hit so far, so a later deck replaces the result only when it
            // is struck nearer.
            _x = _z = 0; _t = float.MaxValue;
            if (_h?.Spec?.Decks == null || _p == null) return -1;
            Transform model = _h.V.ModelTransform != null ? _h.V.ModelTransform : _h.V.transform;
            Ray ray = _p.GetLookRay();
            // The look ray is offset by Origin.position and then taken into the model frame, the
            // same frame as deck At and Yaw.
            Vector3 origin = model.InverseTransformPoint(ray.origin - Origin.position);
            Vector3 dir = model.InverseTransformDirection(ray.direction).normalized;
            // The reach is the distance from Host.HitDistanceOf plus 0.25, capped at 4.5.
            float reach = Mathf.Min(Host.Reach, Host.HitDistanceOf(_p, ray) + 0.25f);
            int best = -1;
            Vector2Int foot = DeckSpec.Footprint(_block, _rot);
            for (int i = 0; i < _h.Spec.Decks.Length; i++)
            {
                DeckSpec d = _h.Spec.Decks[i];
                Quaternion undo = Quaternion.Inverse(Quaternion.Euler(0f, d.Yaw, 0f));
                Vector3 o = undo * (origin - d.At), v = undo * dir;
                // A ray that is level or rising cannot meet a deck from above.
                if (v.y > -1e-4f) continue;
                // Distance to the deck plane at local y=0: o.y=1.5 and v.y=-0.5 give t=3.
                float t = -o.y / v.y;
                if (t <= 0f || t > reach || t >= _t) continue;
                Vector3 h = o + (v * t);
                float fx = (h.x / DeckSpec.Cell) + (d.W * 0.5f), fz = (h.z / DeckSpec.Cell) + (d.D * 0.5f);
                // The hit must fall inside the deck rectangle, counted in cells from its corner.
                if (fx < 0f || fz < 0f || fx >= d.W || fz >= d.D) continue;
                // Centres the footprint on the hit: fx=2.7 with foot.x=2 gives round(1.7)=2, which
                // covers cells 2 and 3. The clamps then keep the whole footprint on the deck; with
                // W=3 that becomes 1. A footprint wider than the deck clamps to 0, and Why later
                // reports the edge.
                int x = Mathf.RoundToInt(fx - (foot.x * 0.5f)), z = Mathf.RoundToInt(fz - (foot.y * 0.5f));
                _x = Mathf.Clamp(x, 0, Mathf.Max(0, d.W - foot.x));
                _z = Mathf.Clamp(z, 0, Mathf.Max(0, d.D - foot.y));
                _t = t; best = i;
            }
            return best;
        }

        // The turns the held module is waiting on; a new item starts straight again.
        public static int HeldRot(EntityPlayerLocal _p)
        {
            // deckRot keeps growing as the item turns; &3 folds it into 0..3, so 5 becomes 1.
            return deckRot & 3;
        }
        /// <summary>
        /// Turns reset only when the held item name changes, so switching to another item of the
        /// same name keeps them.
        /// </summary>
        static void NoteHeld(string _held)
        {
            if (_held == rotFor) return;
            rotFor = _held;
            deckRot = 0;
        }

        // Counts a turn of the held vehicle fitting; anything else held is left alone.
        internal static void Turn(bool _forward)
        {
            string held = GameManager.Instance?.World?.GetPrimaryPlayer()?.inventory?.holdingItemItemValue?.ItemClass?.GetItemName();
            if (held == null || !Placeable(held)) return;
            NoteHeld(held);
            // Adding 3 is one quarter back under HeldRot's &3, so 0 becomes 3 and the count never
            // goes below zero.
            deckRot += _forward ? 1 : 3;
        }

        // Find what the player is aiming at, every frame: an open slot to fit, or a deck to fit onto.
        public static void Update()
        {
            // Everything is cleared first, so every early return leaves the preview patch seeing
            // no aim.
            AimDeck = -1; AimY = 0; AimOn = -1;
            AimHost = null; SpotHost = null;
            SpotSlot = -1;
            AimWhy = null; AimBlock = null;
            if (GameManager.IsDedicatedServer) return;
            EntityPlayerLocal p = GameManager.Instance?.World?.GetPrimaryPlayer();
            // Nothing is placed while the player rides an entity.
            string held = p != null && p.AttachedToEntity == null
                ? p.inventory?.holdingItemItemValue?.ItemClass?.GetItemName() : null;
            if (held == null || !Placeable(held) || LocalPlayerUI.GetUIForPlayer(p)?.windowManager?.IsModalWindowOpen() == true)
            {
                Hide();
                return;
            }
            NoteHeld(held);
            int rot = HeldRot(p);
            bool isCrate = Crates.IsCrate(held);
            // A crate may also be aimed at a module already standing, to stack another one on it.
            float bestDist = float.MaxValue;
            // bestDist is the nearest stack or deck distance so far across all hosts; a farther one
            // on a later host does not replace it.
            foreach (Host h in Stations.AllHosts())
            {
                if (h?.Spec?.Decks == null || h.V == null || h.V.IsDead()) continue;
                int slot = h.AimedRaw(p, out float slotDist, out UnityEngine.Vector3 hit);
                if (slot >= 0 && slotDist < Host.Reach)
                {
                    // The slot counts only when no deck lies nearer along the aim.
                    int onDeck = Aim(h, p, held, rot, out _, out _, out float deckT);
                    // A deck counts as nearer only when its hit distance is below the slot's.
                    if (onDeck < 0 || slotDist <= deckT)
                    {
                        // Only a crate looks for a stack, and only on pieces seated on a deck.
                        if (isCrate && slotDist < bestDist && Host.IsPiece(slot))
                        {
                            Module om = h.Get(slot);
                            if (om != null && om.OnDeck && om.Block != "" && StackTarget(h, om, hit,
                                    out int ox, out int oz, out int oy))
                            {
                                bestDist = slotDist;
                                AimHost = h; AimDeck = om.At.Deck;
                                AimX = ox; AimZ = oz; AimY = oy; AimOn = slot;
                                continue;
                            }
                        }
                        // The first host with an aimed slot is kept. The continue means that
                        // host's deck is not also tried.
                        if (SpotHost == null) { SpotHost = h; SpotSlot = slot; }
                        continue;
                    }
                }
                int deck = Aim(h, p, held, rot, out int x, out int z, out float t);
                if (deck >= 0 && t < bestDist)
                {
                    bestDist = t;
                    AimHost = h; AimDeck = deck; AimX = x; AimZ = z; AimY = 0; AimOn = -1;
                }
            }
            // With no deck or stack target, aiming at a station's open slot is tried next.
            if (AimHost == null)
            {
                if (!AimSpot(p, held)) Hide();
                return;
            }
            AimRot = rot; AimBlock = held;
            // A locked vehicle gives ttLocked before any placement check, and an allowed placement
            // still needs MayStackOn for the local user.
            AimWhy = Patches.MayUseVehicle(AimHost.V) ? Why(AimHost, AimDeck, held, AimX, AimZ, rot, AimY) : "ttLocked";
            if (AimWhy == null && !AimHost.MayStackOn(AimDeck, held, AimX, AimZ, rot, AimY,
                    Platform.PlatformManager.InternalLocalUserIdentifier))
                AimWhy = "mwsStackNotYours";
            // The ghost is shown even when refused, then in red.
            Show(AimHost, AimHost.Spec.Decks[AimDeck].SlotFor(held, AimX, AimZ, rot, AimY), held, AimWhy == null);
        }

        /// <summary>
        /// AimY starts at 0, the deck floor.
        /// </summary>
        public static int AimRot, AimX, AimZ, AimY = 0;
        public static Host AimHost;
        public static string AimWhy, AimBlock;

        // Where a crate aimed at a module would stack: its cell and height, or false when the aim struck
        // a station below its top. _hit is where the aim struck the module, so the cell follows the part
        // aimed at.
        static bool StackTarget(Host _h, Module _m, Vector3 _hit, out int _x, out int _z, out int _y)
        {
            _x = _m.At.X; _z = _m.At.Z; _y = 0;
            // A crate stacks on the top of its own origin cell, as TopAt gives it.
            if (_m.Crate != null) { _y = _h.TopAt(_m.At.Deck, _x, _z); return true; }
            DeckSpec deck = _h.Spec.Decks[_m.At.Deck];
            // Without a Slot the top is unbounded, so every hit falls below it and the result is
            // false.
            float topY = _m.Slot != null ? _m.Slot.At.y + SlotSpec.Size(_m.Block).y : float.MaxValue;
            // A hit more than 0.02 below the station's top struck its side, not its roof.
            if (_hit.y < topY - 0.02f) return false;
            deck.CellAt(_hit, out _x, out _z);
            UnityEngine.Vector2Int foot = DeckSpec.Footprint(_m.Block, _m.At.Rot);
            // The cell under the hit is kept within the station's footprint, so the crate stands
            // on the part aimed at.
            _x = Mathf.Clamp(_x, _m.At.X, _m.At.X + foot.x - 1);
            _z = Mathf.Clamp(_z, _m.At.Z, _m.At.Z + foot.y - 1);
            // Station height in whole cells: 2.0 and 2.04 give 2, and 2.1 gives 3.
            _y = Mathf.Max(1, Mathf.CeilToInt(SlotSpec.Size(_m.Block).y - 0.05f));
            return true;
        }

        // Aiming at a station's open slot for the held item. True when a station slot was aimed at.
        static bool AimSpot(EntityPlayerLocal _p, string _held)
        {
            Host host = null;
            int slot = -1;
            float best = float.MaxValue;
            foreach (Host h in Stations.AllHosts())
            {
                if (h?.V == null || h.V.IsDead() || h.Spec == null || h.Spec.Slots.Length == 0) continue;
                int s = h.Aimed(_p);
                // Aimed picks the slot, and the distance from AimedRaw ranks hosts so the nearest
                // slot wins.
                if (s < 0 || Host.IsPiece(s)) continue;   // pieces belong to the deck when seated
                h.AimedRaw(_p, out float d);
                if (d >= best) continue;
                best = d; host = h; slot = s;
            }
            if (host == null) return false;
            SpotHost = host; SpotSlot = slot;
            SlotSpec.Slot sp = host.SlotAt(slot);
            Module m = host.Get(slot);
            // A slot that is hidden, taken, or not for this item shows no ghost, yet it still
            // counts as aimed, so SpotHost stays set and the game preview stays hidden.
            if (sp == null || sp.Hidden || m == null || m.Block != "" || !SlotSpec.IsThing(_held))
            { Hide(); return true; }
            // Green only when the item fits the slot and the vehicle may be used.
            Show(host, sp, _held, SlotSpec.Fits(_held, sp) && Patches.MayUseVehicle(host.V));
            return true;
        }

        // The green/red module shown where it would be fitted, rebuilt only when the target changes.
        static void Show(Host _h, SlotSpec.Slot _slot, string _block, bool _ok)
        {
            // Building happens only on a new block or slot; otherwise only the position and colour
            // below are updated.
            if (ghost == null || ghostBlock != _block || ghostSlot != _slot)
            {
                Hide();
                ghost = Visuals.Build(_h, _slot, _block);
                // Hide has already cleared the old ghost, so a failed build leaves nothing shown.
                if (ghost == null) return;
                ghostBlock = _block;
                ghostSlot = _slot;
                ghostOk = !_ok;  // force the colour to be set below
                foreach (Renderer r in ghost.GetComponentsInChildren<Renderer>(true))
                {
                    // no shadow
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    // Renderer.materials returns per-renderer copies, so tinting them does not
                    // touch the shared materials.
                    ghostMats.AddRange(r.materials);
                }
                foreach (Transform t in ghost.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = 2;
                outline = null;
                // the game's focus cube outline, scaled to the module
                if (OutlineTemplate != null)
                {
                    outline = UnityEngine.Object.Instantiate(OutlineTemplate, ghost, false).transform;
                    outline.gameObject.SetActive(true);
                    outline.localRotation = Quaternion.identity;
                    Vector3 size = SlotSpec.Size(_block);
                    // The outline matches the block size, at least 1 on each side, times
                    // ShrinkScale for this slot, and is raised half its height so it rests on the
                    // slot.
                    float shrink = SlotSpec.ShrinkScale(_block, _slot);
                    outline.localScale = new Vector3(Mathf.Max(1f, size.x), Mathf.Max(1f, size.y),
                        Mathf.Max(1f, size.z)) * shrink;
                    // centred on the slot, lifted a hair off the surface
                    outline.localPosition = new Vector3(0f, (outline.localScale.y * 0.5f) + 0.01f, 0f);
                    foreach (Transform t in outline.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = 2;
                }
            }
            // The ghost hangs under the model's Mesh child, or the model itself, and is placed
            // from the slot's model-local point every frame so it follows the vehicle.
            Transform model = _h.V.ModelTransform != null ? _h.V.ModelTransform : _h.V.transform;
            Transform parent = model.Find("Mesh") ?? model;
            if (ghost.parent != parent) ghost.SetParent(parent, false);
            ghost.position = model.TransformPoint(_slot.At);
            ghost.rotation = model.rotation * Quaternion.Euler(0f, _slot.Yaw, 0f);
            if (_ok != ghostOk)
            {
                ghostOk = _ok;
                Color tint = _ok ? Color.green : Color.red;
                // The tint is halved, so green (0,1,0) becomes (0,0.5,0).
                tint.r *= 0.5f; tint.g *= 0.5f; tint.b *= 0.5f;
                int tex = Shader.PropertyToID("_MainTex");
                foreach (Material m in ghostMats)
                {
                    if (m == null) continue;
                    m.EnableKeyword("_EMISSION");
                    if (m.HasProperty(tex))
                    {
                        Texture mainTex = m.GetTexture(tex);
                        // Emission takes the main texture, or white when there is none.
                        m.SetTexture("_EmissionMap", mainTex ? mainTex : Texture2D.whiteTexture);
                    }
                    m.SetColor("_EmissionColor", new Color(0.7f, 0.7f, 0.7f));
                    // An allowed placement renders with One/Zero at full alpha; a refused one uses
                    // SrcAlpha/One at half alpha.
                    m.SetInt("_BlendModeSrc", _ok ? (int)UnityEngine.Rendering.BlendMode.One : (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                    m.SetInt("_BlendModeDest", _ok ? (int)UnityEngine.Rendering.BlendMode.Zero : (int)UnityEngine.Rendering.BlendMode.One);
                    m.SetFloat("_Alpha", _ok ? 1f : 0.5f);
                    m.SetColor("_Color", tint);
                }
                if (outline != null) foreach (Renderer r in outline.GetComponentsInChildren<Renderer>(true))
                        r.material.SetColor("_Color", tint);
            }
        }

        public static void Hide()
        {
            // The outline is a child of the ghost, so it goes with it; Unity's Destroy takes
            // effect at the end of the frame. The per-renderer material copies do not go with
            // their objects, so they are destroyed here.
            foreach (Material m in ghostMats) UnityEngine.Object.Destroy(m);
            if (outline != null) foreach (Renderer r in outline.GetComponentsInChildren<Renderer>(true)) UnityEngine.Object.Destroy(r.material);
            if (ghost != null) UnityEngine.Object.Destroy(ghost.gameObject);
            ghost = null; ghostBlock = ""; ghostSlot = null; ghostMats.Clear();
            outline = null;
        }
    }
    [HarmonyPatch(typeof(RenderDisplacedCube), "Update")]
    internal static class HideGamePreview
    {
        static void Postfix(RenderDisplacedCube __instance)
        {
            // The first time the focus cube prefab is seen, it is copied once as OutlineTemplate
            // without its LandClaim children, kept inactive and kept across scene loads.
            if (Decks.OutlineTemplate == null && __instance.transformFocusCubePrefab != null)
            {
                Decks.OutlineTemplate = UnityEngine.Object.Instantiate(__instance.transformFocusCubePrefab.gameObject);
                Decks.OutlineTemplate.name = "MobileWorkstationsOutline";
                foreach (Transform t in Decks.OutlineTemplate.GetComponentsInChildren<Transform>(true))
                    if (t != Decks.OutlineTemplate.transform && t.name.IndexOf("LandClaim",
                            System.StringComparison.OrdinalIgnoreCase) >= 0) UnityEngine.Object.Destroy(t.gameObject);
                Decks.OutlineTemplate.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(Decks.OutlineTemplate);
            }
            // Only while the player aims at a deck or slot is the game's own block preview and
            // focus cube hidden.
            if (Decks.AimHost == null && Decks.SpotHost == null) return;
            if (__instance.transformBlockPreview != null)
                foreach (Renderer r in __instance.transformBlockPreview.GetComponentsInChildren<Renderer>())
                    r.enabled = false;
            if (__instance.transformFocusCubePrefab != null && __instance.transformFocusCubePrefab.gameObject.activeSelf)
                __instance.transformFocusCubePrefab.gameObject.SetActive(false);
        }
    }
    // Turning forward gains one quarter, turning back takes one, always whole quarters through the
    // deck; a new item starts facing straight again.
    [HarmonyPatch]
    internal static class CountRotate
    {
        static System.Reflection.MethodBase TargetMethod()
        {
            // The rotate method is found by name through AccessTools.
            return HarmonyLib.AccessTools.Method(typeof(Block), "RotateHoldingBlock");
        }

        static void Postfix(bool __1)
        {
            // The second argument of the rotate is taken as the forward flag; any exception from
            // Turn is swallowed so the game's rotate still completes.
            try { Decks.Turn(__1); }
            catch (System.Exception) { }
        }
    }
}
