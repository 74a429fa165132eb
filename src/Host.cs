/*
 * Keeps the station state of one vehicle and answers spatial questions about it. Each slot has one
 * Module: fixed slots start at index zero, and deck pieces, when the spec has decks, take indices
 * 100 to 195. The stacking queries scan that piece range and compare footprints and heights, and a
 * station counts as reaching StationTop so that nothing can rest on it. Aiming tests the look ray
 * against each slot's box, caps it by the game's own hit, and then weighs the result against a
 * Yard's aim. Draw keeps each module's model, collider, fire and tool objects in step with its
 * block and lit state.
 */
using System;
using System.Collections.Generic;
using LorviRia.Compat;
using UnityEngine;

namespace MobileWorkstations
{
  //  Station state for one vehicle: its slot spec and one module per slot.
  public sealed class Host
  {
    public readonly EntityVehicle V;
    public readonly SlotSpec Spec;
    /// <summary>
    /// Indexed by slot number; every entry is non-null, so loops read fields directly and Get
    /// returns null only for an out-of-range slot.
    /// </summary>
    public readonly Module[] Modules;
    public const int StationTop = int.MaxValue;   //  nothing may stack on a station

    //  Farthest a station can be aimed at.
    public const float Reach = 4.5f;
    public Host(EntityVehicle _v, SlotSpec _spec)
    {
      V = _v;
      Spec = _spec;
      // With decks the array always has 196 entries, so piece slots 100 to 195 exist and the
      // unused indices below 100 are skipped by AimedRaw; without decks it has one entry per fixed
      // slot, so FreePiece finds nothing and returns -1.
      Modules = new Module[_spec.Decks != null ? SlotSpec.PieceBase + SlotSpec.MaxPieces : _spec.Slots.Length];
      for (int i = 0; i < Modules.Length; i++) {
        Modules[i] = new Module();
      }
    }
    public Module Get(int _slot)
    {
      return _slot >= 0 && _slot < Modules.Length ? Modules[_slot] : null;
    }
    public bool HasStation(int _slot)
    {
      Module m = Get(_slot);
      // An empty string means no block; HasStation and HasCrate tell a station from a crate by
      // which object is attached alongside the block.
      return m != null && m.Block != "" && m.TE != null;
    }
    public bool HasCrate(int _slot)
    {
      Module m = Get(_slot);
      return m != null && m.Block != "" && m.Crate != null;
    }

