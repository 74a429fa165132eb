/*
 * Keeps a Host of slot modules (stations and crates) for each vehicle, stores them in the vehicle
 * item's metadata under per-slot keys, and drives them from Update. Once a second the server ticks
 * stations, saves changed modules, broadcasts visual flags, ticks yards and drops queued
 * hand-backs; every half second any rendering machine draws. Of builds hosts lazily, loading every
 * slot and moving stations off retired spots onto deck places or into a dropped bag. Install,
 * remove, place and open each split into a client Request and a Server method that checks lock,
 * reach and fit, returns the item on refusal, saves and broadcasts.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MobileWorkstations
{
    /// <summary>
    /// The slot modules on vehicles and their work: loading and saving them in
    /// the vehicle's metadata, ticking and drawing them, installing and removing
    /// them, and opening the game's own windows on them.
    /// </summary>
    public static class Stations
    {
        public const string CmdUse = "mws_use";
        public const string CmdInstall = "mws_install";
        public const string CmdRemove = "mws_remove";

        /// <summary>
        /// Hosts keyed by vehicle entity id. An entry is trusted only while its Host.V is the very
        /// same entity object, because ids can be reused; Of and Forget both check this. Entries
        /// for dead vehicles are not removed here: only Forget, a replacing Of, or a world unload
        /// in Update drops them.
        /// </summary>
        static readonly Dictionary<int, Host> hosts = new Dictionary<int, Host>();
        /// <summary>
        /// Rebuilt from the world's entity list on every Update that ticks or draws, and reused
        /// across calls so each pass needs no new list.
        /// </summary>
        static readonly List<Host> live = new List<Host>();
        static readonly List<Yard> liveYards = new List<Yard>();

        /// <summary>A module waiting to be handed back beside its vehicle.</summary>
        sealed class HandBack
        {
            /// <summary>
            /// The owning host; HandBacks drops the entry without doing anything if this host is no
            /// longer registered or its vehicle died.
            /// </summary>
            public Host H;
            public int Slot;
            public string Block = "";
            public string Data = "";
            /// <summary>
            /// Time.time at or after which the bag may be dropped, set three seconds after queuing.
            /// </summary>
            public float At;
        }
        /// <summary>
        /// At most one entry per host and slot, which QueueHandBack enforces.
        /// </summary>
        static readonly List<HandBack> handBacks = new List<HandBack>();

        static ConnectionManager CM => SingletonMonoBehaviour<ConnectionManager>.Instance;

        public static bool IsServer => CM != null && CM.IsServer;

        /// <summary>Every host this mod knows, alive or not.</summary>
        public static IEnumerable<Host> AllHosts() { return hosts.Values; }

        /// <summary>True while this host is still the one registered for its vehicle.</summary>
        public static bool IsLive(Host _h)
        {
            // Compares by reference: a Host replaced in the dictionary after its entity id was
            // reused is no longer live, even though its V is still set.
            return _h?.V != null && hosts.TryGetValue(_h.V.entityId, out Host current) && current == _h;
        }

        /// <summary>
        /// Hand the station back: server side, beside the vehicle, in a bag.
        /// For when the module can no longer stay on the vehicle. The slot is then
        /// saved empty, so it does not come up again on every load.
        /// </summary>
        static void QueueHandBack(Host _h, int _slot, string _block, string _data)
        {
            // Only the server drops bags. A block name the game no longer knows is never queued,
            // so a station whose mod is gone stays in the save untouched instead of being turned
            // into a bag.
            if (!IsServer || _h?.V == null || string.IsNullOrEmpty(_block) || Block.GetBlockByName(_block, false) == null)
            {
                return;
            }
            // one hand-back per slot
            foreach (HandBack q in handBacks)
            {
                // A second request for the same host and slot is ignored, so repeated loads or
                // moves before the drop cannot produce two bags.
                if (q.H == _h && q.Slot == _slot) { return; }
            }
            // handed back after a short delay
            handBacks.Add(new HandBack { H = _h, Slot = _slot, Block = _block, Data = _data ?? "", At = Time.time + 3f });
        }

        /// <summary>
        /// Carry out the hand-backs that are due: a bag on the ground beside the
        /// vehicle, and the old slot saved empty.
        /// </summary>
        static void HandBacks()
        {
            // Walks backwards so RemoveAt keeps the indices still to be visited valid.
            for (int i = handBacks.Count - 1; i >= 0; i--)
            {
                HandBack q = handBacks[i];
                // A host whose vehicle is gone, dead or unregistered loses its pending hand-back;
                // the metadata is not touched, so the station is still in that vehicle's save.
                if (q.H?.V == null || q.H.V.IsDead() || !hosts.ContainsValue(q.H))
                {
                    handBacks.RemoveAt(i);
                    continue;
                }
                if (Time.time < q.At) { continue; }
                // Removed before the drop is tried, so a drop that throws is not retried on a
                // later tick; the catch only logs, and the slot keys stay as they were.
                handBacks.RemoveAt(i);
                try
                {
                    List<ItemStack> bag = new List<ItemStack>();
                    // Safety.Contents fills the bag from the block name and its saved data string;
                    // what goes into it is decided there.
                    Safety.Contents(q.H, q.Slot, q.Block, q.Data, bag);
                    // One and a half metres to the vehicle's right and one metre up.
                    Vector3 at = q.H.V.position + q.H.V.transform.right * 1.5f + Vector3.up;
                    GameManager.Instance.DropContentInLootContainerServer(-1, "DroppedLootContainer",
                        at, bag.ToArray(), false, Vector3.up);
                    // The slot's block, data and place keys are emptied only after the bag was
                    // dropped, so the station is either in the bag or still in the save, and the
                    // next load finds an empty slot.
                    Write(q.H.V, KeyBlock(q.Slot), "");
                    Write(q.H.V, KeyData(q.Slot), "");
                    Write(q.H.V, KeyAt(q.Slot), "");
                    // A module stranded while empty is freed again so the spot can take a new
                    // station; a stranded module that still names a block keeps its flag.
                    if (q.Slot < q.H.Modules.Length)
                    {
                        Module m = q.H.Modules[q.Slot];
                        if (m.Stranded && m.Block == "") { m.Stranded = false; }
                    }
                    VehicleManager.Instance?.TriggerSave();
                    // The stack count printed is one less than the bag's size.
                    Log.Out("[MobileWorkstations] the " + q.Block + " on " + q.H.V
                        + " (spot " + q.Slot + ") had no room on it any more: handed back in a bag beside it, with " + (bag.Count - 1) + " stacks it held");
                }
                catch (Exception e)
                {
                    Log.Warning("[MobileWorkstations] handing back the " + q.Block + " on " + q.H.V
                        + " failed (" + e.Message + "); it stays in the save");
                }
            }
        }

        /// <summary>
        /// For slot 3 the keys are "mws.slot3", "mws.slot3.te" and "mws.slot3.at"; deck pieces use
        /// their own indices from 100 up, such as "mws.slot101".
        /// </summary>
        static string KeyBlock(int _slot) { return "mws.slot" + _slot; }
        static string KeyData(int _slot) { return "mws.slot" + _slot + ".te"; }
        static string KeyAt(int _slot) { return "mws.slot" + _slot + ".at"; }

        /// <summary>
        /// Time.time of the next server tick and the next draw pass; both start at zero, so the
        /// first Update with a world does both.
        /// </summary>
        static float nextTick;
        static float nextDraw;
        /// <summary>
        /// The last visual flag word sent for each vehicle and slot, and when it was sent, under
        /// the combined key built in Flags.
        /// </summary>
        static readonly Dictionary<long, int> lastFlags = new Dictionary<long, int>();
        static readonly Dictionary<long, float> lastFlagsAt = new Dictionary<long, float>();

        /// <summary>The host for a vehicle, created and loaded on first use; null for anything this mod does not know.</summary>
        public static Host Of(EntityVehicle _v)
        {
            if (_v == null) { return null; }
            // A cached host for a different entity object means the id was reused: that host is
            // unloaded and dropped before a new one is built.
            if (hosts.TryGetValue(_v.entityId, out Host existing))
            {
                if (existing.V == _v) { return existing; }
                existing.Unload(); // the entity id was reused
                hosts.Remove(_v.entityId);
            }
            SlotSpec spec = SlotSpec.For(_v);
            // A vehicle that SlotSpec.For does not know gets no host and nothing is cached for it,
            // so the spec is asked again on every call.
            if (spec == null) { return null; }

            Host h = new Host(_v, spec);
            // Registered before its slots load, so anything that looks this vehicle up through Of
            // during loading gets this host instead of building another.
            hosts[_v.entityId] = h;

            List<int> stepOnto = new List<int>();
            // With four fixed slots, decks present and Modules.Length 108, i runs 0 to 3, jumps to
            // 100 on reaching 4, and loads 100 to 107; without decks it simply runs on to the end
            // of the array.
            for (int i = 0; i < h.Modules.Length; i++)
            {
                // after the fixed slots come the pieces on the decks
                if (i == spec.Slots.Length && spec.Decks != null) { i = SlotSpec.PieceBase; }
                // A jump to 100 past the end of a short array stops the loop.
                if (i >= h.Modules.Length) { break; }
                // A retired fixed slot is never loaded in place. If its metadata still names a
                // block it is remembered for MoveOntoDeck, which runs below after every deck piece
                // has loaded and taken its place.
                if (i < spec.Slots.Length && spec.Slots[i].Gone)
                {
                    if (Read(_v, KeyBlock(i)) != "") { stepOnto.Add(i); }
                    continue;
                }
                try
                {
                    Load(h, i);
                }
                catch (Exception e)
                {
                    // A slot that throws while loading becomes an empty stranded module, which
                    // ServerInstall refuses to fill, and its metadata is left as it was.
                    h.Modules[i] = new Module { Stranded = true };
                    Log.Warning("[MobileWorkstations] " + _v + " spot " + i
                        + " could not be loaded: " + e.Message + "; left in the save");
                }
            }
            // station decks: pieces that no longer fit where they stand are kept, with a warning
            for (int i = SlotSpec.PieceBase; spec.Decks != null && i < h.Modules.Length; i++)
            {
                Module m = h.Modules[i];
                if (!m.OnDeck || m.Block == "") { continue; }
                string why = Decks.Why(h, m.At.Deck, m.Block, m.At.X, m.At.Z, m.At.Rot, m.At.Y, i);
                if (why != null)
                {
                    Log.Warning("[MobileWorkstations] the " + m.Block + " on " + _v + " at " + m.At
                        + " no longer fits (" + why + "); placed anyway");
                }
            }
            // stations saved on retired spots move onto a deck
            foreach (int old in stepOnto)
            {
                // Each move is tried on its own, so one that throws leaves the other retired spots
                // still to be moved.
                try { MoveOntoDeck(h, old); }
                catch (Exception e)
                {
                    Log.Warning("[MobileWorkstations] " + _v + ": the station on retired spot " + old
                        + " could not be moved: " + e.Message);
                }
            }
            return h;
        }

        /// <summary>
        /// Found on a retired slot: the saved station goes to the deck place nearest to where it was
        /// mounted. If the vehicle has no decks, or they have no room, it is handed back beside the
        /// vehicle with what it was saved with.
        /// </summary>
        static void MoveOntoDeck(Host _h, int _old)
        {
            string block = Read(_h.V, KeyBlock(_old));
            string data = Read(_h.V, KeyData(_old));
            // An empty or unknown block is left in the metadata untouched.
            if (block == "" || Block.GetBlockByName(block, false) == null) { return; }
            if (_h.Spec.Decks == null)
            {
                Log.Warning("[MobileWorkstations] the " + block + " on retired spot " + _old + " of "
                    + _h.V + " has no deck to move to: handing it back");
                QueueHandBack(_h, _old, block, data);
                return;
            }
            // FreePiece gives a module index for a new piece, or a negative number when none is
            // free; a negative value skips the whole search, best stays at MaxValue, and the
            // station is handed back.
            int to = _h.FreePiece();
            SlotSpec.Slot retired = _old < _h.Spec.Slots.Length ? _h.Spec.Slots[_old] : null; // where it was mounted
            float best = float.MaxValue;
            Piece bestAt = default;
            // Every deck, rotation and cell is tried; each place Decks.Why accepts is scored by
            // the distance from the retired slot's position to the footprint's centre there, plus
            // 100 when the turned deck yaw differs from the slot's yaw by more than one degree.
            // Example: deck yaw 0 with rot 1 gives 90; against a slot yaw of 90, a place 2.5 away
            // scores 2.5, while the same place at rot 0 scores 102.5. The strict comparison keeps
            // the first of equal scores.
            for (int d = 0; d < _h.Spec.Decks.Length && to >= 0; d++)
            {
                DeckSpec deck = _h.Spec.Decks[d];
                for (int rot = 0; rot < 4; rot++)
                {
                    for (int z = 0; z < deck.D; z++)
                    {
                        for (int x = 0; x < deck.W; x++)
                        {
                            // Only places at height 0 are tried.
                            if (Decks.Why(_h, d, block, x, z, rot, 0, -1) != null) { continue; }
                            float score = 0f;
                            if (retired != null)
                            {
                                score = (deck.Centre(x, z, DeckSpec.Footprint(block, rot)) - retired.At).magnitude;
                                if (Mathf.Abs(Mathf.DeltaAngle(deck.Yaw + 90f * rot, retired.Yaw)) > 1f) { score += 100f; }
                            }
                            if (score < best) { best = score; bestAt = new Piece { Deck = d, X = x, Z = z, Rot = rot }; }
                        }
                    }
                }
            }
            if (best < float.MaxValue)
            {
                // The piece is set on the deck before the module gets its block, then its crate or
                // station is rebuilt from the saved data string.
                Module m = _h.Modules[to];
                _h.SetPiece(to, block, bestAt);
                m.Block = block;
                if (Crates.IsCrate(block))
                {
                    m.Crate = Crates.Make(_h, to, block);
                    if (data != "") { m.Crate.LoadBase64(data); }
                }
                else
                {
                    m.TE = new StationTE(_h, to, block);
                    if (data != "") { m.TE.Load(Convert.FromBase64String(data), TERead.Persistency); }
                }
                // Only the server writes: the new piece is saved, and the old slot's block and
                // data keys are emptied so the next load does not find the station there again.
                if (IsServer)
                {
                    Save(_h, to);
                    Write(_h.V, KeyBlock(_old), "");
                    Write(_h.V, KeyData(_old), "");
                }
                Log.Out("[MobileWorkstations] the " + block + " on retired spot " + _old + " of " + _h.V
                    + " moved onto deck " + bestAt.Deck + " cell " + bestAt.X + "," + bestAt.Z + " turned " + (bestAt.Rot * 90));
                return;
            }
            Log.Warning("[MobileWorkstations] the " + block + " on retired spot " + _old + " of " + _h.V
                + " has no room on its decks: handing it back");
            QueueHandBack(_h, _old, block, data);
        }

        /// <summary>The module under the aim in whichever of this mod's vehicles is nearest, and which one it is.</summary>
        public static int AimedAny(EntityPlayerLocal _p, out Host _host)
        {
            // Among hosts with a living vehicle and a module under the player's aim, the one whose
            // vehicle is nearest by squared distance wins, and a tie keeps the one met first.
            // Without any match the result is -1 with a null host.
            _host = null;
            int slot = -1;
            float nearest = float.MaxValue;
            foreach (KeyValuePair<int, Host> kvp in hosts)
            {
                Host h = kvp.Value;
                if (h == null || h.V == null || h.V.IsDead()) { continue; }
                int aimed = h.Aimed(_p);
                if (aimed < 0) { continue; }
                float d = (h.V.position - _p.position).sqrMagnitude;
                if (d >= nearest) { continue; }
                nearest = d;
                slot = aimed;
                _host = h;
            }
            return slot;
        }

        /// <summary>Release the vehicle's modules.</summary>
        public static void Forget(EntityVehicle _v)
        {
            // Removes the entry only when it belongs to this very entity, so forgetting an old
            // vehicle cannot unload a newer one that reused its id.
            if (_v != null && hosts.TryGetValue(_v.entityId, out Host h) && h.V == _v)
            {
                h.Unload();
                hosts.Remove(_v.entityId);
            }
        }

        /// <summary>
        /// Logs through Once.Error keyed by block, step, exception type and throwing method, so a
        /// failure that repeats every tick is logged once while a different failure on the same
        /// module still gets its own line. The module is not disabled: the next tick or draw tries
        /// it again.
        /// </summary>
        static void Failed(Host _h, int _slot, string _step, Exception _e)
        {
            // the failing site is part of the key: each distinct failure is said once
            string block = _h.Modules[_slot].Block;
            string site = _e.TargetSite != null
                ? _e.TargetSite.DeclaringType + "." + _e.TargetSite.Name
                : "?";
            string key = block + "|" + _step + "|" + _e.GetType().FullName + "|" + site;
            Once.Error(key, "[MobileWorkstations] the " + (block == "" ? "spot" : block) + " on " + _h.V
                + " spot " + _slot + " failed its " + _step + " in " + site
                + " (another mod's patch on the game's workstation?); said once, it keeps trying: " + _e);
        }

        /// <summary>
        /// Between passes it returns early: the server ticks once a second, and any machine that is
        /// not a dedicated server draws every half second, both timed by Time.time.
        /// </summary>
        public static void Update()
        {
            // no world: everything is forgotten
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            // With no world, every host, queued hand-back and helper cache is dropped without
            // unloading or saving, so the next world builds its hosts afresh.
            if (world == null)
            {
                if (hosts.Count > 0) { hosts.Clear(); }
                handBacks.Clear();
                Crates.ForgetQuiet();
                StationTakes.Forget();
                Once.Clear();
                StationTE.ForgetChunks();
                return;
            }

            float now = Time.time;
            bool tick = IsServer && now >= nextTick;
            bool draw = !GameManager.IsDedicatedServer && now >= nextDraw;
            if (!tick && !draw) { return; }

            // Of is called for every living vehicle, which is where new vehicles get their hosts;
            // vehicles that Of rejects are still looked up as yards.
            live.Clear();
            liveYards.Clear();
            foreach (Entity e in world.Entities.list)
            {
                if (!(e is EntityVehicle v) || v.IsDead()) { continue; }
                Host h = Of(v);
                if (h != null) { live.Add(h); }
                Yard y = Yard.Of(v);
                if (y != null) { liveYards.Add(y); }
            }
            // Hand-backs run after the host list was rebuilt and before the yard tick; a failure
            // here is logged once per exception type.
            if (tick && handBacks.Count > 0)
            {
                try { HandBacks(); }
                catch (Exception e)
                {
                    Once.Error("handback|" + e.GetType().FullName, "[MobileWorkstations] handing back failed; said once: " + e);
                }
            }
            if (tick)
            {
                try { Yard.Tick(); }
                catch (Exception e)
                {
                    Once.Error("yard tick|" + e.GetType().FullName + "|" + e.TargetSite,
                        "[MobileWorkstations] the yard's tick failed; said once: " + e);
                }
            }
            if (draw)
            {
                foreach (Yard y in liveYards)
                {
                    try { y.DrawAll(); }
                    catch (Exception e)
                    {
                        Once.Error("yard draw|" + e.GetType().FullName + "|" + e.TargetSite,
                            "[MobileWorkstations] drawing a yard failed; said once: " + e);
                    }
                }
            }

            if (tick)
            {
                // The next tick is scheduled one second on, counted from this frame's time.
                nextTick = now + 1f;
                foreach (Host h in live)
                {
                    for (int i = 0; i < h.Modules.Length; i++)
                    {
                        Module m = h.Modules[i];
                        // Crate modules have no tick: a reader who left is released and, when
                        // dirty, the crate gets a throttled save.
                        if (m.TE == null)
                        {
                            // a crate only saves; a player who went away is let go
                            if (m.Crate != null)
                            {
                                try
                                {
                                    if (m.AccessedBy >= 0 && !(world.GetEntity(m.AccessedBy) is EntityPlayer))
                                    {
                                        m.AccessedBy = -1; // the player went away without closing
                                    }
                                    // Dirty together with NextSave limits a module to one save
                                    // every five seconds; FlushAll ignores that limit.
                                    if (m.Dirty && now >= m.NextSave) { Save(h, i); }
                                }
                                catch (Exception e) { Failed(h, i, "save", e); }
                            }
                            continue;
                        }
                        // the player went away without closing the window
                        if (m.AccessedBy >= 0 && !(world.GetEntity(m.AccessedBy) is EntityPlayer))
                        {
                            m.AccessedBy = -1;
                        }
                        // with a player reading it the window is the whole truth;
                        // ticking here too would fight the packets that keep it updated
                        if (m.AccessedBy < 0)
                        {
                            try { m.TE.UpdateTick(world); }
                            catch (Exception e) { Failed(h, i, "tick", e); }
                        }
                        try
                        {
                            // Save and Flags share one try, so a save that throws also skips this
                            // tick's flag broadcast.
                            if (m.Dirty && now >= m.NextSave) { Save(h, i); }
                            Flags(h, i, now);
                        }
                        catch (Exception e) { Failed(h, i, "save", e); }
                    }
                }
            }

            if (draw)
            {
                // Every module index is drawn, empty ones included.
                nextDraw = now + 0.5f;
                foreach (Host h in live)
                {
                    for (int i = 0; i < h.Modules.Length; i++)
                    {
                        try { h.Draw(i); }
                        catch (Exception e) { Failed(h, i, "draw", e); }
                    }
                }
            }
        }

        // ---- metadata ----------------------------------------------------

        static ItemValue Meta(EntityVehicle _v)
        {
            // The metadata lives on the vehicle item's ItemValue; without one, Read returns "" and
            // Write does nothing.
            return _v.GetVehicle()?.itemValue;
        }

        static string Read(EntityVehicle _v, string _key)
        {
            ItemValue m = Meta(_v);
            // A missing key, a null value and missing metadata all read as "", which every caller
            // takes as an empty slot.
            return m != null && m.TryGetMetadata(_key, out string s) && s != null ? s : "";
        }

        static void Write(EntityVehicle _v, string _key, string _value)
        {
            // A null value is written as "".
            Meta(_v)?.SetMetadata(_key, _value ?? "");
        }

        // ---- loading ------------------------------------------------------

        static void Load(Host _h, int _slot)
        {
            Module s = _h.Modules[_slot];
            // An empty block key leaves the module exactly as it was built.
            string block = Read(_h.V, KeyBlock(_slot));
            if (block == "") { return; } // empty slot

            if (Block.GetBlockByName(block, false) == null)
            {
                // The mod is gone. The metadata is left exactly as it was, so
                // reinstalling the mod brings the station back.
                s.Stranded = true;
                Log.Warning("[MobileWorkstations] " + _h.V + " spot " + _slot + " holds " + block
                    + ", which this game does not have (its mod removed?); left in the save");
                return;
            }

            if (Host.IsPiece(_slot))
            {
                // the deck it lives on must still be one the vehicle has, and the place free
                if (!Piece.TryParse(Read(_h.V, KeyAt(_slot)), out Piece at) || !_h.SetPiece(_slot, block, at))
                {
                    Log.Warning("[MobileWorkstations] the " + block + " on " + _h.V + " (piece " + _slot + ") has no place on its decks: handing it back");
                    s.Stranded = true;
                    QueueHandBack(_h, _slot, block, Read(_h.V, KeyData(_slot)));
                    return;
                }
            }
            s.Block = block;
            string data = Read(_h.V, KeyData(_slot));
            // Crate data is passed on as the Base64 string; station data is decoded here.
            if (Crates.IsCrate(block))
            {
                s.Crate = Crates.Make(_h, _slot, block);
                if (data != "") { s.Crate.LoadBase64(data); }
                return;
            }
            s.TE = new StationTE(_h, _slot, block);
            if (data != "")
            {
                // Only a FormatException is caught here, leaving an empty station; any other
                // exception reaches the catch in Of, which strands the slot.
                try { s.TE.Load(Convert.FromBase64String(data), TERead.Persistency); }
                catch (FormatException)
                {
                    Log.Warning("[MobileWorkstations] the " + block + " on " + _h.V
                        + " had an unreadable save; it starts empty");
                }
            }
        }

        /// <summary>Flush unsaved changes: the server is about to close.</summary>
        internal static void FlushAll()
        {
            // Saves every dirty station or crate at once, ignoring the five-second throttle,
            // including hosts whose vehicle has left the entity list as long as V is still set;
            // clean and empty modules are skipped.
            foreach (Host h in hosts.Values)
            {
                if (h?.V == null) { continue; }
                for (int i = 0; i < h.Modules.Length; i++)
                {
                    Module s = h.Modules[i];
                    if (!s.Dirty) { continue; }
                    if (s.TE != null || s.Crate != null) { Save(h, i); }
                }
            }
            Yard.FlushAll();
        }

        // ---- saving -------------------------------------------------------

        public static void Save(Host _h, int _slot)
        {
            Module s = _h.Modules[_slot];
            // Dirty is cleared and NextSave pushed five seconds on before anything is written, so
            // anything that marks the module dirty afterwards is saved on a later tick.
            s.Dirty = false;
            s.NextSave = Time.time + 5f;
            Write(_h.V, KeyBlock(_slot), s.Block);
            // Station persistency bytes, the crate's Base64, or "" when the slot holds neither,
            // which is how a station taken off is saved empty.
            Write(_h.V, KeyData(_slot), s.TE != null ? Convert.ToBase64String(s.TE.Bytes(TEWrite.Persistency))
                : s.Crate != null ? s.Crate.Base64() : "");

            // watchers that are not inside the window are brought up to date
            if (s.TE != null)
            { Net.StationToAll(_h.V, _slot, s.TE.Bytes(TEWrite.ToClient), s.AccessedBy); }
            if (s.Crate != null)
            { Net.CrateToAll(_h.V, _slot, s.Crate.Bytes(CrateTE.HasLock), s.AccessedBy); }
            // Only pieces have a place key, written as "" once the piece is off the deck or has no
            // block, so Load then finds no place.
            if (Host.IsPiece(_slot))
            {
                // pieces belong to the vehicle's decks: where each one stands is part of the save
                Write(_h.V, KeyAt(_slot), s.OnDeck && s.Block != "" ? s.At.ToString() : "");
            }

            // Every save asks the vehicle manager to save.
            VehicleManager.Instance?.TriggerSave();
        }

        /// <summary>Called once a station has changed, whichever side noticed.</summary>
        public static void Modified(StationTE _te)
        {
            Host h = _te.Owner;
            Module s = h?.Get(_te.Slot);
            // The module must still hold this exact tile entity; a station replaced or taken off
            // since is ignored.
            if (s == null || s.TE != _te) { return; }
            // On the server the change is only marked; the next tick allowed to save writes it. A
            // client instead sends its ToServer bytes, which FromClient accepts only from the
            // player recorded as reading the station.
            if (IsServer) { s.Dirty = true; return; }
            Net.ToServer(h.V, _te.Slot, _te.Bytes(TEWrite.ToServer));
        }

        static void Flags(Host _h, int _slot, float _now)
        {
            StationTE te = _h.Modules[_slot].TE;
            // Bit 1 burning, 2 crafting, then 4, 8 and 16 for the first three tool stacks.
            // Example: burning with tools 0 and 2 gives 1|4|16 = 21, and ApplyVisual turns that
            // back into Burning, not Crafting, and ToolMask (21>>2)&7 = 5.
            int f = (te.IsBurning ? 1 : 0) | (te.IsCrafting ? 2 : 0);
            ItemStack[] tools = te.Tools;
            for (int i = 0; i < tools.Length && i < 3; i++)
            {
                if (!tools[i].IsEmpty()) { f |= 4 << i; }
            }
            // Entity 1234 with slot 101 gives 1234*256+101 = 316005; keys stay distinct while the
            // slot fits in eight bits, 0 to 255.
            long key = ((long)_h.V.entityId << 8) | (uint)_slot;
            // Sent when the flags change, and at least every ten seconds even when they do not;
            // otherwise nothing goes out.
            if (!lastFlags.TryGetValue(key, out int old) || old != f
                || !lastFlagsAt.TryGetValue(key, out float at) || _now - at > 10f)
            {
                lastFlags[key] = f;
                lastFlagsAt[key] = _now;
                Net.Visual(_h.V, _slot, f);
            }
        }

        // ---- installing and removing --------------------------------------

        /// <summary>Which station or crate the player holds or carries that fits this slot.</summary>
        public static string StationFor(EntityPlayerLocal _p, SlotSpec.Slot _slot)
        {
            // The held item wins when it is a station or crate that fits; then carried stations in
            // SlotSpec.Stations order, then crates in Crates.Kinds order. Null when nothing fits
            // or the player has no inventory UI.
            if (_p == null || _slot == null) { return null; }
            // the held item first
            ItemValue held = _p.inventory?.holdingItemItemValue;
            if (held != null && !held.IsEmpty() && held.ItemClass != null)
            {
                string inHand = held.ItemClass.GetItemName();
                if (SlotSpec.IsThing(inHand) && SlotSpec.Fits(inHand, _slot)) { return inHand; }
            }
            XUiM_PlayerInventory pinv = LocalPlayerUI.GetUIForPlayer(_p)?.xui?.PlayerInventory;
            if (pinv == null) { return null; }
            // stations before crates
            foreach (string name in SlotSpec.Stations)
            {
                ItemValue item = ItemClass.GetItem(name, false);
                if (item == null || item.IsEmpty() || !SlotSpec.Fits(name, _slot)
                    || !pinv.HasItem(new ItemStack(item, 1)))
                {
                    continue;
                }
                return name;
            }
            foreach (string name in Crates.Kinds)
            {
                ItemValue item = ItemClass.GetItem(name, false);
                if (item == null || item.IsEmpty() || !SlotSpec.Fits(name, _slot)
                    || !pinv.HasItem(new ItemStack(item, 1)))
                {
                    continue;
                }
                return name;
            }
            return null;
        }

        /// <summary>The station carried that simply is not built to fit this spot: what the refusal names.</summary>
        public static string TooBigFor(EntityPlayerLocal _p, SlotSpec.Slot _slot)
        {
            // The first carried station the slot allows but FitsSize rejects, so the one turned
            // away by size alone; crates are not considered.
            XUiM_PlayerInventory pinv = LocalPlayerUI.GetUIForPlayer(_p)?.xui?.PlayerInventory;
            if (pinv == null || _slot == null) { return null; }
            foreach (string name in SlotSpec.Stations)
            {
                ItemValue item = ItemClass.GetItem(name, false);
                if (item == null || item.IsEmpty() || !SlotSpec.Allowed(name, _slot) || SlotSpec.FitsSize(name, _slot)
                    || !pinv.HasItem(new ItemStack(item, 1)))
                {
                    continue;
                }
                return name;
            }
            return null;
        }

        /// <summary>
        /// A player asked to bolt a station on. The client takes it from the
        /// player's bag; the server gives it back if it refuses.
        /// </summary>
        public static void RequestInstall(Host _h, int _slot, EntityPlayerLocal _p)
        {
            // Only fixed slots can be installed here; deck pieces go through RequestPlace, and
            // ServerInstall refuses piece indices as well.
            if (_h == null || _slot < 0 || _slot >= _h.Spec.Slots.Length) { return; }
            string block = StationFor(_p, _h.Spec.Slots[_slot]);
            XUiM_PlayerInventory pinv = LocalPlayerUI.GetUIForPlayer(_p)?.xui?.PlayerInventory;
            if (block == null || pinv == null) { return; }
            ItemValue item = ItemClass.GetItem(block, false);
            // The item leaves the bag before the server answers; every refusal in ServerInstall
            // calls Give to return it.
            pinv.RemoveItems(new List<ItemStack> { new ItemStack(item, 1) }, 1);
            // On the host the install runs directly with no ClientInfo, which the server methods
            // read as the local primary player.
            if (IsServer) { ServerInstall(_h.V.entityId, _slot, block, null); }
            else { Net.Request(Net.Op.Install, _h.V, _slot, block); }
        }

        public static void RequestRemove(Host _h, int _slot)
        {
            if (_h == null || _slot < 0) { return; }
            // Nothing is taken from the player here: the station reaches them only when the server
            // accepts and calls Give.
            if (IsServer) { ServerRemove(_h.V.entityId, _slot, null); }
            else { Net.Request(Net.Op.Remove, _h.V, _slot); }
        }

        internal static Host HostById(int _id)
        {
            // Null when the id is no entity, not a vehicle, or a vehicle Of does not know; Of also
            // builds the host on first look.
            return Of(GameManager.Instance.World.GetEntity(_id) as EntityVehicle);
        }

        /// <summary>The game's own lock rules for a remote (or server-side) asker.</summary>
        internal static bool LockedFor(EntityVehicle _v, ClientInfo _who)
        {
            // A null asker is the host's own player and is never locked out. Otherwise the lock
            // applies only when the vehicle has a lock, it is engaged, and the asker is neither
            // owner nor allowed user.
            if (_who == null || _v == null || !_v.isLocked || !_v.hasLock()) { return false; }
            PlatformUserIdentifierAbs id = _who.InternalId;
            return !_v.IsOwner(id) && !_v.isAllowedUser(id);
        }

        public static void ServerInstall(int _vehicle, int _slot, string _block, ClientInfo _who)
        {
            Host h = HostById(_vehicle);
            // the vehicle's lock keeps stations from being installed as well
            if (h != null && LockedFor(h.V, _who))
            {
                Give(_who, _block); // the client already took it out of the bag
                Net.Refuse(_who, "ttLocked");
                return;
            }
            Module slot = h?.Get(_slot);
            // The player whose reach is checked: the remote asker, else the host's primary player,
            // else -1, which InReach always rejects.
            int who = _who != null ? _who.entityId : (GameManager.Instance.World.GetPrimaryPlayer() is EntityAlive alive ? alive.entityId : -1);
            // Refused for a missing module, a deck piece, an occupied or stranded slot, a name
            // that is no station or crate, a slot it does not fit, or a player out of reach; the
            // block is handed back with one generic refusal key. A null host stops at the first
            // test, before SlotAt is reached.
            if (slot == null || Host.IsPiece(_slot) || slot.Block != "" || slot.Stranded
                || !SlotSpec.IsThing(_block) || !(h.SlotAt(_slot) is SlotSpec.Slot sp) || !SlotSpec.Fits(_block, sp) || !InReach(h, who))
            {
                Give(_who, _block);
                Net.Refuse(_who, "mwsCannotInstall");
                return;
            }
            slot.Block = _block;
            if (Crates.IsCrate(_block))
            {
                slot.Crate = Crates.Make(h, _slot, _block);
                // A new crate is claimed with the installer's platform id, or the local user's id
                // on the host.
                slot.Crate.Claim(_who != null ? _who.InternalId : Platform.PlatformManager.InternalLocalUserIdentifier);
            }
            else { slot.TE = new StationTE(h, _slot, _block); }
            // Saved first, then every client learns the new block, then for a crate its lock state
            // goes to everyone (-1).
            Save(h, _slot);
            Net.Installed(h.V, _slot, _block);
            if (slot.Crate != null) { Net.CrateState(-1, h.V, _slot, slot.Crate.Bytes(CrateTE.HasLock), 0); }
            h.Draw(_slot);
            Log.Out("[MobileWorkstations] " + _block + " bolted onto " + h.V + " spot " + _slot);
        }

        public static void ServerRemove(int _vehicle, int _slot, ClientInfo _who)
        {
            Host h = HostById(_vehicle);
            // No Give on any refusal here: nothing was taken from the player.
            if (h != null && LockedFor(h.V, _who)) { Net.Refuse(_who, "ttLocked"); return; }
            Module slot = h?.Get(_slot);
            int who = _who != null ? _who.entityId : (GameManager.Instance.World.GetPrimaryPlayer() is EntityAlive alive ? alive.entityId : -1);
            // A slot that carries something on top is refused before anything else is checked.
            if (h != null && h.Carries(_slot)) { Net.Refuse(_who, "mwsCrateOnTop"); return; }
            // Empty means the station's own IsEmpty, or for a crate IsEmptyNow; a module with
            // neither counts as not empty and is refused.
            bool empty = slot != null && (slot.TE != null ? slot.TE.IsEmpty
                : slot.Crate != null && slot.Crate.IsEmptyNow);
            // Also refused while any window is open on it, a remote reader's or the host's own.
            if (slot == null || !empty || slot.AccessedBy >= 0 || slot.HostOpen || !InReach(h, who))
            {
                Net.Refuse(_who, "mwsEmptyFirst");
                return;
            }
            // somebody else's crate may not be taken off
            if (slot.Crate != null && !slot.Crate.MayTakeOff(_who != null ? _who.InternalId : Platform.PlatformManager.InternalLocalUserIdentifier))
            {
                Net.Refuse(_who, "mwsCrateNotYours");
                return;
            }
            // Cleared, saved empty (the place key too for a piece), taken off the deck, announced,
            // drawn, and only then given back.
            string block = slot.Block;
            slot.Block = "";
            slot.TE = null;
            slot.Crate = null;
            Save(h, _slot);
            h.ClearPiece(_slot);
            Net.Installed(h.V, _slot, "");
            h.Draw(_slot);
            Give(_who, block);
            Log.Out("[MobileWorkstations] " + block + " taken off " + h.V + " spot " + _slot);
        }

        // ---- station decks: placing a station onto the load bed ----

        /// <summary>A player places a block from the backpack onto the bed. The client takes it from the bag; the server gives it back if it refuses.</summary>
        public static void RequestPlace(Host _h, int _deck, int _x, int _z, int _rot, int _y, string _block, EntityPlayerLocal _p)
        {
            XUiM_PlayerInventory pinv = LocalPlayerUI.GetUIForPlayer(_p)?.xui?.PlayerInventory;
            ItemValue item = ItemClass.GetItem(_block, false);
            // Returns without a word when there is no host or inventory, the item is unknown, or
            // the player does not carry one.
            if (_h == null || pinv == null || item == null || item.IsEmpty() || !pinv.HasItem(new ItemStack(item, 1)))
            {
                return;
            }
            pinv.RemoveItems(new List<ItemStack> { new ItemStack(item, 1) }, 1);
            // Rot & 3 keeps the rotation in 0 to 3: 5 becomes 1, and -1 becomes 3.
            Piece at = new Piece { Deck = _deck, X = _x, Z = _z, Rot = _rot & 3, Y = _y };
            if (IsServer) { ServerPlace(_h.V.entityId, _block, at, null); }
            else { Net.Request(Net.Op.StationPlace, _h.V, -1, _block + "|" + at); }
        }

        /// <summary>Server side: the block goes on the bed, and everybody is told.</summary>
        public static void ServerPlace(int _vehicle, string _block, Piece _at, ClientInfo _who)
        {
            Host h = HostById(_vehicle);
            if (h != null && LockedFor(h.V, _who)) { Give(_who, _block); Net.Refuse(_who, "ttLocked"); return; }
            int who = _who != null ? _who.entityId : (GameManager.Instance.World.GetPrimaryPlayer() is EntityAlive alive ? alive.entityId : -1);
            // The first reason wins: a missing host or deck, a deck index out of range, a block
            // that cannot be placed or a player out of reach all give the generic key; otherwise
            // Decks.Why's own reason, null when the place fits.
            string why = h == null || h.Spec.Decks == null || _at.Deck < 0 || _at.Deck >= h.Spec.Decks.Length
                || !Decks.Placeable(_block) ? "mwsCannotInstall" : !InReach(h, who) ? "mwsCannotInstall"
                : Decks.Why(h, _at.Deck, _block, _at.X, _at.Z, _at.Rot, _at.Y, -1);
            // stacking on another player's piece is refused once the place itself fits
            if (why == null && !h.MayStackOn(_at.Deck, _block, _at.X, _at.Z, _at.Rot, _at.Y,
                _who != null ? _who.InternalId : Platform.PlatformManager.InternalLocalUserIdentifier)) { why = "mwsStackNotYours"; }
            // MayStackOn runs only when why is still null, which already rules out a null host; a
            // free piece index is then needed, and none left means the deck is full.
            int to = why == null ? h.FreePiece() : -1;
            if (why == null && to < 0) { why = "mwsDeckFull"; }
            if (why != null)
            {
                // Every refusal hands the block back, since RequestPlace already took it.
                Give(_who, _block);
                Net.Refuse(_who, why);
                return;
            }
            Module s = h.Modules[to];
            // The piece is set on the deck before the block is assigned, so Save writes its place
            // key.
            h.SetPiece(to, _block, _at);
            s.Block = _block;
            if (Crates.IsCrate(_block))
            {
                s.Crate = Crates.Make(h, to, _block);
                s.Crate.Claim(_who != null ? _who.InternalId : Platform.PlatformManager.InternalLocalUserIdentifier);
            }
            else { s.TE = new StationTE(h, to, _block); }
            Save(h, to);
            // Clients get "block|place" so they set the same piece on their copy of the deck.
            Net.Installed(h.V, to, _block + "|" + _at);
            if (s.Crate != null) { Net.CrateState(-1, h.V, to, s.Crate.Bytes(CrateTE.HasLock), 0); }
            h.Draw(to);
            Log.Out("[MobileWorkstations] " + _block + " placed on " + h.V + " deck " + _at.Deck + " cell " + _at.X + "," + _at.Z + " turned " + (_at.Rot * 90) + " (piece " + to + ")");
        }

        /// <summary>The block goes back to whoever asked.</summary>
        public static void Give(ClientInfo _who, string _block)
        {
            // A null or empty name gives nothing; a null asker means the host's own player.
            if (string.IsNullOrEmpty(_block)) { return; }
            if (_who != null) { Net.Give(_who, _block); return; }
            GiveLocal(_block);
        }

        /// <summary>The local player gets the block, or it is dropped at their feet.</summary>
        public static void GiveLocal(string _block)
        {
            EntityPlayerLocal p = GameManager.Instance.World?.GetPrimaryPlayer();
            ItemValue v = ItemClass.GetItem(_block, false);
            if (p == null || v == null || v.IsEmpty()) { return; }
            ItemStack s = new ItemStack(v, 1);
            XUiM_PlayerInventory pinv = LocalPlayerUI.GetUIForPlayer(p)?.xui?.PlayerInventory;
            // Falls back to a drop at the player's feet when there is no inventory UI or AddItem
            // returns false.
            if (pinv == null || !pinv.AddItem(s))
            {
                GameManager.Instance.ItemDropServer(s, p.GetPosition() + Vector3.up, Vector3.zero, p.entityId);
            }
        }

        /// <summary>Standing by the vehicle, in it, or on one joined to it.</summary>
        public static bool InReach(Host _h, int _playerId)
        {
            // Any id that is not a player, -1 included, is never in reach. Example: standing 8.5 m
            // from the vehicle's position is in reach, 10 m is not, unless the player is attached
            // to this vehicle or rides one Joined lists with it.
            EntityPlayer p = GameManager.Instance.World.GetEntity(_playerId) as EntityPlayer;
            if (p == null || _h == null || _h.V == null)
            {
                return false;
            }
            // attached to the vehicle, or close to it
            if (p.AttachedToEntity == _h.V || (p.position - _h.V.position).magnitude <= 9f) { return true; }
            // riding on one of the group but not this one's seat
            return p.AttachedToEntity is EntityVehicle joined && Joined(_h.V).Contains(joined);
        }

        // ---- opening --------------------------------------------------------

        /// <summary>A request to open a station (client side).</summary>
        public static void Open(Host _h, int _slot)
        {
            Module m = _h?.Get(_slot);
            // An empty slot opens nothing.
            if (m == null || m.Block == "") { return; }
            if (IsServer)
            {
                // busy: another player's window, or a take holds it
                if (m.TE == null || m.AccessedBy >= 0 || StationTakes.HostHolds(_h, _slot))
                {
                    EntityPlayerLocal p = GameManager.Instance.World.GetPrimaryPlayer();
                    if (p != null) { GameManager.ShowTooltip(p, Localization.Get("mwsInUse", false), string.Empty, "ui_denied", null); }
                    return;
                }
                // HostOpen is set at once, so ServerOpen and ServerRemove refuse others during the
                // two frames before the window appears.
                m.HostOpen = true;
                GameManager.Instance.StartCoroutine(OpenSoon(_h, _slot));
            }
            else
            {
                // A client checks only StationTakes.Busy itself; everything else is the server's
                // decision, whose reply FromServer turns into an open window.
                if (StationTakes.Busy(_h, _slot))
                {
                    EntityPlayerLocal p = GameManager.Instance.World.GetPrimaryPlayer();
                    if (p != null) { GameManager.ShowTooltip(p, Localization.Get("mwsInUse", false), string.Empty, "ui_denied", null); }
                    return;
                }
                Net.Request(Net.Op.Open, _h.V, _slot);
            }
        }

        /// <summary>Opens the window two frames later, unless it was given up meanwhile.</summary>
        static System.Collections.IEnumerator OpenSoon(Host _h, int _slot)
        {
            yield return null;
            yield return null;
            Module m = _h.Get(_slot);
            // Closed clears HostOpen, so a close that came in between means nothing opens.
            if (m != null && m.HostOpen) { OpenWindow(_h, _slot); }
        }

        /// <summary>Opens the game's own window on one of this vehicle's stations (client side).</summary>
        public static void OpenWindow(Host _h, int _slot)
        {
            LocalPlayerUI ui = LocalPlayerUI.GetUIForPrimaryPlayer();
            Module slot = _h.Get(_slot);
            if (ui == null || slot == null || slot.TE == null) { return; }
            string block = slot.Block;
            // Combining stations open their own window and skip the workstation lookup below.
            if (slot.TE.Combiner) { CombineStation.Open(ui, slot.TE); return; }
            string window = WindowName(block);
            XUiC_WorkstationWindowGroup ctl = null;
            if (ui.windowManager.TryGetWindow(window, out GUIWindow w) && w is XUiWindowGroup wg)
            {
                ctl = wg.Controller as XUiC_WorkstationWindowGroup;
            }
            if (ctl == null)
            {
                Log.Warning("[MobileWorkstations] no window '" + window + "' for the " + block);
                // With no window, Closed releases the claim: on the host HostOpen is cleared, a
                // client tells the server it closed.
                Closed(slot.TE);
                return;
            }
            // The tile entity is set before the window opens so the window shows this station.
            ctl.SetTileEntity(slot.TE);
            ui.windowManager.Open(window, true);
            // A sound plays only when the station's workstation data names one.
            WorkstationData wd = CraftingManager.GetWorkstationData(block);
            if (wd != null && !string.IsNullOrEmpty(wd.OpenSound))
            {
                Audio.Manager.PlayInsidePlayerHead(wd.OpenSound, -1, 0f, false, false);
            }
        }

        public static string WindowName(string _block)
        {
            if (SlotSpec.IsCombiner(_block)) { return "combine"; }
            WorkstationData def = CraftingManager.GetWorkstationData(_block);
            // Without workstation data or with an empty window name the fallback is "workstation_"
            // plus the block name. For the forge with smelting disabled "_nosmelting" is appended
            // to whichever name was chosen.
            string window = def != null && def.WorkstationWindow != "" ? def.WorkstationWindow : "workstation_" + _block;
            // the forge has its own window when smelting is off
            if (_block == "forge" && XUiM_Recipes.DisableSmelter)
            {
                window += "_nosmelting";
            }
            return window;
        }

        /// <summary>Server side: read the station and send it to the one player.</summary>
        public static void ServerOpen(Host _h, int _slot, ClientInfo _who)
        {
            Module slot = _h?.Get(_slot);
            // the vehicle's lock keeps the station shut too
            if (_h != null && LockedFor(_h.V, _who)) { Net.Refuse(_who, "ttLocked", _h.V, _slot); return; }
            // Refused when there is no station tile entity, no asker, another reader, the host's
            // own window open, or a player out of reach.
            if (slot == null || slot.TE == null || _who == null || slot.AccessedBy >= 0 || slot.HostOpen
                || !InReach(_h, _who.entityId))
            {
                Net.Refuse(_who, "mwsInUse", _h?.V, _slot);
                return;
            }
            // From here until ServerClose, or until the tick finds this player gone, only they may
            // send contents, and the tick leaves the station alone.
            slot.AccessedBy = _who.entityId;
            Net.ToClient(_who.entityId, _h.V, _slot, slot.TE.Bytes(TEWrite.ToClient));
        }

        public static void ServerClose(Host _h, int _slot, ClientInfo _who)
        {
            Module slot = _h?.Get(_slot);
            // Only the recorded reader releases the station; a close from anybody else is ignored.
            if (slot != null && _who != null && slot.AccessedBy == _who.entityId) { slot.AccessedBy = -1; }
        }

        /// <summary>Client side: the window is gone, whoever closed it.</summary>
        public static void Closed(StationTE _te)
        {
            Host h = _te.Owner;
            Module s = h?.Get(_te.Slot);
            if (s == null) { return; }
            if (IsServer)
            {
                // On the host the window only releases its claim and marks the station dirty; the
                // save follows on a later tick.
                s.HostOpen = false;
                s.Dirty = true;
                return;
            }
            Net.Request(Net.Op.Close, h.V, _te.Slot);
        }

        // ---- contents and refusals ----------------------------------------

        /// <summary>A client sent its window's contents: take them.</summary>
        public static void FromClient(Host _h, int _slot, byte[] _bytes, ClientInfo _who)
        {
            Module s = _h?.Get(_slot);
            // Contents are taken only from the player recorded as reading; Dirty is set only when
            // Load reports true.
            if (s == null || s.TE == null || _who == null || s.AccessedBy != _who.entityId) { return; }
            if (s.TE.Load(_bytes, TERead.FromClient))
            {
                s.Dirty = true;
            }
        }

        /// <summary>The server has sent a station's contents (or changes).</summary>
        public static void FromServer(Host _h, int _slot, byte[] _bytes)
        {
            // a pending take gets the packet first
            if (StationTakes.Granted(_h, _slot, _bytes)) { return; }
            Module slot = _h?.Get(_slot);
            if (slot == null || slot.Block == "") { return; }
            // A client builds the station's tile entity on the first packet for it.
            if (slot.TE == null) { slot.TE = new StationTE(_h, _slot, slot.Block); }
            // When Load reports true the window opens, so the server's reply to an open request is
            // what shows it.
            if (slot.TE.Load(_bytes, TERead.FromServer))
            {
                OpenWindow(_h, _slot);
            }
        }

        /// <summary>A station appeared or went (installed or taken off).</summary>
        public static void ApplyInstalled(Host _h, int _slot, string _block)
        {
            Module s = _h?.Get(_slot);
            if (s == null) { return; }
            // decks: "block|at" places the piece on the deck, an empty block takes it off again
            string block = _block ?? "";
            Piece at = default;
            int bar = block.IndexOf('|');
            // "name|place" gives block "name" with the place parsed; with no bar the whole string
            // is the block and hasAt stays false. A fixed slot ignores any place.
            bool hasAt = bar >= 0 && Piece.TryParse(block.Substring(bar + 1), out at);
            if (bar >= 0) { block = block.Substring(0, bar); }
            if (Host.IsPiece(_slot))
            {
                // A piece whose place cannot be parsed is not set on the deck but still gets its
                // block below.
                if (block != "" && hasAt) { _h.SetPiece(_slot, block, at); }
                else if (block == "") { _h.ClearPiece(_slot); }
            }
            s.Block = block;
            // A fresh, empty station or crate is built; its contents arrive in later packets.
            s.TE = s.Block != "" && !Crates.IsCrate(s.Block) ? new StationTE(_h, _slot, s.Block) : null;
            s.Crate = s.Block != "" && Crates.IsCrate(s.Block) ? Crates.Make(_h, _slot, s.Block) : null;
            _h.Draw(_slot);
        }

        public static void ApplyVisual(Host _h, int _slot, int _flags)
        {
            Module s = _h?.Get(_slot);
            if (s == null) { return; }
            // Decodes the flag word Flags built: bit 1, bit 2, and three tool bits from bit 4 up.
            s.Burning = (_flags & 1) != 0;
            s.Crafting = (_flags & 2) != 0;
            s.ToolMask = (_flags >> 2) & 7;
            _h.Draw(_slot);
        }

        /// <summary>The name of the open window on one of this mod's stations, or null (client side).</summary>
        public static string OpenStationWindow(LocalPlayerUI _ui) { return OpenStationWindow(_ui, out _); }

        /// <summary>
        /// Also hands over the station's tile entity behind the open window.
        /// </summary>
        public static string OpenStationWindow(LocalPlayerUI _ui, out StationTE _te)
        {
            // The combining window is checked first, then each station kind's window. An open
            // workstation window counts only when its tile entity is a StationTE, so the same
            // window opened on a world block gives null.
            _te = CombineStation.OpenOn(_ui);
            if (_te != null) { return "combine"; }
            // an open workstation window counts only when its tile entity is one of ours
            foreach (string name in SlotSpec.Stations)
            {
                string window = WindowName(name);
                if (!_ui.windowManager.IsWindowOpen(window)
                    || !_ui.windowManager.TryGetWindow(window, out GUIWindow w)
                    || !(w is XUiWindowGroup wg) || !(wg.Controller is XUiC_WorkstationWindowGroup ctl))
                {
                    continue;
                }
                if (ctl.WorkstationData?.TileEntity is StationTE ourTE) { _te = ourTE; return window; }
            }
            return null;
        }

        // ---- reaching the vehicle's own station ----

        static int riderVehicle = -1;
        /// <summary>
        /// Vehicle entity id and slot of the last station RiderKey opened; -1 for none, so the
        /// first press starts at the first station.
        /// </summary>
        static int riderSlot = -1;

        public static bool AnyJoinedHasStations(EntityVehicle _v)
        {
            foreach (EntityVehicle joined in Joined(_v))
            {
                // Of builds hosts for joined vehicles it has not seen yet.
                if (Of(joined) != null) { return true; }
            }
            return false;
        }

        /// <summary>
        /// <paramref name="_v"/> and the vehicles joined to it, as the first registered provider that
        /// includes it reports; otherwise <paramref name="_v"/> alone.
        /// </summary>
        public static IList<EntityVehicle> Joined(EntityVehicle _v)
        {
            if (_v != null)
            {
                // The first provider whose non-empty list contains _v wins; one that throws is
                // logged and the next is tried.
                foreach (Func<EntityVehicle, IList<EntityVehicle>> provider in joinedProviders)
                {
                    try
                    {
                        IList<EntityVehicle> pack = provider(_v);
                        if (pack != null && pack.Count > 0 && pack.Contains(_v)) { return pack; }
                    }
                    catch (Exception e) { Log.Warning("[MobileWorkstations] a joined-vehicles provider failed: " + e.Message); }
                }
            }

            // The fallback is one shared list cleared on every call, so a caller that keeps the
            // result across another Joined call must copy it, as RiderKey does.
            alone.Clear();
            if (_v != null) { alone.Add(_v); }
            return alone;
        }

        /// <summary>
        /// Providers are asked in the order they were registered.
        /// </summary>
        static readonly List<Func<EntityVehicle, IList<EntityVehicle>>> joinedProviders = new List<Func<EntityVehicle, IList<EntityVehicle>>>();
        static readonly List<EntityVehicle> alone = new List<EntityVehicle>(1);

        /// <summary>Register a source of joined vehicles, so <see cref="Joined"/> can see across coupled vehicles.</summary>
        public static void RegisterJoined(Func<EntityVehicle, IList<EntityVehicle>> _provider)
        {
            // A null provider or one already registered is ignored.
            if (_provider != null && !joinedProviders.Contains(_provider)) { joinedProviders.Add(_provider); }
        }

        /// <summary>Pressed by a rider: opens the next carried station across the joined vehicles.</summary>
        public static void RiderKey(EntityPlayerLocal _p, bool _stepping = false)
        {
            EntityVehicle v = _p.AttachedToEntity as EntityVehicle;
            if (v == null || !AnyJoinedHasStations(v)) { return; }

            // the driver must stop first
            if (StationList.DriverMoving(_p, v))
            {
                GameManager.ShowTooltip(_p, Localization.Get("mwsDriverStop", false));
                return;
            }

            // every carried station across every joined vehicle, in order
            List<KeyValuePair<Host, int>> stations = new List<KeyValuePair<Host, int>>();
            // Works on a copy of the joined list; stations are ordered by vehicle as Joined lists
            // them, then by slot index.
            foreach (EntityVehicle joined in new List<EntityVehicle>(Joined(v)))
            {
                if (Of(joined) is Host host)
                {
                    for (int i = 0; i < host.Modules.Length; i++)
                    {
                        if (host.HasStation(i)) { stations.Add(new KeyValuePair<Host, int>(host, i)); }
                    }
                }
            }

            if (stations.Count == 0)
            {
                GameManager.ShowTooltip(_p, Localization.Get("mwsNoStation", false));
                return;
            }

            // idx is -1 when the last station opened is not in the list, and (−1+1) % n opens the
            // first. Example: three stations with the third opened last gives (2+1) % 3 = 0,
            // wrapping to the first.
            int idx = stations.FindIndex(q => q.Key.V.entityId == riderVehicle && q.Value == riderSlot);
            // When stepping, a lone station already opened is left alone; a plain press opens it
            // again.
            if (_stepping && stations.Count == 1 && idx == 0) { return; } // one station: nothing to hop to

            KeyValuePair<Host, int> next = stations[(idx + 1) % stations.Count]; // the next one, or the first
            // Remembered before Open runs, so a refused open still moves the next press on.
            riderVehicle = next.Key.V.entityId;
            riderSlot = next.Value;
            Open(next.Key, next.Value);
        }
    }
}
