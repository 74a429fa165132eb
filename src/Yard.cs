/*
 * Keeps, for each vehicle, what its spots hold: soil and crop, a solar bank and its cell
 * qualities, a dew collector, or a bedroll and its owner. That state lives in the vehicle's item
 * metadata, and one Yard per vehicle entity id is cached. A tap runs Aimed to pick a spot, Action
 * or TakeAction to name the step, and Do or Take to remove the item locally. ServerDo on the host
 * then checks reach and rules, changes the module and refunds anything it refuses. Changed saves,
 * broadcasts and redraws. Tick runs only on the server: it grows crops, moves bed spawn points
 * with the vehicle and drives dew collectors, whose window one user holds at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MobileWorkstations
{
  // Things fitted on a vehicle: farm plots, a solar bank with cells, a dew collector and a bedroll.
  // Their state is kept in the vehicle's item metadata, so it travels and saves with the vehicle.
  public sealed class Yard
  {
    /// <summary>
    /// The vehicle this yard belongs to; Of compares it by reference to tell a replaced vehicle
    /// that reuses an entity id from the same one.
    /// </summary>
    public readonly EntityVehicle V;
    /// <summary>
    /// Spots is indexed in parallel with M, so index i means the same spot in both.
    /// </summary>
    public readonly YardSpec Spec;
    /// <summary>
    /// One module per spot, filled from metadata in the constructor; every index used elsewhere
    /// must be below Spec.Spots.Length.
    /// </summary>
    public readonly YardModule[] M;

    public const string CmdDo = "mws_yard";
    public const string CmdTake = "mws_yard_take";
    /// <summary>
    /// The most cells a bank holds, and also the top of the quality scale in SolarWatts and of the
    /// clamp range in ServerDo.
    /// </summary>
    public const int MaxCells = 6;

    /// <summary>
    /// Every live yard, keyed by vehicle entity id; Tick, FlushAll, NearestBed and SetSpawn all
    /// scan it, so a bed or collector only counts while its vehicle has a yard here.
    /// </summary>
    static readonly Dictionary<int, Yard> yards = new Dictionary<int, Yard>();

    // ------------------------------------------------------------------ identity

    static ConnectionManager CM { get { return SingletonMonoBehaviour<ConnectionManager>.Instance; } }
    /// <summary>
    /// False when there is no connection manager, so Tick and the server-only paths do nothing
    /// then.
    /// </summary>
    static bool IsServer { get { return CM != null && CM.IsServer; } }

    // Anything the player can put in a spot, named so that a JSON tweak cannot change what qualifies.
    static bool IsFarmPlot (string _item) { return _item != null && _item.StartsWith("farmPlotBlock"); }
    static bool IsSolarBank (string _item) { return _item == "solarbank"; }
    static bool IsCell (string _item) { return _item == "solarCell"; }
    /// <summary>
    /// A seed is a growing-plant block whose name starts with planted and that still has a next
    /// stage; a final stage does not qualify.
    /// </summary>
    static bool IsSeed (Block _b) { var g = _b as BlockPlantGrowing; return g != null && g.GetBlockName().StartsWith("planted") && !g.nextPlant.isair; }
    static bool IsBedroll (Block _b) { return _b is BlockSleepingBag; }

    /// <summary>
    /// Reached only through Of, which stores the result in the cache.
    /// </summary>
    Yard (EntityVehicle _v, YardSpec _spec)
    {
      V = _v;
      Spec = _spec;
      M = new YardModule[_spec.Spots.Length];
      for (int i = 0; i < M.Length; i++)
      {
        M[i] = new YardModule();
        // Read yields the empty string when the key is absent, so every spot of a new vehicle
        // loads from an empty string.
        M[i].Load(Read(_v, Key(i)));
        // A spot that carries a tile entity (the dew collector) keeps it between sessions,
        // on the same metadata the item is in.
        if (_spec.Spots[i].Kind == YardKind.Dew && M[i].Item != "")
        {
          // The collector object is rebuilt only for an occupied spot; its bytes sit under the
          // spot key plus .te, written as Base64 by Save.
          M[i].Dew = new DewTE(this, i);
          string bytes = Read(_v, Key(i) + ".te");
          // An empty .te value leaves the collector as constructed; a value that is not Base64 is
          // logged, and the collector starts empty instead of breaking the whole yard.
          if (bytes != "") try { M[i].Dew.Load(Convert.FromBase64String(bytes), TERead.Persistency); }
                           catch (FormatException) { Log.Warning("[MobileWorkstations] the dew collector on " + _v + " had an unreadable save; it starts empty"); }
        }
      }
    }

    /// <summary>
    /// One metadata key per spot index: spot 2 uses mws.yard2, and its collector uses mws.yard2.te.
    /// </summary>
    static string Key (int _i) { return "mws.yard" + _i; }

    /// <summary>
    /// Null when the vehicle, its vehicle part or its item value is missing; Read and Save then do
    /// nothing.
    /// </summary>
    static ItemValue Meta (EntityVehicle _v) { return _v?.GetVehicle()?.itemValue; }

    static string Read (EntityVehicle _v, string _key)
    {
      var iv = Meta(_v);
      string s;
      // Missing metadata, a failed lookup and a null value all read as the empty string.
      return iv != null && iv.TryGetMetadata(_key, out s) && s != null ? s : "";
    }

    // Called from the save hook: every dew collector with unsaved changes goes out with the world.
    internal static void FlushAll ()
    {
      // Only collectors marked Dirty are written here; every other change is saved at once through
      // Changed.
      foreach (var y in yards.Values)
        if (y != null && y.V != null)
          for (int i = 0; i < y.M.Length; i++)
            if (y.M[i]?.Dew != null && y.M[i].Dew.Dirty)
              y.Save(i);
    }

    /// <summary>
    /// Writes the module state and, for a dew spot, the collector's persistent bytes as Base64, or
    /// an empty string when there is no collector, so a removed collector is not restored on load.
    /// It then asks the vehicle manager to save.
    /// </summary>
    void Save (int _i)
    {
      Meta(V)?.SetMetadata(Key(_i), M[_i].Save());
      if (Spec.Spots[_i].Kind == YardKind.Dew)
      {
        Meta(V)?.SetMetadata(Key(_i) + ".te", M[_i].Dew != null ? Convert.ToBase64String(M[_i].Dew.Bytes(TEWrite.Persistency)) : "");
        if (M[_i].Dew != null) M[_i].Dew.Dirty = false;
        // Tick saves a dirty collector only after Time.time passes this mark, so outside FlushAll
        // collector changes reach metadata at most about every five seconds.
        M[_i].NextSave = Time.time + 5f;
      }
      VehicleManager.Instance?.TriggerSave();
    }

    /// <summary>
    /// Returns the cached yard for this exact vehicle object, creating and caching it on first use;
    /// null for a null vehicle or a vehicle type without a YardSpec.
    /// </summary>
    public static Yard Of (EntityVehicle _v)
    {
      if (_v == null) return null;
      Yard y;
      if (yards.TryGetValue(_v.entityId, out y) && y.V == _v) return y;
      // Same id but the vehicle was swapped: the old models are gone with it,
      // their frame must not stick around.
      if (y != null) { y.Unload(); yards.Remove(_v.entityId); }
      var spec = YardSpec.For(_v);
      if (spec == null) return null;
      y = new Yard(_v, spec);
      yards[_v.entityId] = y;
      return y;
    }

    /// <summary>
    /// Drops the yard and destroys its models only when the cached yard belongs to this same
    /// vehicle object, so a stale call cannot remove a newer vehicle's yard.
    /// </summary>
    public static void Forget (EntityVehicle _v)
    {
      Yard y;
      if (_v != null && yards.TryGetValue(_v.entityId, out y) && y.V == _v) { y.Unload(); yards.Remove(_v.entityId); }
    }

    public static IEnumerable<Yard> All { get { return yards.Values; } }

    /// <summary>
    /// Null for an out-of-range index; the server paths rely on this to reject spot numbers
    /// arriving from the network.
    /// </summary>
    public YardModule Get (int _i) { return _i >= 0 && _i < M.Length ? M[_i] : null; }

    public bool Any
    {
      // True when any spot holds an item; crops and cells only ever sit on top of an item.
      get { for (int i = 0; i < M.Length; i++) if (M[i].Item != "") return true; return false; }
    }

    /// <summary>
    /// The block lookup fails for plain items such as a solar cell; IsSeed and IsBedroll then see
    /// null and answer false, so only the name checks can pass.
    /// </summary>
    public static bool Placeable (string _item)
    {
      var b = Block.GetBlockByName(_item, false);
      return IsFarmPlot(_item) || IsSolarBank(_item) || IsCell(_item) || IsSeed(b) || IsBedroll(b) || _item == "cntDewCollector";
    }

    // ------------------------------------------------------------------ the world

    // The frame the spots live in (the model transform, falling back to the root).
    Transform Frame { get { return V.ModelTransform != null ? V.ModelTransform : V.transform; } }

    // The block a spot answers for, or null when the vehicle is gone.
    public Vector3i? SpotBlock (int _i)
    {
      // Null for a missing vehicle or an index outside the spots.
      if (V == null || Spec == null || _i < 0 || _i >= Spec.Spots.Length) return null;
      // The point half a unit above the spot's anchor is taken from the vehicle frame into scene
      // space, then shifted by Origin.position into world coordinates before rounding to a block.
      return World.worldToBlockPos(Frame.TransformPoint(Spec.Spots[_i].At + Vector3.up * 0.5f) + Origin.position);
    }

    // Which spot the player is looking at, or -1.
    // A station on the same vehicle wins when only it has something to do, or when it is
    // nearer along the ray and the spot has nothing to do or the station does.
    public int Aimed (EntityPlayerLocal _p)
    {
      // td and tw are distances along the same look ray, one to this yard's nearest spot and one
      // to the station's nearest target.
      float td;
      int i = AimedRaw(_p, out td);
      if (i < 0) return -1;
      var h = Stations.Of(V);
      if (h != null)
      {
        float tw;
        int w = h.AimedRaw(_p, out tw);
        if (w >= 0)
        {
          string t;
          bool yardActs = Action(_p, i, out t) != null;
          bool stationActs = h.Actionable(_p, w);
          // Worked cases: the station has something to do and the spot has not, so the station
          // wins; both have something to do and the station is nearer, so the station wins; only
          // the spot has something to do, so the spot wins even when the station is nearer.
          if (stationActs && !yardActs) return -1;
          if (tw < td && (!yardActs || stationActs)) return -1; // the station is nearer
        }
      }
      return i;
    }

    public int AimedRaw (EntityPlayerLocal _p, out float _t)
    {
      _t = float.MaxValue;
      var f = Frame;
      if (_p == null || f == null) return -1;
      var ray = _p.GetLookRay();
      // The ray is taken into the vehicle's local space; Origin.position comes off first because
      // the frame lives in scene space.
      var o = f.InverseTransformPoint(ray.origin - Origin.position);
      // Normalised, so t measures length along the ray in local units.
      var d = f.InverseTransformDirection(ray.direction).normalized;
      // A spot behind whatever the ray hits first does not count.
      float limit = Mathf.Min(Host.Reach, Host.HitDistanceOf(_p, ray) + 0.1f);
      int best = -1;
      float bt = float.MaxValue;
      var spots = Spec.Spots;
      for (int i = 0; i < spots.Length; i++)
      {
        var s = spots[i];
        // Rather than turning the box by the spot's yaw, the ray is turned by the inverse yaw
        // about the spot's anchor.
        var rot = Quaternion.Inverse(Quaternion.Euler(0f, s.Yaw, 0f));
        var op = rot * (o - s.At);
        var dp = rot * d;
        // Box.x is the width, Box.y the depth and Box.z the height, and the box starts 0.05 below
        // the anchor. For example, Box (2, 1, 0.5) spans x -1..1, y -0.05..0.5 and z -0.5..0.5.
        var min = new Vector3(-s.Box.x * 0.5f, -0.05f, -s.Box.y * 0.5f);
        var max = new Vector3(s.Box.x * 0.5f, s.Box.z, s.Box.y * 0.5f);
        float t;
        // Hits behind the eye, past the limit, or no nearer than the best so far are skipped, so
        // the nearest spot along the ray wins.
        if (!Host.EnterBox(op, dp, min, max, out t) || t <= 0f || t > limit || t >= bt) continue;
        bt = t;
        best = i;
      }
      // float.MaxValue and -1 when nothing was hit.
      _t = bt;
      return best;
    }

    // The nearest vehicle (among those that have a yard) whose spot is on the ray.
    public static int AimedAny (EntityPlayerLocal _p, out Yard _yard)
    {
      // Between vehicles, the one whose position is closest to the player wins, not the one
      // nearest along the ray; within a vehicle, Aimed has already picked the spot.
      _yard = null;
      int best = -1;
      float bd = float.MaxValue;
      foreach (var y in yards.Values)
      {
        if (y == null || y.V == null || y.V.IsDead()) continue;
        int i = y.Aimed(_p);
        if (i < 0) continue;
        float d = (y.V.position - _p.position).sqrMagnitude;
        if (d >= bd) continue;
        bd = d; best = i; _yard = y;
      }
      return best;
    }

    // ------------------------------------------------------------------ power

    // The watts the panels make for this yard right now: zero at night, each cell's share
    // by its quality, scaled by the same output modifier as other power sources.
    public float SolarWatts ()
    {
      // No daylight, or no world, means no power at all.
      var w = GameManager.Instance?.World;
      if (w == null || !w.IsDaytime()) return 0f;
      float raw = 0f;
      for (int i = 0; i < M.Length; i++)
      {
        if (Spec.Spots[i].Kind != YardKind.Solar || M[i].Item == "") continue;
        foreach (int q in M[i].Cells)
          raw += (ushort)(30f * Mathf.Lerp(0.5f, 1f, q / (float)MaxCells));
      }
      // Summed over every solar spot before the game-wide power output modifier is applied.
      return raw * PowerSource.PowerOutputModifier;
    }

    // How much of the vehicle's SolarNeed the yard's panels cover, 0..1 (0 when there is no yard on it).
    public static float SolarShare (EntityVehicle _v)
    {
      // Reads only the cache and never creates a yard. For example, 45 watts against a SolarNeed
      // of 90 gives 0.5.
      Yard y;
      return _v != null && yards.TryGetValue(_v.entityId, out y) && y.V == _v
        ? Mathf.Clamp01(y.SolarWatts() / y.Spec.SolarNeed) : 0f;
    }

    // ------------------------------------------------------------------ the clock

    // One timer pushes every yard forward: crops grow stage by stage, beds follow the vehicle,
    // dew collectors collect.
    public static void Tick ()
    {
      // Server only; clients see the results through the state that Changed sends.
      if (!IsServer || GameTimer.Instance == null) return;
      ulong now = GameTimer.Instance.ticks;
      foreach (var y in yards.Values)
      {
        if (y == null || y.V == null) continue;
        for (int i = 0; i < y.M.Length; i++)
        {
          var m = y.M[i];
          if (y.Spec.Spots[i].Kind == YardKind.Plot)
          {
            // ReadyAt 0 means the crop has reached its last stage or stopped; a positive value is
            // the game tick at which the current stage ends.
            if (m.Crop != "" && m.ReadyAt > 0 && now >= m.ReadyAt)
            {
              int safe = 0;
              // Catches up on several stages when many ticks have passed, at most eight per call.
              // Each next deadline counts from the previous deadline, not from now, so every stage
              // keeps its full length. For example, planted at 1000 with rates 500 and 800 gives
              // ReadyAt 1500 and then 2300; at tick 2400 both steps run in one pass.
              while (m.ReadyAt > 0 && now >= m.ReadyAt && safe++ < 8)
              {
                var c = Block.GetBlockByName(m.Crop, false) as BlockPlantGrowing;
                // An unknown block, or a stage with no next plant, stops growth.
                if (c == null || c.nextPlant.isair) { m.ReadyAt = 0; break; }
                m.Crop = c.nextPlant.Block.GetBlockName();
                var n = Block.GetBlockByName(m.Crop, false) as BlockPlantGrowing;
                // When the new stage is the last one, ReadyAt becomes 0.
                m.ReadyAt = (n != null && !n.nextPlant.isair) ? m.ReadyAt + Math.Max(1UL, n.GetTickRate()) : 0;
              }
              // Saved and broadcast once, after all the steps.
              y.Changed(i);
            }
          }
          // Only a placed bed with an owner can carry a spawn point.
          if (y.Spec.Spots[i].Kind == YardKind.Bed && m.Item != "" && m.Owner != "")
            y.FollowBed(i);
          if (y.Spec.Spots[i].Kind == YardKind.Dew && m.Dew != null)
          {
            // A dew collector is a tile entity: the server owns it, and it does not tick
            // while a client has it open.
            if (m.DewBy >= 0 && !(GameManager.Instance.World.GetEntity(m.DewBy) is EntityPlayer)) m.DewBy = -1;
            if (m.DewBy < 0) m.Dew.UpdateTick(GameManager.Instance.World);
            // The throttle set by Save keeps a ticking collector from writing metadata on every
            // pass.
            if (m.Dew.Dirty && Time.time >= m.NextSave) y.Save(i);
            // DewFull mirrors IsEmpty into the module state, so clients, which have no collector
            // object, can decide the take prompt.
            bool full = !m.Dew.IsEmpty();
            if (full != m.DewFull) { m.DewFull = full; y.Changed(i); } // the use prompt, and whether it can be taken
          }
        }
      }
    }

    /// <summary>
    /// The single path for a change, used by the server-side code: metadata and a save request,
    /// then the state string to clients when this is the server, then the local model.
    /// </summary>
    void Changed (int _i)
    {
      Save(_i);
      if (CM != null && CM.IsServer) Net.YardState(V, _i, M[_i].Save());
      Draw(_i);
    }

    public static void ApplyState (EntityVehicle _v, int _i, string _state)
    {
      // Client side of Changed. Both calls to Of return the same cached yard, since the first call
      // creates it if needed.
      var y = Of(_v)?.Get(_i);
      if (y == null) return;
      y.Load(_state);
      // When the collector has been taken, the local copy and its open flag go too, so an open
      // window can no longer send through DewModified.
      if (Of(_v).Spec.Spots[_i].Kind == YardKind.Dew && y.Item == "") { y.Dew = null; y.DewOpenHere = false; }
      Of(_v).Draw(_i);
    }

    // ------------------------------------------------------------------ the prompt

    public string Text (EntityPlayerLocal _p, int _i, string _key)
    {
      var s = Spec.Spots[_i];
      var m = M[_i];
      string veh = Localization.Get(V.LocalizedEntityName);
      string what;
      string act = Action(_p, _i, out what);
      string info;
      switch (s.Kind)
      {
        case YardKind.Plot:
          // An empty spot shows what the tap would put in, or that it is empty when the player
          // carries nothing suitable.
          if (m.Item == "") info = act != null
            ? string.Format(Localization.Get("mwsYardDo"), what) : Localization.Get("mwsPlotEmpty");
          else if (m.Crop == "") info = act != null
            ? string.Format(Localization.Get("mwsYardDo"), what) : Localization.Get("mwsPlotReady");
          else if (m.ReadyAt > 0)
          {
            ulong now = GameTimer.Instance != null ? GameTimer.Instance.ticks : 0;
            // Minutes are the ticks left in this stage plus all later stages, divided by 1200 and
            // rounded up. For example, 900 ticks now and 1500 after gives ceil(2400 / 1200) = 2.
            long min = (long)Math.Ceiling((m.ReadyAt > now ? m.ReadyAt - now : 0) / 1200.0 + TicksLeftAfter(m.Crop) / 1200.0);
            info = string.Format(Localization.Get("mwsPlotGrowing"), BlockName(m.Crop), min);
          }
          else info = string.Format(Localization.Get("mwsYardDo"), string.Format(Localization.Get("mwsHarvest"), BlockName(m.Crop)));
          break;
        case YardKind.Solar:
          if (m.Item == "") info = act != null
            ? string.Format(Localization.Get("mwsYardDo"), what) : Localization.Get("mwsSolarEmpty");
          else
          {
            int watts = (int)SolarWatts();
            // watts is truncated; pct is the same share SolarShare reports, times 100 and
            // truncated.
            int pct = (int)(Mathf.Clamp01(SolarWatts() / Spec.SolarNeed) * 100f);
            string line = string.Format(Localization.Get("mwsSolarInfo"),
              m.Cells.Count, MaxCells, watts, pct);
            info = act != null ? string.Format(Localization.Get("mwsYardDo"), what) + "\n" + line : line;
          }
          break;
        case YardKind.Dew:
          info = act != null ? string.Format(Localization.Get("mwsYardDo"), what) : Localization.Get("mwsDewEmpty");
          break;
        default:
          if (m.Item == "") info = act != null
            ? string.Format(Localization.Get("mwsYardDo"), what) : Localization.Get("mwsBedEmpty");
          else if (m.Owner == OwnId(_p))
            info = Localization.Get(IsSpawnHere(_p, _i) ? "mwsBedYours" : "mwsBedNotSpawn");
          else info = string.Format(Localization.Get("mwsBedTaken"), OwnerName(m.Owner));
          break;
      }
      string t = string.Format(Localization.Get("mwsTapInfo"), _key, info, veh);
      // The key goes in front only when a tap would do something.
      return act != null ? _key + " " + t : t;
    }

    // How long the rest of the growth chain takes after the given stage, in game ticks.
    static ulong TicksLeftAfter (string _crop)
    {
      // Counts only the stages after the given one that grow on themselves, matching how Tick adds
      // tick rates; the last stage adds nothing. For A to B to final C, the result is B's tick
      // rate. Like Tick, it walks at most eight steps.
      ulong total = 0;
      Block b = Block.GetBlockByName(_crop, false);
      int safe = 0;
      for (;;)
      {
        var p = b as BlockPlantGrowing;
        if (p == null || p.nextPlant.isair || safe++ >= 8) break;
        Block next = p.nextPlant.Block;
        var n = next as BlockPlantGrowing;
        if (n != null && !n.nextPlant.isair) total += n.GetTickRate();
        b = next;
      }
      return total;
    }

    static string BlockName (string _block)
    {
      var b = Block.GetBlockByName(_block, false);
      // An unknown block shows its raw name.
      if (b == null) return _block;
      string s = b.GetLocalizedBlockName();
      // A block without a localized name of its own reads as the first item it harvests into.
      if (s == _block || s == b.GetBlockName())
      {
        List<Block.SItemDropProb> ps;
        if (b.itemsToDrop.TryGetValue(EnumDropEvent.Harvest, out ps) && ps.Count > 0)
        { var c = ItemClass.GetItemClass(ps[0].name, false); if (c != null) return c.GetLocalizedItemName(); }
      }
      return s;
    }

    static string ItemName (string _item)
    {
      var c = ItemClass.GetItemClass(_item, false);
      return c == null ? _item : c.GetLocalizedItemName();
    }

    // What the next tap will do, and the name the prompt gives it; null when there is nothing to do.
    public string Action (EntityPlayerLocal _p, int _i, out string _what)
    {
      // Returns a verb, followed after a colon by the item name or quality when something is put
      // in; ServerDo splits the string at the first colon.
      _what = "";
      var s = Spec.Spots[_i];
      var m = M[_i];
      // The held item's name, used only for cells, which are offered only when held.
      string carried = _p != null ? _p.inventory?.holdingItemItemValue?.ItemClass?.GetItemName() : null;
      switch (s.Kind)
      {
        case YardKind.Plot:
          if (m.Item == "")
          {
            string plot = Carried(_p, IsFarmPlot);
            if (plot == null) return null;
            _what = string.Format(Localization.Get("mwsPutIn"), ItemName(plot));
            return "soil:" + plot;
          }
          if (m.Crop == "")
          {
            string seed = Carried(_p, n => IsSeed(Block.GetBlockByName(n, false)));
            if (seed == null) return null;
            _what = string.Format(Localization.Get("mwsPlant"), ItemName(seed));
            return "plant:" + seed;
          }
          // Harvest is offered only when ReadyAt is 0 and the crop block is no longer a growing
          // plant, the same test ServerDo applies.
          if (m.ReadyAt == 0 && !(Block.GetBlockByName(m.Crop, false) is BlockPlantGrowing))
          { _what = string.Format(Localization.Get("mwsHarvest"), BlockName(m.Crop)); return "harvest"; }
          return null;
        case YardKind.Solar:
          if (m.Item == "")
          {
            string bank = Carried(_p, IsSolarBank);
            if (bank == null) return null;
            _what = string.Format(Localization.Get("mwsPutIn"), ItemName(bank));
            return "bank:" + bank;
          }
          else
          {
            if (!IsCell(carried) || m.Cells.Count >= MaxCells) return null;
            // The cell's quality travels in the action string, and ServerDo clamps it to 1..6.
            int q = Quality(_p.inventory.holdingItemItemValue);
            _what = string.Format(Localization.Get("mwsPutIn"), ItemName(carried));
            return "cell:" + q;
          }
        case YardKind.Dew:
          if (m.Item == "")
          {
            // Matched by exact name; the backpack search walks only the candidate list, which
            // holds plots, banks, seeds and bedrolls.
            string dc = Carried(_p, n => n == "cntDewCollector");
            if (dc == null) return null;
            _what = string.Format(Localization.Get("mwsPutIn"), ItemName(dc));
            return "dew:" + dc;
          }
          else
          {
            _what = string.Format(Localization.Get("mwsTapUse"), ItemName(m.Item));
            // An occupied collector always offers to open, whatever it holds.
            return "open";
          }
        default:
          if (m.Item == "")
          {
            string bed = Carried(_p, n => IsBedroll(Block.GetBlockByName(n, false)));
            if (bed == null) return null;
            _what = string.Format(Localization.Get("mwsPutIn"), ItemName(bed));
            return "bed:" + bed;
          }
          else if (m.Owner == OwnId(_p) && !IsSpawnHere(_p, _i))
          { _what = Localization.Get("mwsBedMakeSpawn"); return "spawn"; }
          return null;
      }
    }

    // What taking from a spot does: a plot gives up its crop, then itself; a bank its cells,
    // then itself; a dew collector only when empty; a bed only to its owner or when ownerless.
    public string TakeAction (EntityPlayerLocal _p, int _i)
    {
      var m = M[_i];
      switch (Spec.Spots[_i].Kind)
      {
        case YardKind.Plot: return m.Crop != "" ? "pull" : m.Item != "" ? "take" : null;
        case YardKind.Solar: return m.Cells.Count > 0 ? "cellout" : m.Item != "" ? "take" : null;
        // The server reads the collector itself; a client has no collector object and relies on
        // DewFull from the last state it received.
        case YardKind.Dew: return m.Item != "" && (IsServer ? m.Dew == null || m.Dew.IsEmpty() : !m.DewFull)
          ? "take" : null;
        // A bed can be taken by anyone when it has no owner, otherwise only by its owner.
        default: return m.Item != "" && (m.Owner == "" || m.Owner == OwnId(_p)) ? "take" : null;
      }
    }

    // ------------------------------------------------------------------ the carry

    // The item that passes the test: the one in hand first, then anything in the backpack.
    static string Carried (EntityPlayerLocal _p, System.Func<string, bool> _ok)
    {
      // The hand is tried first, so a held match beats the backpack; from the backpack only an
      // item the player actually has, at least one of, is returned.
      if (_p == null) return null;
      string h = _p.inventory?.holdingItemItemValue?.ItemClass?.GetItemName();
      if (h != null && _ok(h)) return h;
      var pui = LocalPlayerUI.GetUIForPlayer(_p)?.xui?.PlayerInventory;
      if (pui == null) return null;
      // Candidates are tried in Block.list order, so when several match, the first in that list is
      // chosen.
      foreach (string item in Candidates())
        if (_ok(item))
        {
          var iv = ItemClass.GetItem(item, false);
          if (iv != null && !iv.IsEmpty() && pui.GetItemCount(iv) > 0) return item;
        }
      return null;
    }

    /// <summary>
    /// Built once on first use and kept for the session: every block that also has an item class
    /// and is a plot, bank, seed or bedroll.
    /// </summary>
    static List<string> candidates;
    static List<string> Candidates ()
    {
      if (candidates != null) return candidates;
      candidates = new List<string>();
      foreach (var b in Block.list)
      {
        if (b == null) continue;
        string n = b.GetBlockName();
        if (n == null || ItemClass.GetItemClass(n, false) == null) continue;
        if (IsFarmPlot(n) || IsSolarBank(n) || IsSeed(b) || IsBedroll(b)) candidates.Add(n);
      }
      return candidates;
    }

    // The cell's quality, read as a property or a field, whichever this build has.
    static System.Reflection.PropertyInfo qualityProp;
    static System.Reflection.FieldInfo qualityField;
    static bool qualityLooked;
    /// <summary>
    /// The member lookup runs once; with neither a property nor a field, or with a null item value,
    /// the quality reads as 0.
    /// </summary>
    static int Quality (ItemValue _iv)
    {
      if (_iv == null) return 0;
      if (!qualityLooked)
      {
        qualityLooked = true;
        qualityProp = typeof(ItemValue).GetProperty("Quality");
        if (qualityProp == null) qualityField = typeof(ItemValue).GetField("Quality");
      }
      object v = qualityProp != null ? qualityProp.GetValue(_iv, null) : qualityField?.GetValue(_iv);
      return v == null ? 0 : Convert.ToInt32(v);
    }

    // ------------------------------------------------------------------ the act

    public void Do (EntityPlayerLocal _p, int _i)
    {
      string a, did;
      // Uses the same Action as the prompt, so the tap does what was shown.
      a = Action(_p, _i, out did);
      if (a == null) return;
      // Opening the dew collector takes nothing from the player.
      if (a == "open") { OpenDew(_i); return; }
      // The item leaves the inventory now; the server gives it back if it refuses.
      if (a.StartsWith("cell:")) _p.inventory.DecHoldingItem(1);
      else if (a.StartsWith("soil:") || a.StartsWith("plant:") || a.StartsWith("bank:")
        || a.StartsWith("bed:") || a.StartsWith("dew:"))
      {
        // The name after the colon is removed from the inventory as one item; without an inventory
        // UI nothing is removed and nothing is sent.
        string name = a.Substring(a.IndexOf(':') + 1);
        var pui = LocalPlayerUI.GetUIForPlayer(_p)?.xui?.PlayerInventory;
        if (pui == null) return;
        pui.RemoveItems(new List<ItemStack> { new ItemStack(ItemClass.GetItem(name, false), 1) }, 1, null);
      }
      // The outcome comes back as state through ApplyState, or as a refund.
      Send(_i, a);
    }

    public void Take (EntityPlayerLocal _p, int _i)
    {
      // Taking removes nothing locally; the item arrives later through Give.
      string a = TakeAction(_p, _i);
      if (a != null) Send(_i, a);
    }

    void Send (int _i, string _act)
    {
      // On the host, ServerDo runs at once with no client and the primary player's id, so Give
      // lands in the local inventory; a client sends OpYard with the action string.
      if (IsServer)
        ServerDo(V.entityId, _i, _act, null, GameManager.Instance.World.GetPrimaryPlayer()?.entityId ?? -1);
      else Net.Request(Net.OpYard, V, _i, _act);
    }

    public static void ServerDo (int _vehicle, int _i, string _act, ClientInfo _who, int _playerId)
    {
      var y = Of(GameManager.Instance.World.GetEntity(_vehicle) as EntityVehicle);
      var m = y?.Get(_i);
      // Every request is checked again here, since the sender's view may be stale.
      if (m == null || Stations.LockedFor(y.V, _who)) { Refund(_who, _act); return; } // the vehicle went away before the word got there
      // A word that arrives out of reach does nothing.
      var pl = GameManager.Instance.World.GetEntity(_playerId) as EntityPlayer;
      // The 12-unit reach is measured to the vehicle's position, not to the spot.
      if (pl == null || (pl.position - y.V.position).magnitude > 12f) { Refund(_who, _act); return; }
      var kind = y.Spec.Spots[_i].Kind;
      // For example, cell:4 gives want cell and arg 4, while take gives want take and an empty
      // arg.
      string arg = _act.Contains(":") ? _act.Substring(_act.IndexOf(':') + 1) : "";
      string want = _act.Contains(":") ? _act.Substring(0, _act.IndexOf(':')) : _act;
      // Cases that only change state set this flag and share the Changed call below. Cases that
      // hand something back call Changed and Give themselves and return, so they never reach the
      // refund.
      bool changed = false;
      switch (want)
      {
        case "soil":
          if (kind != YardKind.Plot || m.Item != "" || !IsFarmPlot(arg)) break;
          m.Item = arg; changed = true; break;
        case "plant":
          if (kind != YardKind.Plot || m.Item == "" || m.Crop != "") break;
          var t = Block.GetBlockByName(arg, false) as BlockPlantGrowing;
          if (t == null || !IsSeed(t)) break;
          m.Crop = arg;
          // The first stage ends one tick rate after now, and never less than one tick later.
          m.ReadyAt = GameTimer.Instance.ticks + Math.Max(1UL, t.GetTickRate());
          changed = true; break;
        case "harvest":
          if (kind != YardKind.Plot || m.Crop == "" || m.ReadyAt != 0) break;
          if (Block.GetBlockByName(m.Crop, false) is BlockPlantGrowing) break; // still a step left
          string cropped = m.Crop;
          m.Crop = "";
          y.Changed(_i);
          Net.Harvested(_who, cropped);
          return;
        case "pull":
          if (kind != YardKind.Plot || m.Crop == "") break;
          string pulled = m.Crop;
          m.Crop = "";
          m.ReadyAt = 0;
          y.Changed(_i);
          Net.Pulled(_who, pulled);
          return;
        case "bank":
          if (kind != YardKind.Solar || m.Item != "" || !IsSolarBank(arg)) break;
          m.Item = arg; changed = true; break;
        case "cell":
          if (kind != YardKind.Solar || m.Item == "" || m.Cells.Count >= MaxCells) break;
          int q;
          if (!int.TryParse(arg, out q)) break;
          // A cell with no readable quality arrives as 0 and is stored as 1.
          m.Cells.Add(Mathf.Clamp(q, 1, MaxCells));
          changed = true; break;
        case "cellout":
          if (kind != YardKind.Solar || m.Cells.Count <= 0) break;
          int idx = 0;
          // The highest-quality cell comes out first, and ties keep the earliest. For example,
          // cells 3, 6, 2 give back the 6.
          for (int j = 1; j < m.Cells.Count; j++) if (m.Cells[j] > m.Cells[idx]) idx = j;
          int qOut = m.Cells[idx];
          m.Cells.RemoveAt(idx);
          y.Changed(_i);
          Give(_who, "solarCell", qOut);
          return; // gave back the best cell: the bank itself stays
        case "bed":
          if (kind != YardKind.Bed || m.Item != "" || !IsBedroll(Block.GetBlockByName(arg, false))) break;
          m.Item = arg;
          // The owner is the placing player's persistent id, and placing a bed also makes it that
          // player's spawn point.
          m.Owner = PlayerId(_playerId);
          y.SetSpawn(_i, _playerId);
          changed = true; break;
        case "dew":
          if (kind != YardKind.Dew || m.Item != "" || arg != "cntDewCollector") break;
          m.Item = arg;
          // A fresh, empty collector, with DewFull set to match.
          m.Dew = new DewTE(y, _i);
          m.DewFull = false;
          changed = true; break;
        case "spawn":
          if (kind != YardKind.Bed || m.Item == "" || m.Owner != PlayerId(_playerId)) break;
          y.SetSpawn(_i, _playerId);
          changed = true; break;
        case "take":
          if (m.Item == "") break;
          // A collector must be empty and open in no window, on a client or the host; a bank must
          // have no cells; a plot no crop; a bed no owner or this player as owner.
          bool allowed = kind == YardKind.Dew ? (m.Dew == null || m.Dew.IsEmpty()) && m.DewBy < 0 && !m.DewHostOpen
                       : kind == YardKind.Solar ? m.Cells.Count == 0 : kind == YardKind.Plot ? m.Crop == "" : m.Owner == "" || m.Owner == PlayerId(_playerId);
          if (!allowed) break;
          string item = m.Item;
          // The bed lets go of the spawn point before its owner is cleared, because ClearSpawn
          // reads the owner.
          if (kind == YardKind.Bed) y.ClearSpawn(_i);
          m.Item = "";
          m.Owner = "";
          m.Dew = null;
          y.Changed(_i);
          // Quality 0 hands back a plain item.
          Give(_who, item, 0);
          return;
      }
      // Any failed check leaves changed false, and whatever Do removed is given back.
      if (changed) y.Changed(_i);
      else Refund(_who, _act);
    }

    /// <summary>
    /// Gives back what Do removed, read from the action string: a cell with its quality, and any
    /// other put-in verb its item. Verbs that took nothing only get the refusal message, and spawn
    /// does not even get that.
    /// </summary>
    static void Refund (ClientInfo _who, string _act)
    {
      string arg = _act.Contains(":") ? _act.Substring(_act.IndexOf(':') + 1) : "";
      int q;
      if (_act.StartsWith("cell:") && int.TryParse(arg, out q)) Give(_who, "solarCell", q);
      else if (_act.StartsWith("soil:") || _act.StartsWith("plant:") || _act.StartsWith("bank:")
        || _act.StartsWith("bed:") || _act.StartsWith("dew:"))
        Give(_who, arg, 0);
      if (_act != "spawn") Net.Refuse(_who, "mwsCannotInstall", null, -1);
    }

    static void Give (ClientInfo _who, string _item, int _quality)
    {
      // A null client means the host's own player.
      if (_who != null) Net.GiveQ(_who, _item, _quality);
      else GiveLocal(_item, _quality, 1);
    }

    /// <summary>
    /// Gives to the host's primary player; a positive quality sets both ends of the quality range
    /// to that value.
    /// </summary>
    public static void GiveLocal (string _item, int _quality, int _count)
    {
      var pl = GameManager.Instance.World?.GetPrimaryPlayer();
      var ic = ItemClass.GetItemClass(_item, false);
      if (pl == null || ic == null || _count <= 0) return;
      ItemStack st = new ItemStack(_quality > 0 ? new ItemValue(ic.Id, _quality, _quality, false) : new ItemValue(ic.Id, false), _count);
      var pui = LocalPlayerUI.GetUIForPlayer(pl)?.xui?.PlayerInventory;
      // When the inventory cannot take the stack, it is dropped just above the player instead.
      if (pui == null || !pui.AddItem(st, true))
        GameManager.Instance.ItemDropServer(st, pl.GetPosition() + Vector3.up, Vector3.zero, pl.entityId, 120f, false);
    }

    // The dew collector's own window. On the host it opens on the collector itself; a client asks
    // the server, which sends the collector's state back to open a copy of it.
    void OpenDew (int _i)
    {
      var m = M[_i];
      if (!IsServer)
      {
        // OpDewOpen makes the server run ServerDewOpen, which answers through DewFromServer.
        Net.Request(Net.OpDewOpen, V, _i, "");
        return;
      }
      var pl = GameManager.Instance.World?.GetPrimaryPlayer();
      var ui = LocalPlayerUI.GetUIForPrimaryPlayer();
      if (m.Dew == null || ui == null || m.DewBy >= 0)
      {
        // Already in use, or no window: say so rather than opening a second writer.
        if (pl != null) GameManager.ShowTooltip(pl, Localization.Get("mwsInUse"), string.Empty, "ui_denied");
        return;
      }
      // Marks the collector as held by the host, which blocks client opens and taking it until
      // DewClosed.
      m.DewHostOpen = true;
      GameManager.Instance.StartCoroutine(OpenDewSoon(ui, m.Dew));
    }

    static IEnumerator OpenDewSoon (LocalPlayerUI _ui, DewTE _te)
    {
      yield return null; // wait two frames before opening
      yield return null;
      GUIWindow w;
      var g = _ui.windowManager.TryGetWindow("dewcollector", out w)
        ? w as XUiWindowGroup : null;
      var c = g != null ? g.Controller as XUiC_DewCollectorWindowGroup : null;
      // Without a window the hold is released at once, so the collector is not left locked.
      if (c == null) { Log.Warning("[MobileWorkstations] no dew collector window"); DewClosed(_te); yield break; }
      c.SetTileEntity(_te);
      _ui.windowManager.Open("dewcollector", true);
    }

    // The collector window closed: the host frees the collector, a client that had a copy tells the server.
    public static void DewClosed (DewTE _te)
    {
      // Ignores a collector object that is no longer the one in its spot.
      var m = _te != null ? _te.Owner?.Get(_te.Spot) : null;
      if (m == null || m.Dew != _te) return;
      // Marking it dirty lets Tick or FlushAll save whatever the host changed in the window.
      if (IsServer) { m.DewHostOpen = false; _te.Dirty = true; return; }
      if (!m.DewOpenHere) return;
      m.DewOpenHere = false;
      // OpDewClose makes the server run ServerDewClose for this client.
      Net.Request(Net.OpDewClose, _te.Owner.V, _te.Spot, "");
    }

    // A change in a client's open copy travels back to the server at once.
    public static void DewModified (DewTE _te)
    {
      if (IsServer) return;
      var m = _te != null ? _te.Owner?.Get(_te.Spot) : null;
      // Only a client holding an open copy sends; the server also accepts bytes only from DewBy.
      if (m != null && m.Dew == _te && m.DewOpenHere && _te.Owner.V != null)
        Net.DewToServer(_te.Owner.V, _te.Spot, _te.Bytes(TEWrite.ToServer));
    }

    public static void ServerDewOpen (int _vehicle, int _i, ClientInfo _who)
    {
      var y = Of(GameManager.Instance.World.GetEntity(_vehicle) as EntityVehicle);
      var m = y?.Get(_i);
      var pl = _who != null ? GameManager.Instance.World.GetEntity(_who.entityId) as EntityPlayer : null;
      // No window for a collector that is gone, locked, already open, or out of reach.
      if (m == null || m.Dew == null || pl == null || Stations.LockedFor(y.V, _who) || m.DewBy >= 0 || m.DewHostOpen || (pl.position - y.V.position).magnitude > 12f) { Net.Refuse(_who, "mwsInUse", null, -1); return; }
      // DewBy names the client holding the window; Tick stops ticking the collector until this is
      // cleared, or until that player entity is gone.
      m.DewBy = _who.entityId;
      // Bring the collector up to date before its state is sent.
      m.Dew.UpdateTick(GameManager.Instance.World);
      Net.DewToClient(_who.entityId, y.V, _i, m.Dew.Bytes(TEWrite.ToClient));
    }

    public static void DewFromClient (int _vehicle, int _i, byte[] _bytes, ClientInfo _who)
    {
      var m = Of(GameManager.Instance.World.GetEntity(_vehicle) as EntityVehicle)?.Get(_i);
      // Bytes from anyone but the current holder are dropped.
      if (m == null || m.Dew == null || _who == null || m.DewBy != _who.entityId) return;
      // Dirty only when something really changed.
      if (m.Dew.Load(_bytes, TERead.FromClient)) m.Dew.Dirty = true;
    }

    public static void ServerDewClose (int _vehicle, int _i, ClientInfo _who)
    {
      var m = Of(GameManager.Instance.World.GetEntity(_vehicle) as EntityVehicle)?.Get(_i);
      if (m == null || _who == null || m.DewBy != _who.entityId) return;
      // Released; Dirty makes Tick save once its throttle allows.
      m.DewBy = -1;
      if (m.Dew != null) m.Dew.Dirty = true;
    }

    public static void DewFromServer (EntityVehicle _v, int _i, byte[] _bytes)
    {
      var y = Of(_v);
      var m = y?.Get(_i);
      var ui = LocalPlayerUI.GetUIForPrimaryPlayer();
      if (m == null || m.Item == "" || ui == null)
      { if (_v != null) Net.Request(Net.OpDewClose, _v, _i, ""); return; } // nothing to show it on: the host must not wait for a close
      // A client builds its own collector object the first time it opens one.
      if (m.Dew == null) m.Dew = new DewTE(y, _i);
      // Cleared before loading, so a failed load leaves no open copy for DewModified to send from.
      m.DewOpenHere = false;
      if (!m.Dew.Load(_bytes, TERead.FromServer))
      { Net.Request(Net.OpDewClose, _v, _i, ""); return; } // the host still holds the collector open: close it once, or it stays locked
      m.DewOpenHere = true;
      GameManager.Instance.StartCoroutine(OpenDewSoon(ui, m.Dew));
    }

    // The player's share of a crop taken off a plot: the block's harvest drops when it was grown,
    // and its destroy drops, scaled by the harvest effects and the game's output modifiers.
    public static void HarvestLocal (string _crop, bool _grown)
    {
      // Runs on the player who receives the crop, rolling drops with a random generator created on
      // first use and seeded from the clock.
      var pl = GameManager.Instance.World?.GetPrimaryPlayer();
      var b = Block.GetBlockByName(_crop, false);
      if (pl == null || b == null) return;
      if (rnd == null) rnd = GameRandomManager.Instance.CreateGameRandom((int)DateTime.Now.Ticks);
      // The crop tag picks the crop output modifier; other blocks use the harvesting modifier, and
      // seed items always use the seed modifier.
      bool isCrop = b.HasAnyFastTags(GameUtils.cropTag);
      List<Block.SItemDropProb> drops;
      if (_grown && b.itemsToDrop.TryGetValue(EnumDropEvent.Harvest, out drops))
      {
        foreach (var drop in drops)
        {
          ItemValue item = drop.name == "*" ? Block.GetBlockValue(_crop, false).ToItemValue() : ItemClass.GetItem(drop.name, false);
          if (item == null || item.IsEmpty()) continue;
          // HarvestCount starts from 0 for harvest drops here and from 1 for destroy drops below.
          float eff = EffectManager.GetValue(PassiveEffects.HarvestCount, null, 0f, pl, null, FastTags<TagGroup.Global>.Parse(drop.tag), true, true, true, true, true, 1, true, false);
          float mod = item.ItemClass.HasAnyTags(GameUtils.seedMultiTag) ? XUiM_Recipes.SeedDropOutputModifier
            : isCrop ? XUiM_Recipes.CropOutputModifier : XUiM_Recipes.HarvestingOutputModifier;
          // For example, a roll of 4 with a HarvestCount of 1.5 gives amt 6, split into lots of 4
          // and 2; an amt of 1 gives only one lot.
          int amt = (int)(rnd.RandomRange(drop.minCount, drop.maxCount + 1) * eff);
          if (mod == 0f || amt <= 0) continue;
          // Two lots, each rolled against the drop's chance on its own.
          foreach (int lot in new int[] { amt - amt / 3, amt / 3 })
            if (lot > 0 && (drop.prob > 0.999f || rnd.RandomFloat <= drop.prob))
              GiveLocal(item.ItemClass.GetItemName(), 0, Mathf.Max(1, (int)(lot * mod)));
        }
      }
      if (b.itemsToDrop.TryGetValue(EnumDropEvent.Destroy, out drops))
      {
        foreach (var drop in drops)
        {
          ItemValue item = drop.name == "*" ? Block.GetBlockValue(_crop, false).ToItemValue() : ItemClass.GetItem(drop.name, false);
          if (item == null || item.IsEmpty()) continue;
          float eff = EffectManager.GetValue(PassiveEffects.HarvestCount, null, 1f, pl, null, FastTags<TagGroup.Global>.Parse(drop.tag), true, true, true, true, true, 1, true, false);
          float mod = item.ItemClass.HasAnyTags(GameUtils.seedMultiTag) ? XUiM_Recipes.SeedDropOutputModifier
            : isCrop ? XUiM_Recipes.CropOutputModifier : XUiM_Recipes.HarvestingOutputModifier;
          // A destroy drop is rolled once against its chance, before its amount is rolled.
          if (mod == 0f || drop.prob <= 0.999f && rnd.RandomFloat > drop.prob) continue;
          int amt = (int)(rnd.RandomRange(drop.minCount, drop.maxCount + 1) * eff);
          if (amt > 0) GiveLocal(item.ItemClass.GetItemName(), 0, Mathf.Max(1, (int)(amt * mod)));
        }
      }
      // Puts the harvested block in the player's event context, then fires the self-harvest event.
      pl.MinEventContext.BlockValue = Block.GetBlockValue(_crop, false);
      pl.FireEvent(MinEventTypes.onSelfHarvestBlock, true);
    }
    static GameRandom rnd;

    // --------------------------------------------------- the bed follows you

    static string PlayerId (int _entityId)
    { return GameManager.Instance.GetPersistentPlayerList()?.GetPlayerDataFromEntityID(_entityId)?.PrimaryId?.CombinedString ?? ""; }

    /// <summary>
    /// Empty for a null player or one without persistent data.
    /// </summary>
    static string OwnId (EntityPlayerLocal _p)
    { return _p != null ? PlayerId(_p.entityId) : ""; }

    /// <summary>
    /// Shows ? when the owner is unknown to the persistent player list.
    /// </summary>
    static string OwnerName (string _owner)
    { var d = Data(_owner); return d != null ? d.PlayerName.DisplayName : "?"; }

    static PersistentPlayerData Data (string _owner)
    {
      if (string.IsNullOrEmpty(_owner)) return null;
      var pid = PlatformUserIdentifierAbs.FromCombinedString(_owner);
      return pid == null ? null : GameManager.Instance.GetPersistentPlayerList()?.GetPlayerData(pid);
    }

    // Where (and which way) a spot's spawn point is right now, following the vehicle's model.
    public Vector3 SpawnWorld (int _i, out float _yaw)
    {
      var s = Spec.Spots[_i];
      // The heading adds the frame's yaw to the spot's own spawn yaw; the point goes from the
      // vehicle frame into world coordinates.
      _yaw = Frame.rotation.eulerAngles.y + s.SpawnYaw;
      return Frame.TransformPoint(s.Spawn) + Origin.position;
    }

    bool IsSpawnHere (EntityPlayerLocal _p, int _i)
    {
      // True when the player's bedroll block, centred, lies within 3 units (9 squared) of a bed of
      // theirs and this bed is the nearest one.
      var d = GameManager.Instance.GetPersistentPlayerList()?.GetPlayerDataFromEntityID(_p.entityId);
      if (d == null || !d.HasBedrollPos) return false;
      Yard y; int i;
      return NearestBed(OwnId(_p), Centre(d.BedrollPos), 9f, out y, out i)
        && ReferenceEquals(y, this) && i == _i;
    }

    /// <summary>
    /// The centre of the block's floor; block (10, 5, -3) gives (10.5, 5, -2.5).
    /// </summary>
    static Vector3 Centre (Vector3i _block) { return _block.ToVector3() + new Vector3(0.5f, 0f, 0.5f); }

    // ------------------------------------------------------- waking on the bed

    // The respawn point for a player whose spawn lies near one of their own beds on a vehicle:
    // the bed's current spawn point, wherever the vehicle has moved it.
    public static bool OwnSpawn (EntityPlayerLocal _p, Vector3 _spawn, out Vector3 _at, out float _yaw)
    {
      // Searches within 4 units (16 squared) of the given spawn point; returns false with zeroed
      // outputs when no bed qualifies.
      _at = Vector3.zero;
      _yaw = 0f;
      Yard y;
      int i;
      if (!NearestBed(OwnId(_p), _spawn, 16f, out y, out i)) return false;
      _at = y.SpawnWorld(i, out _yaw);
      return true;
    }

    // After a respawn: a player the game put just below their own bed on a vehicle is moved up onto it.
    public static void AfterRespawn (EntityPlayerLocal _p)
    {
      // Players riding something are left alone.
      if (_p == null || _p.AttachedToEntity != null) return;
      Vector3 at = _p.position;
      Yard y;
      int i;
      // 8 squared, so a bed within 8 units.
      if (!NearestBed(OwnId(_p), at, 8f * 8f, out y, out i)) return;
      float yaw;
      Vector3 spawn = y.SpawnWorld(i, out yaw);
      float hd = new Vector2(spawn.x - at.x, spawn.z - at.z).magnitude;
      float vd = spawn.y - at.y;
      // Only a player within 1.5 units sideways and between 0.25 and 8 units below the spawn point
      // is moved; standing 3 below and 0.5 to the side qualifies.
      if (hd > 1.5f || vd < 0.25f || vd > 8f) return;
      _p.SetPosition(spawn, true);
      // The transform is in scene space, so Origin.position is taken off.
      _p.transform.position = spawn - Origin.position;
      _p.SetRotation(new Vector3(0f, yaw, 0f));
      _p.motion = Vector3.zero;
      _p.lastSpawnPosition = new SpawnPosition(spawn, yaw);
      Log.Out("[MobileWorkstations] woke " + _p.EntityName + " on their bed in " + y.V + " (the game had put them " + vd.ToString("0.00") + " m below it)");
    }

    // The nearest bed of this owner within reach: first among the beds marked as the spawn point,
    // then among all of the owner's beds.
    static bool NearestBed (string _owner, Vector3 _spawn, float _maxSq, out Yard _y, out int _i)
    {
      // _maxSq is a squared distance. The first pass looks only at beds marked Spawn; the second
      // runs only when the first found none, and accepts any bed of the owner.
      _y = null;
      _i = -1;
      if (string.IsNullOrEmpty(_owner)) return false;
      for (int pass = 0; pass < 2 && _y == null; pass++)
      {
        // best restarts at the limit on each pass, so a bed must be strictly closer than the
        // limit.
        float best = _maxSq;
        foreach (var y in yards.Values)
        {
          if (y == null || y.V == null) continue;
          for (int i = 0; i < y.M.Length; i++)
          {
            if (y.Spec.Spots[i].Kind != YardKind.Bed || y.M[i].Item == "" || y.M[i].Owner != _owner) continue;
            if (pass == 0 && !y.M[i].Spawn) continue;
            float yaw;
            float d = (y.SpawnWorld(i, out yaw) - _spawn).sqrMagnitude;
            if (d >= best) continue;
            best = d; _y = y; _i = i;
          }
        }
      }
      return _y != null;
    }

    // The bedroll is the player's spawn point like any other. Every other bed of the same owner
    // lets go: only the freshest bed is where the player wakes.
    void SetSpawn (int _i, int _playerId)
    {
      var d = GameManager.Instance.GetPersistentPlayerList()?.GetPlayerDataFromEntityID(_playerId);
      // Does nothing when the player has no persistent data.
      if (d == null) return;
      float yaw;
      // The bedroll becomes the block of the spawn point, also kept in LastSet, so FollowBed and
      // ClearSpawn can tell whether the player still spawns here.
      var where = World.worldToBlockPos(SpawnWorld(_i, out yaw));
      d.BedrollPos = where;
      M[_i].LastSet = where;
      M[_i].Spawn = true;
      string owner = M[_i].Owner;
      foreach (var y in yards.Values)
      {
        if (y == null || y.V == null) continue;
        for (int i = 0; i < y.M.Length; i++)
        {
          if (ReferenceEquals(y, this) && i == _i) continue;
          // Only this owner's other beds that are marked Spawn are touched, and each is saved and
          // broadcast.
          if (!y.M[i].Spawn || y.M[i].Owner != owner) continue;
          y.M[i].Spawn = false;
          // A value no position can have, so it never matches again.
          y.M[i].LastSet = new Vector3i(0, int.MaxValue, 0);
          y.Changed(i);
        }
      }
      // Sent to everyone, unlike the updates from FollowBed.
      SendPlayerData(d);
    }

    void ClearSpawn (int _i)
    {
      // The player's bedroll is cleared only while it still points at the block this bed set, so a
      // spawn point chosen elsewhere survives removing this bed.
      var d = Data(M[_i].Owner);
      if (d != null && d.HasBedrollPos && d.BedrollPos.Equals(M[_i].LastSet))
      { d.ClearBedroll(); SendPlayerData(d); }
      M[_i].LastSet = new Vector3i(0, int.MaxValue, 0);
      M[_i].Spawn = false;
    }

    // The vehicle moves, and the spawn point follows the bed on it, as long as the bed is still
    // the player's current spawn point.
    void FollowBed (int _i)
    {
      // Once the bed's recorded block and the player's bedroll agree, the bedroll follows every
      // block the bed moves into; the owner hears of it only after the bed stays in one block for
      // a further tick.
      var m = M[_i];
      var d = Data(m.Owner);
      if (d == null) return;
      // A spawn point not recorded by this bed is adopted when it is this bed's.
      if (m.LastSet.y == int.MaxValue)
      {
        Yard y;
        int i;
        // Within 5 units (25 squared), and only when this bed is the nearest of the owner's beds.
        if (d.HasBedrollPos && NearestBed(m.Owner, Centre(d.BedrollPos), 25f, out y, out i) && ReferenceEquals(y, this) && i == _i)
          m.LastSet = d.BedrollPos;
        else return;
      }
      // A bedroll that no longer equals the block this bed last set means the player spawns
      // somewhere else now.
      if (!d.HasBedrollPos || !d.BedrollPos.Equals(m.LastSet))
      {
        m.LastSet = new Vector3i(0, int.MaxValue, 0); // a sentinel that no position can be
        if (m.Spawn) { m.Spawn = false; Changed(_i); } // the spawn point moved somewhere else
        return;
      }
      float yaw;
      var where = World.worldToBlockPos(SpawnWorld(_i, out yaw));
      // A new block updates the bedroll at once but sends nothing yet; a vehicle driving along
      // changes it every tick, and only the block it stops in is sent.
      if (!where.Equals(m.LastSet))
      {
        d.BedrollPos = where;
        m.LastSet = where;
        return;
      }
      // Sent once the bed has settled at a new block.
      if (!where.Equals(m.LastSent))
      {
        m.LastSent = where;
        SendPlayerData(d, true);
      }
    }

    // Sends the player data out: to its owner only, or to everyone.
    static void SendPlayerData (PersistentPlayerData _d, bool _ownerOnly = false)
    {
      if (CM != null && CM.IsServer && !GameManager.IsDedicatedServer)
      {
        // The host is a player too: its own map marker is updated here.
        var pl = GameManager.Instance.World?.GetPrimaryPlayer();
        if (pl != null && pl.entityId == _d.EntityId) _d.ShowBedrollOnMap();
      }
      if (CM != null && CM.IsServer)
      {
        // The same state package serves both the owner-only case and the broadcast.
        var pkg = NetPackageManager.GetPackage<NetPackagePersistentPlayerState>().Setup(_d, EnumPersistentPlayerDataReason.New);
        if (_ownerOnly)
        {
          // With no client for that entity, as for the host's own player, nothing is sent.
          var client = CM.Clients?.ForEntityId(_d.EntityId);
          if (client != null) client.SendPackage(pkg);
          return;
        }
        CM.SendPackage(pkg, false, -1, -1, -1, null, 192, false);
      }
    }

    // ------------------------------------------------------------------ the meshes

    public void Draw (int _i)
    {
      // Models exist only where a scene is drawn: never on a dedicated server, nor before the
      // vehicle has a model.
      if (GameManager.IsDedicatedServer || V == null || V.ModelTransform == null) return;
      var s = Spec.Spots[_i];
      var m = M[_i];
      if (s.Show != "")
      {
        // A named node of the vehicle shows while the spot holds something.
        var node = Visuals.FindDeep(V.transform, s.Show);
        // The node is touched only when its active state differs from whether the spot holds an
        // item.
        if (node != null && node.gameObject.activeSelf != (m.Item != "")) node.gameObject.SetActive(m.Item != "");
      }
      // Plots show their crop stage and banks show the bank; collectors and beds get no model of
      // their own.
      string want = s.Kind == YardKind.Plot ? m.Crop : s.Kind == YardKind.Solar ? m.Item : "";
      // Drawn remembers what is shown, so an unchanged spot is not rebuilt.
      if (m.Drawn == want) return;
      Clear(m);
      m.Drawn = want;
      if (want == "") return;
      m.Anchor = Visuals.YardModel(this, s, want, out m.Model);
      // A bank also gets a separate solid object, destroyed with the model in Clear.
      if (s.Kind == YardKind.Solar) m.Solid = Visuals.YardSolid(this, s, want);
    }

    static void Clear (YardModule _m)
    {
      if (_m.Anchor != null) UnityEngine.Object.Destroy(_m.Anchor.gameObject);
      if (_m.Solid != null) UnityEngine.Object.Destroy(_m.Solid);
      _m.Anchor = _m.Model = null;
      _m.Solid = null;
      // A marker that is not the empty string, so the next Draw rebuilds instead of finding the
      // spot unchanged.
      _m.Drawn = "\x01";
    }

    // Every spot, whatever it starts as.
    public void DrawAll ()
    {
      // Draw skips spots whose shown state already matches, so repeated calls only rebuild what
      // changed.
      for (int i = 0; i < M.Length; i++) Draw(i);
    }

    void Unload ()
    {
      // Destroys every model and solid; the state kept in metadata is untouched.
      foreach (var m in M) Clear(m);
    }
  }
}