    //  Deck slots are the ones built on decks; everything else is a fixed slot.
    public static bool IsPiece(int _slot)
    {
      // The same 100 at which piece indices begin in Modules.
      return _slot >= SlotSpec.PieceBase;
    }
    //  The spec for a slot, deck or fixed; null if this vehicle has no such slot.
    public SlotSpec.Slot SlotAt(int _slot)
    {
      // Fixed indices come from the spec, and slots marked Gone count as absent; any other index
      // answers only if it is a piece, using the slot computed when the piece was set.
      if (_slot >= 0 && _slot < Spec.Slots.Length)
        return Spec.Slots[_slot].Gone ? null : Spec.Slots[_slot];
      if (!IsPiece(_slot)) return null;
      Module m = Get(_slot);
      return m != null ? m.Slot : null;
    }
    public int FreePiece()
    {
      for (int i = SlotSpec.PieceBase; i < Modules.Length; i++) {
        // A piece slot is free only with no computed slot, no block and not Stranded; the lowest
        // such index is returned.
        if (Modules[i].Slot == null && Modules[i].Block == "" && !Modules[i].Stranded) return i;
      }
      return -1;   //  no piece slot left
    }
    //  The highest thing each of a deck's grid squares holds, from the deck's own data alone - what
    //  a piece at that square could be sat on. Keyed by DeckSpec.Key.
    public Dictionary<int, int> Tops(int _deck, int _ignoreSlot = -1)
    {
      Dictionary<int,int> tops = new Dictionary<int,int>();
      if (Spec.Decks == null || _deck < 0 || _deck >= Spec.Decks.Length) return tops;
      DeckSpec d = Spec.Decks[_deck];
      for (int i = SlotSpec.PieceBase; i < Modules.Length; i++) {
        Module m = Modules[i];
        if (i == _ignoreSlot || !m.OnDeck || m.Block == "" || m.At.Deck != _deck) continue;
        // A crate's top is its base plus its DeckSpec.Tall height, so a crate at Y 1 that is 2
        // tall gives 3; a station gives StationTop, which outranks every crate and marks the
        // square as blocked.
        int top = Crates.IsCrate(m.Block) ? m.At.Y + DeckSpec.Tall(m.Block) : StationTop;
        Vector2Int f = DeckSpec.Footprint(m.Block, m.At.Rot);
        for (int x = m.At.X; x < m.At.X + f.x; x++) {
          for (int z = m.At.Z; z < m.At.Z + f.y; z++) {
            int key = d.Key(x, z);
            int known;
            // Where footprints overlap, the square keeps the highest top, and lower pieces leave
            // no trace in the map.
            if (!tops.TryGetValue(key, out known) || top > known) tops[key] = top;
          }
        }
      }
      return tops;
    }
    //  Whether a piece on this deck square overlaps the height range; _station tells whether
    //  the one in the way is a station rather than a crate.
    public bool Overlaps(int _deck, int _x, int _z, int _lo, int _hi, int _ignoreSlot, out bool _station)
    {
      _station = false;
      for (int i = SlotSpec.PieceBase; i < Modules.Length; i++) {
        Module m = Modules[i];
        if (i == _ignoreSlot || !m.OnDeck || m.Block == "" || m.At.Deck != _deck) continue;
        bool crate = Crates.IsCrate(m.Block);
        if (!Covers(m, _x, _z)) continue;
        // A crate spans [Y, Y+Tall) and a station spans 0 to StationTop, so a station blocks every
        // height; with half-open ranges, a crate at Y 2 that is 1 tall does not overlap a query of
        // 0 to 2.
        int a = crate ? m.At.Y : 0;
        int b = crate ? m.At.Y + DeckSpec.Tall(m.Block) : StationTop;
        if (a >= _hi || _lo >= b) continue;
        // The first overlapping piece decides _station and ends the scan.
        _station = !crate;
        return true;
      }
      return false;
    }
    public bool CrateTopAt(int _deck, int _x, int _z, int _y, int _ignoreSlot)
    {
      for (int i = SlotSpec.PieceBase; i < Modules.Length; i++) {
        Module m = Modules[i];
        if (i == _ignoreSlot || !m.OnDeck || m.Block == "" || m.At.Deck != _deck) continue;
        // Only a crate whose top is exactly _y counts, so this tells whether something placed at
        // height _y on that square would rest on a crate.
        if (!Crates.IsCrate(m.Block) || m.At.Y + DeckSpec.Tall(m.Block) != _y) continue;
        if (Covers(m, _x, _z)) return true;
      }
      return false;
    }
    //  Something may only be stacked where every crate it would rest on lets the player take
    //  from it.
    public bool MayStackOn(int _deck, string _block, int _x, int _z, int _rot, int _y, PlatformUserIdentifierAbs _id)
    {
      // Something at deck level rests on no crate, so there is nothing to check.
      if (_y <= 0) return true;
      Vector2Int s = DeckSpec.Footprint(_block, _rot);
      for (int i = SlotSpec.PieceBase; i < Modules.Length; i++) {
        Module m = Modules[i];
        if (!m.OnDeck || m.Crate == null || m.At.Deck != _deck) continue;
        if (m.At.Y + DeckSpec.Tall(m.Block) != _y) continue;
        Vector2Int t = DeckSpec.Footprint(m.Block, m.At.Rot);
        // Footprints are compared as half-open rectangles on X and Z, so crates that only touch
        // edges are not rested on.
        if (m.At.X >= _x + s.x || _x >= m.At.X + t.x) continue;
        if (m.At.Z >= _z + s.y || _z >= m.At.Z + t.y) continue;
        // A single crate that refuses the player refuses the whole stack.
        if (!m.Crate.MayTakeOff(_id)) return false;
      }
      return true;
    }
    private static bool Covers(Module _m, int _x, int _z)
    {
      Vector2Int f = DeckSpec.Footprint(_m.Block, _m.At.Rot);
      // Half-open: a footprint 2 wide at X 3 covers X 3 and 4 but not 5.
      return _x >= _m.At.X && _x < _m.At.X + f.x && _z >= _m.At.Z && _z < _m.At.Z + f.y;
    }
    //  Top of whatever stands at this point of a deck: 0 on bare deck.
    public int TopAt(int _deck, int _x, int _z)
    {
      if (Spec.Decks == null || _deck < 0 || _deck >= Spec.Decks.Length) return 0;
      int top;
      // Builds the whole tops map for a single lookup; a square holding a station returns
      // StationTop.
      if (!Tops(_deck).TryGetValue(Spec.Decks[_deck].Key(_x, _z), out top)) return 0;
      return top;
    }
    //  Whether something is standing on this piece.
    public bool Carries(int _slot)
    {
      Module m = Get(_slot);
      if (m == null || !IsPiece(_slot) || !m.OnDeck || m.Block == "") return false;
      // Pieces count as carried when they sit on the same deck with their base Y equal to this
      // piece's base plus its Tall height and their footprints overlap.
      int top = m.At.Y + DeckSpec.Tall(m.Block);
      Vector2Int fp = DeckSpec.Footprint(m.Block, m.At.Rot);
      for (int i = SlotSpec.PieceBase; i < Modules.Length; i++) {
        Module o = Modules[i];
        if (i == _slot || !o.OnDeck || o.Block == "" || o.At.Deck != m.At.Deck) continue;
        if (o.At.Y != top) continue;
        Vector2Int f = DeckSpec.Footprint(o.Block, o.At.Rot);
        if (o.At.X >= m.At.X + fp.x || m.At.X >= o.At.X + f.x) continue;
        if (o.At.Z >= m.At.Z + fp.y || m.At.Z >= o.At.Z + f.y) continue;
        return true;
      }
      return false;
    }
    public bool SetPiece(int _slot, string _block, Piece _at)
    {
      Module m = Get(_slot);
      // Rejects fixed slots and decks outside the spec; the block itself is not written here, only
      // the placement and the slot geometry derived from it.
      if (m == null || !IsPiece(_slot) || Spec.Decks == null || _at.Deck < 0 || _at.Deck >= Spec.Decks.Length) return false;
      m.OnDeck = true;
      m.At = _at;
      // The slot is derived from the deck spec, so SlotAt, aiming and drawing all see the piece's
      // position and size.
      m.Slot = Spec.Decks[_at.Deck].SlotFor(_block, _at.X, _at.Z, _at.Rot, _at.Y);
      return true;
    }
    public void ClearPiece(int _slot)
    {
      Module m = Get(_slot);
      if (m == null || !IsPiece(_slot)) return;
      m.OnDeck = false;
      m.At = default(Piece);
      // The block, crate and TE stay as they are; only the deck placement is reset.
      m.Slot = null;
    }

