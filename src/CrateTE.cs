/*
 * Builds a crate's storage tile entity outside the world: it gets a chunk of its own holding the
 * storage block, and questions about its position are answered from the vehicle slot. Changes to
 * its items go to Crates.Modified and lock changes go to LockChanged. Bytes packs the whole state
 * and Load unpacks it, both for the network and, as Base64, for the vehicle's save.
 */
using System;
using System.IO;
using UnityEngine;

namespace MobileWorkstations
{
    /// <summary>
    /// A crate carried in a vehicle slot: a storage tile entity that lives in a private chunk
    /// of its own and reports its changes to the vehicle that holds it.
    /// </summary>
    public class CrateTE : TileEntityComposite
    {
        // Flags for what Bytes writes.
        public const byte HasLock = 1, HasItems = 2;

        /// <summary>
        /// False while the base constructor runs, so any setModified call made before the fields
        /// are set is ignored.
        /// </summary>
        readonly bool ready;

        // Where the private chunk holds the crate's block.
        static readonly Vector3i At = new Vector3i(8, 240, 8);

        /// <summary>The vehicle and slot that hold the crate.</summary>
        public readonly Host Vehicle;
        public readonly int Slot;
        public readonly string Shown;
        public readonly CrateLock Lock;

        public CrateTE(Host _vehicle, int _slot, string _shown, string _store) : base(PrivateChunk(_store), Block.GetBlockValue(_store, false))
        {
            Vehicle = _vehicle;
            Slot = _slot;
            Shown = _shown;
            // Places the tile entity on the block at At inside the private chunk.
            localChunkPos = At;
            Lock = new CrateLock(this);
            Crates.MarkPlayerStorage(Storage);
            ready = true;
        }

        /// <summary>A chunk of its own holding the crate's storage block, at <see cref="At"/>
        /// and at (0,0,0).</summary>
        static Chunk PrivateChunk(string _store)
        {
            Chunk _c = new Chunk();
            BlockValue _v = Block.GetBlockValue(_store, false);
            _c.SetBlockRaw(At.x, At.y, At.z, _v);
            _c.SetBlockRaw(0, 0, 0, _v);
            return _c;
        }

        /// <summary>The crate's storage feature.</summary>
        public TEFeatureStorage Storage => GetFeature<TEFeatureStorage>();

        public bool IsEmptyNow
        {
            get
            {
                // A missing item array, or one holding only null or empty stacks, counts as empty.
                ItemStack[] _items = Crates.Items(Storage);
                if (_items == null)
                    return true;
                foreach (ItemStack _s in _items)
                    if (_s != null && !_s.IsEmpty())
                        return false;
                return true;
            }
        }

        /// <summary>The crate may be taken off when it is unlocked, when the asker owns the lock,
        /// or when the lock has no owner.</summary>
        public bool MayTakeOff(PlatformUserIdentifierAbs _id) =>
            !Lock.Locked || Lock.IsOwner(_id) || (Lock.Owner == null);

        /// <summary>Sets the owner of the crate's lock.</summary>
        public void Claim(PlatformUserIdentifierAbs _owner) => Lock.Owner = _owner;

        static PlatformUserIdentifierAbs Me => Platform.PlatformManager.InternalLocalUserIdentifier;

        public bool CanLock(EntityPlayerLocal _p)
        {
            // Checked for the local user against the same rule Apply uses for OpLock; the host
            // still makes the decision.
            return !Lock.Locked && (Lock.IsUserAllowed(Me) || Lock.Owner == null);
        }

        public bool CanUnlock(EntityPlayerLocal _p)
        {
            // Checked for the local user against the same rule Apply uses for OpUnlock.
            return Lock.Locked && (Lock.IsOwner(Me) || Lock.Owner == null);
        }

        /// <summary>The owner may always set the code; anyone else may enter it while the crate
        /// is locked with a code they have not yet been let in by.</summary>
        public bool CanCode(EntityPlayerLocal _p)
        {
            // A user already let in by the code is not offered the keypad again.
            return Lock.IsOwner(Me) || (Lock.Locked && Lock.HasPassword() && !Lock.IsUserAllowed(Me));
        }

