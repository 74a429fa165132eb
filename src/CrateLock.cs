/*
 * Holds a crate's keypad lock and the rules for changing it. On the host, every change goes
 * through Apply, which checks the sender's rights and, when something changes, has the crate save
 * itself and send its lock. On a client, the same calls update the local copy at once where the
 * keypad needs it and send the change to the host, whose later snapshot replaces that copy. Write
 * and Read carry this state inside the crate's bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Platform;

namespace MobileWorkstations
{
    /// <summary>
    /// The keypad lock on a vehicle crate: owner, lock flag, password hash and the users the
    /// code has let in. It is separate from the vehicle's own lock, and every edit is decided
    /// by the host.
    /// </summary>
    public sealed class CrateLock : ILockable
    {
        // Edits decided by the host and replayed everywhere: lock, unlock, new code, and trying a code.
        public const int OpLock = 1, OpUnlock = 2, OpSetCode = 3, OpTryCode = 4;

        /// <summary>
        /// At most this many users are taken from a saved list.
        /// </summary>
        const int MaxUsers = 256;

        readonly CrateTE crate;

        /// <summary>
        /// Null means no owner, and then anyone may lock or unlock.
        /// </summary>
        public PlatformUserIdentifierAbs Owner;
        public bool Locked;
        /// <summary>
        /// An empty string means no code. The hash is only stored and compared here, never
        /// computed.
        /// </summary>
        public string Hash = "";
        public readonly List<PlatformUserIdentifierAbs> Users = new List<PlatformUserIdentifierAbs>();

        public CrateLock(CrateTE _crate)
        {
            crate = _crate;
        }

        static PlatformUserIdentifierAbs Me => Platform.PlatformManager.InternalLocalUserIdentifier;

        public bool IsLocked() => Locked;
        public PlatformUserIdentifierAbs GetOwner() => Owner;
        /// <summary>
        /// Only the host can set the owner; on a client the call has no effect.
        /// </summary>
        public void SetOwner(PlatformUserIdentifierAbs _id) { if (Stations.IsServer) Owner = _id; }

        public bool IsOwner(PlatformUserIdentifierAbs _id) => Owner != null && _id != null && Owner.Equals(_id);
        public bool LocalPlayerIsOwner() => IsOwner(Me);

        /// <summary>
        /// The owner always counts as allowed, and a null id never does.
        /// </summary>
        public bool IsUserAllowed(PlatformUserIdentifierAbs _id) => _id != null &&
            (IsOwner(_id) || Users.Exists(u => u != null && u.Equals(_id)));

        public List<PlatformUserIdentifierAbs> GetUsers() => Users;
        public bool HasPassword() => !string.IsNullOrEmpty(Hash);
        public string GetPasswordHash() => Hash ?? "";

        /// <summary>
        /// The host applies the change as the local user. A client only sends it, so its Locked
        /// flag changes when the host's lock snapshot arrives.
        /// </summary>
        public void SetLocked(bool _locked)
        {
            if (Stations.IsServer)
                Apply(_locked ? OpLock : OpUnlock, "", Me);
            else
                crate.SendLock(_locked ? OpLock : OpUnlock, "");
        }

        /// <summary>
        /// Only the owner may set a code, and this is checked here first on both sides.
        /// </summary>
        public bool SetPasswordHash(string _hash, PlatformUserIdentifierAbs _id)
        {
            if (!IsOwner(_id))
                return false;
            if (Stations.IsServer)
                return Apply(OpSetCode, _hash, _id);
            // A client takes the new code at once; the host's answer follows.
            Hash = _hash ?? "";
            Users.Clear();
            crate.SendLock(OpSetCode, Hash);
            return true;
        }

        public bool CheckPasswordHash(string _hash, PlatformUserIdentifierAbs _id)
        {
            // The owner is let in, no password at all is open, and anyone else by the code.
            bool _ok = IsOwner(_id) || !HasPassword() || Hash == _hash;
            // On the host, Apply records the user only when a code exists and matches, so the
            // owner, or anyone facing a lock with no code, gets true without being added to Users.
            if (Stations.IsServer)
            {
                Apply(OpTryCode, _hash, _id);
                return _ok;
            }
            // The client answers the keypad at once; the host's answer is what stands.
            if (_ok && !IsUserAllowed(_id) && _id != null)
                Users.Add(_id);
            crate.SendLock(OpTryCode, _hash ?? "");
            return _ok;
        }

        /// <summary>Applies an edit. <b>true</b> if it changed the lock, which is then saved and sent.</summary>
        public bool Apply(int _op, string _text, PlatformUserIdentifierAbs _who)
        {
            bool _done = false;
            switch (_op)
            {
                case OpLock:
                    // Locking needs a user the lock allows, or a lock with no owner. So a user let
                    // in by the code can lock the crate but, as the next case shows, cannot unlock
                    // it.
                    if (!Locked && (IsUserAllowed(_who) || Owner == null))
                    {
                        Locked = true;
                        _done = true;
                    }
                    break;
                case OpUnlock:
                    // Unlocking needs the owner, or a lock with no owner.
                    if (Locked && (IsOwner(_who) || Owner == null))
                    {
                        Locked = false;
                        _done = true;
                    }
                    break;
                case OpSetCode:
                    if (IsOwner(_who))
                    {
                        Hash = _text ?? "";          // a new code clears the users let in by the old one
                        Users.Clear();
                        _done = true;
                    }
                    break;
                // A user who is already allowed, a lock with no code, or a wrong code changes
                // nothing and returns false.
                case OpTryCode:
                    // A correct code remembers the user.
                    if (_who != null && !IsUserAllowed(_who) && HasPassword() && Hash == _text)
                    {
                        Users.Add(_who);
                        _done = true;
                    }
                    break;
            }
            // Every change, and nothing else, saves and sends the lock through the crate.
            if (_done)
                crate.LockChanged();
            return _done;
        }

        /// <summary>Owner, lock flag, password hash and the users, in the crate's own save.</summary>
        public void Write(BinaryWriter _w)
        {
            // Ids are stored as combined strings, with an empty string standing for none.
            _w.Write(Owner != null ? Owner.CombinedString : "");
            _w.Write(Locked);
            _w.Write(Hash ?? "");
            _w.Write(Users.Count);
            foreach (PlatformUserIdentifierAbs _u in Users)
                _w.Write(_u != null ? _u.CombinedString : "");
        }

        public void Read(BinaryReader _r)
        {
            string _o = _r.ReadString();
            Owner = (_o != "" && PlatformUserIdentifierAbs.TryFromCombinedString(_o, out PlatformUserIdentifierAbs _id))
                ? _id : null;
            Locked = _r.ReadBoolean();
            Hash = _r.ReadString();
            Users.Clear();
            int _n = _r.ReadInt32();
            // Every saved id is read so the fields after them stay in place; ids past MaxUsers, empty
            // or failing to parse are skipped, so Users can end up shorter than the saved count.
            for (int _i = 0; _i < _n; _i++)
            {
                string _u = _r.ReadString();
                if (_i < MaxUsers && _u != "" && PlatformUserIdentifierAbs.TryFromCombinedString(_u, out PlatformUserIdentifierAbs _p))
                    Users.Add(_p);
            }
        }
    }
}