    //  Whether any slot holds a block.
    public bool AnyStation
    {
      get {
        for (int i = 0; i < Modules.Length; i++) {
          if (Modules[i].Block != "") return true;
        }
        return false;
      }
    }
    //  How far past the game's own hit a station may still be aimed at.
    private float Slack
    {
      // With no spec the slack falls back to a tenth of a unit.
      get { return Spec == null ? 0.1f : Spec.AimSlack; }
    }
    //  The station slot the player is aiming at; -1 when a crate in the yard ahead should take
    //  the aim instead.
    public int Aimed(EntityPlayerLocal _p)
    {
      float st;
      int s = AimedRaw(_p, out st);
      if (s >= 0) {
        Yard ya = Yard.Of(V);
        if (ya != null) {
          float yt;
          int y = ya.AimedRaw(_p, out yt);
          if (y >= 0) {
            bool stationActs, yardActs;
            string q;
            // When both are hit, the yard wins if only its target responds to the use key, or if
            // it is nearer unless only the station responds; a station at 2.0 that responds keeps
            // the aim over a yard crate at 1.5 that does not.
            stationActs = Actionable(_p, s);
            yardActs = ya.Action(_p, y, out q) != null;
            if (yardActs && !stationActs) return -1;
            if (yt < st && !(stationActs && !yardActs)) return -1;
          }
        }
      }
      return s;
    }
    //  Whether pressing the use key does something with this slot: a station or crate in it,
    //  or a fixed slot with a station available for the player.
    public bool Actionable(EntityPlayerLocal _p, int _slot)
    {
      if (HasStation(_slot) || HasCrate(_slot)) return true;
      if (!IsPiece(_slot)) {
        SlotSpec.Slot fs = SlotAt(_slot);
        // A fixed slot with no block still counts when Stations offers the player a station for
        // it.
        if (fs != null) return Stations.StationFor(_p, fs) != null;
      }
      return false;
    }
    //  The closest slot hit by the player's look, and its distance.
    public int AimedRaw(EntityPlayerLocal _p, out float _t)
    {
      return AimedRaw(_p, out _t, out _);
    }