        public string Prompt(EntityPlayerLocal _p, string _name)
        {
            // Picks one of three prompts: locked and not allowed, locked but allowed, or unlocked.
            // _name fills the format slot.
            return string.Format(Localization.Get(Lock.Locked && !Lock.IsUserAllowed(Me)
                ? "mwsCrateLocked" : Lock.Locked ? "mwsCrateOpenLocked" : "mwsCrateOpen"), _name);
        }

        public override void setModified()
        {
            if (!ready || bDisableModifiedCheck)
                return;                                   // during construction, and while loading
            Crates.Modified(this);
            NotifyListeners();
        }

        /// <summary>A crate has nothing to tick.</summary>
        public override void UpdateTick(World world) { }

        // ==================== NETWORK AND SAVE ====================

        internal void SendLock(int _op, string _text) => Net.CrateLock(Vehicle.V, Slot, _op, _text);

        /// <summary>Called after a lock edit; the host saves the crate and sends its lock.</summary>
        internal void LockChanged()
        {
            // Clients never save or broadcast a lock change; they wait for the host's snapshot.
            if (!Stations.IsServer)
                return;
            Stations.Save(Vehicle, Slot);
            Net.CrateState(-1, Vehicle.V, Slot, Bytes(HasLock), 0);
        }

        public Vector3 WorldCentre()
        {
            // Without a vehicle or a slot spec, the centre is the zero vector.
            SlotSpec.Slot _s = Vehicle?.SlotAt(Slot);
            if (Vehicle?.V == null || _s == null)
                return Vector3.zero;
            Transform _model = Vehicle.V.ModelTransform != null ? Vehicle.V.ModelTransform : Vehicle.V.transform;
            // The slot position is mapped through the vehicle model, raised half a unit and
            // shifted by Origin.position.
            return _model.TransformPoint(_s.At) + Vector3.up * 0.5f + Origin.position;
        }

        public byte[] Bytes(byte _what)
        {
            using (MemoryStream _ms = new MemoryStream())
            using (BinaryWriter _w = new BinaryWriter(_ms))
            {
                // Layout: format byte 1, then the flags byte, then the lock if HasLock is set and
                // the items if HasItems is set. Bytes(HasLock | HasItems) writes flags 3 with both
                // parts.
                _w.Write((byte)1);               // format
                _w.Write(_what);
                if ((_what & HasLock) != 0)
                    Lock.Write(_w);
                if ((_what & HasItems) != 0)
                    Crates.WriteItems(_w, Crates.Items(Storage));
                _w.Flush();
                return _ms.ToArray();
            }
        }

        public bool Load(byte[] _bytes, bool _lockToo)
        {
            // Two bytes, the format and the flags, are the least a snapshot holds.
            if (_bytes == null || _bytes.Length < 2)
                return false;
            try
            {
                using (MemoryStream _ms = new MemoryStream(_bytes))
                using (BinaryReader _r = new BinaryReader(_ms))
                {
                    if (_r.ReadByte() != 1)
                        return false;
                    byte _what = _r.ReadByte();
                    if ((_what & HasLock) != 0)
                    {
                        if (_lockToo)
                            Lock.Read(_r);
                        else
                            new CrateLock(this).Read(_r);   // consume the stream without touching the lock
                    }
                    if ((_what & HasItems) != 0)
                    {
                        // Items go in WITHOUT setModified: a client must not hand its copy back.
                        bool _was = bDisableModifiedCheck;
                        bDisableModifiedCheck = true;
                        try { Crates.ReadItems(_r, Crates.Items(Storage)); }
                        finally { bDisableModifiedCheck = _was; }
                    }
                }
                // Any read error is logged and returns false; parts that were read before the
                // error stay applied.
                return true;
            }
            catch (Exception _e)
            {
                Log.Warning("[MobileWorkstations] could not read the " + Shown + " on " + Vehicle?.V + ": " + _e.Message);
                return false;
            }
        }

        /// <summary>
        /// The full state, lock and items, as text for the vehicle's save.
        /// </summary>
        public string Base64() => Convert.ToBase64String(Bytes(HasLock | HasItems));

        public void LoadBase64(string _s)
        {
            // Load logs its own read errors, so only an invalid Base64 string is caught here.
            try { Load(Convert.FromBase64String(_s), true); }
            catch (FormatException) { Log.Warning("[MobileWorkstations] the " + Shown + " on " + Vehicle?.V + " had an unreadable save; it starts empty"); }
        }
    }
}