    //  The closest station hit, and where the look entered it in the vehicle's space.
    public int AimedRaw(EntityPlayerLocal _p, out float _t, out Vector3 _hit)
    {
      _t = float.MaxValue;
      _hit = Vector3.zero;
      Transform model = V != null ? (V.ModelTransform != null ? V.ModelTransform : V.transform) : null;
      if (_p == null || model == null) return -1;
      //  Each slot's box is tested against the look ray, limited by the reach and by the
      //  game's own hit plus the slack.
      Ray look = _p.GetLookRay();
      // The look is carried into the model's local space, where slot positions and yaws are
      // defined; the direction is normalized so t is a distance.
      Vector3 o = model.InverseTransformPoint(look.origin - Origin.position), d = model.InverseTransformDirection(look.direction).normalized;
      // With no valid game hit, HitDistance gives MaxValue and Reach alone limits the aim; a wall
      // 2 units away with slack 0.1 limits it to 2.1.
      float limit = Mathf.Min(Reach, HitDistance(_p, look) + Slack);
      int found = -1;
      float bestT = float.MaxValue;
      for (int i = 0; i < Modules.Length; i++) {
        //  The deck slots continue after the fixed ones; the range gap is never indexed.
        if (i == Spec.Slots.Length && Spec.Decks != null) i = SlotSpec.PieceBase;
        if (i >= Modules.Length) break;
        SlotSpec.Slot s = SlotAt(i);
        // Empty piece slots have no box to aim at, but fixed slots are tested even when empty so a
        // free slot can be picked.
        if (s == null || (IsPiece(i) && Modules[i].Block == "")) continue;
        // Rotating by the inverse yaw around the slot's position makes the slot's box
        // axis-aligned.
        Quaternion q = Quaternion.Inverse(Quaternion.Euler(0, s.Yaw, 0));
        Vector3 oo = q * (o - s.At), dd = q * d;
        // The box is centred on the slot in X and Z, Fit.x wide and Fit.y deep, from just below
        // its base up to Fit.z.
        Vector3 min = new Vector3(-s.Fit.x * 0.5f, -0.05f, -s.Fit.y * 0.5f);
        Vector3 max = new Vector3(s.Fit.x * 0.5f, s.Fit.z, s.Fit.y * 0.5f);
        float t;
        // An eye already inside a box gets t 0 from the slab test and is dropped; on equal
        // distances the earlier slot is kept.
        if (!Enter(oo, dd, min, max, out t) || t <= 0 || t > limit || t >= bestT) continue;
        bestT = t;
        found = i;
      }
      _t = bestT;
      // _hit is in the model's local space, not world space.
      if (found >= 0) _hit = o + d * bestT;
      return found;
    }
    //  The box entry test, open to other callers.
    public static bool EnterBox(Vector3 _o, Vector3 _d, Vector3 _min, Vector3 _max, out float _t)
    {
      return Enter(_o, _d, _min, _max, out _t);
    }
    public static float HitDistanceOf(EntityPlayerLocal _p, Ray _look)
    {
      return HitDistance(_p, _look);
    }
    //  The distance at which a ray enters an axis-aligned box, if it enters in front. Standard
    //  slab test; a ray parallel to a face and outside that slab yields nothing.
    private static bool Enter(Vector3 _o, Vector3 _d, Vector3 _min, Vector3 _max, out float _t)
    {
      // lo starts at 0 so entries behind the origin are clipped; the result is in units of _d, a
      // true distance only when _d is normalized.
      float lo = 0f, hi = float.MaxValue;
      for (int i = 0; i < 3; i++) {
        if (Mathf.Abs(_d[i]) < 1e-7f) {
          if (_o[i] < _min[i] || _o[i] > _max[i]) {
            _t = 0f;
            return false;
          }
          continue;
        }
        float inv = 1f / _d[i];
        // Distances to the slab's two planes, swapped so a is the near one when the direction is
        // negative.
        float a = (_min[i] - _o[i]) * inv, b = (_max[i] - _o[i]) * inv;
        if (a > b) {
          float swap = a;
          a = b;
          b = swap;
        }
        if (a > lo) lo = a;
        if (b < hi) hi = b;
        // Once the latest entry passes the earliest exit, the ray misses the box.
        if (lo > hi) {
          _t = 0f;
          return false;
        }
      }
      _t = lo;
      return true;
    }
    //  Distance along the look to the game's own hit, tried both as given and shifted by the
    //  world origin; MaxValue when the hit is invalid or lies more than a unit off the look.
    private static float HitDistance(EntityPlayerLocal _p, Ray _look)
    {
      WorldRayHitInfo info = _p.HitInfo;
      if (info == null || !info.bHitValid) return float.MaxValue;
      Vector3 aim = _look.direction.normalized;
      float bestAlong = float.MaxValue, bestSide = float.MaxValue;
      // Whichever of the two positions lies closer to the look line is used.
      foreach (Vector3 pos in new Vector3[] { info.hit.pos, info.hit.pos + Origin.position }) {
        Vector3 to = pos - _look.origin;
        float along = Vector3.Dot(to, aim);
        float side = (to - aim * along).sqrMagnitude;
        // Points behind the eye are skipped.
        if (along <= 0f || side >= bestSide) continue;
        bestSide = side;
        bestAlong = along;
      }
      // A squared sideways distance of 1 is one unit off the line.
      if (bestSide >= 1f) return float.MaxValue;
      return bestAlong;
    }

    //  Applies a station's lit and held-tool state, and grows or clears the model as its block
    //  changes.
    //  Does nothing on a dedicated server, where no model transforms exist.
    public void Draw(int _slot)
    {
      if (GameManager.IsDedicatedServer || V == null) return;
      Module m = Get(_slot);
      if (m == null || V.ModelTransform == null) return;
      //  The model is rebuilt only when the block changes, not every frame.
      if (m.Drawn != m.Block) {
        // Clear also resets ToolMask to -1, so the tools are set again below for the new model.
        Clear(m);
        m.Drawn = m.Block;
        if (m.Block != "") {
          SlotSpec.Slot s = SlotAt(_slot);
          m.Model = s != null ? Visuals.Build(this, s, m.Block) : null;
          if (m.Model != null) {
            m.Craft = Visuals.FindDeep(m.Model, "craft");
            List<Transform> tls = new List<Transform>();
            // Tool objects are children named 1 to 3; a missing one stays null in the array and is
            // skipped when toggled.
            for (int sl = 1; sl <= 3; sl++) tls.Add(Visuals.FindDeep(m.Model, sl.ToString()));
            m.Tools = tls.ToArray();
          }
        }
      }
      //  Collider separate from the visible model; gone with the block.
      if (m.Block != "" && m.Solid == null) {
        SlotSpec.Slot slot = SlotAt(_slot);
        // Built once while the block stays; Clear destroys it when the block changes.
        if (slot != null) m.Solid = Visuals.Solid(this, slot, m.Block, m.Model);
      }
      //  No model, or a crate without a station: nothing lights up.
      if (m.Model == null || (m.TE == null && m.Crate != null)) {
        //  An empty slot switches off a fixed fire left burning there.
        if (m.Block == "") {
          SlotSpec.Slot bs = SlotAt(_slot);
          if (bs != null && bs.Burn != "") {
            Transform stale = Visuals.FindDeep(V.transform, bs.Burn);
            if (stale != null && stale.gameObject.activeSelf) stale.gameObject.SetActive(false);
          }
        }
        return;
      }
      bool burning, crafting;
      int tools;
      //  On the server the station's TE decides; elsewhere the synced state does.
      if (m.TE != null && SingletonMonoBehaviour<ConnectionManager>.Instance.IsServer) {
        burning = m.TE.IsBurning;
        crafting = m.TE.IsCrafting;
        tools = 0;
        ItemStack[] ts = m.TE.Tools;
        int slots = ts.Length > 3 ? 3 : ts.Length;
        for (int i = 0; i < slots; i++) {
          if (!ts[i].IsEmpty()) tools |= 1 << i;
        }
      }
      else {
        // Without a TE, or off the server, the module's stored Burning, Crafting and ToolMask are
        // used as they stand.
        burning = m.Burning;
        crafting = m.Crafting;
        tools = m.ToolMask < 0 ? 7 : m.ToolMask;   //  no known mask: all three shown
      }
      m.Burning = burning;
      m.Crafting = crafting;
      if (m.Craft != null && m.Craft.gameObject.activeSelf != crafting) m.Craft.gameObject.SetActive(crafting);
      // Tools are only toggled where a tool object's shown state differs from its bit, since on a
      // client the synced mask is already stored in ToolMask before this draw.
      m.ToolMask = tools;
      for (int i = 0; i < m.Tools.Length; i++) {
        bool on = (tools & (1 << i)) != 0;
        if (m.Tools[i] != null && m.Tools[i].gameObject.activeSelf != on) m.Tools[i].gameObject.SetActive(on);
      }
      // A station that does not use fuel counts as lit while it crafts.
      bool lit = burning || (crafting && m.TE != null && !m.TE.UsesFuel);
      //  A fixed fire: the vehicle's own burn object follows the lit state; no fire of ours.
      SlotSpec.Slot fs = SlotAt(_slot);
      if (fs != null && fs.Burn != "") {
        Transform fire = Visuals.FindDeep(V.transform, fs.Burn);
        if (fire != null && fire.gameObject.activeSelf != lit) fire.gameObject.SetActive(lit);
      }
      else if (lit && m.Fire == null) m.Fire = Visuals.Fire(m.Model, m.Block);
      else if (!lit && m.Fire != null) {
        UnityEngine.Object.Destroy(m.Fire.gameObject);
        m.Fire = null;
      }
    }
    //  Destroys a module's model, fire and collider and resets its drawn state.
    public static void Clear(Module _m)
    {
      if (_m.Model != null) UnityEngine.Object.Destroy(_m.Model.gameObject);
      if (_m.Fire != null) UnityEngine.Object.Destroy(_m.Fire.gameObject);
      if (_m.Solid != null) UnityEngine.Object.Destroy(_m.Solid);
      _m.Fire = null;
      _m.Model = _m.Craft = null;
      _m.Solid = null;
      // An empty array rather than null, so Draw's tool loop needs no check.
      _m.Tools = new Transform[0];
      _m.ToolMask = -1;
      _m.Drawn = "";
    }
    //  Clears every module's visuals.
    public void Unload()
    {
      // Modules keep their blocks and placements; only the scene objects go.
      foreach (Module m in Modules) Clear(m);
    }
  }
}
