/*
 * Gives other mods a fixed way into this mod's vehicle stations and crates, using only TileEntity
 * objects and entity ids so callers need none of the internal types. Lookups go through Stations,
 * which knows every host vehicle and its module slots. Opening a crate and taking a station go to
 * Crates.OpenQuiet and StationTakes, which answer later through a callback. Methods that reach
 * into the mod's state catch their own exceptions, log a warning and return false, null or an
 * empty list, so a failure doesn't spread into the calling mod.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MobileWorkstations
{
    //What other mods call into: the workstations and crates this mod
    //puts on vehicles, reached through TileEntity and plain ids.
    public static class Bridge
    {
        public const int Version = 3;

        public static bool IsStation(TileEntity _te)
        {
            return _te is StationTE;
        }

        //Opens a station's window for the local player. False when the
        //station is gone, has changed, or is out of reach.
        public static bool OpenStation(TileEntity _te)
        {
            try
            {
                StationTE s = _te as StationTE;
                if (s == null) { return false; }
                Host host = s.Owner;
                EntityPlayerLocal player = GameManager.Instance?.World?.GetPrimaryPlayer();
                // Refuses a stale handle: the vehicle must be live, the slot must still hold the
                // block the TileEntity names, and the local player must be in reach.
                if (player == null || !Stations.IsLive(host) || host.Get(s.Slot)?.Block != s.BlockName || !Stations.InReach(host, player.entityId))
                {
                    return false;
                }
                Stations.Open(host, s.Slot);
                return true;
            }
            catch (Exception e)
            {
                Log.Warning("[MobileWorkstations] Bridge.OpenStation: " + e.Message);
                return false;
            }
        }

        //The crates on vehicles in reach that the local player may use:
        //not on a vehicle locked against them, not on a stranded module,
        //and not in a crate locked against them.
        public static void Crates(EntityPlayerLocal _p, List<TileEntity> _into)
        {
            if (_into == null) { return; }
            // Cleared before anything else, so a null player leaves the list empty, and an error
            // leaves only what was added before it.
            _into.Clear();
            try
            {
                if (_p == null) { return; }
                // The same local user id is checked against the vehicle lock and against each
                // crate's lock.
                PlatformUserIdentifierAbs local = Platform.PlatformManager.InternalLocalUserIdentifier;
                foreach (Host host in Stations.AllHosts())
                {
                    EntityVehicle v = host?.V;
                    if (v == null || v.IsDead() || !Stations.InReach(host, _p.entityId)) { continue; }
                    // A vehicle is skipped only when it is locked, has a lock, and the user is
                    // neither its owner nor an allowed user.
                    if (v.isLocked && v.hasLock() && !v.IsOwner(local) && !v.isAllowedUser(local)) { continue; }
                    for (int i = 0; i < host.Modules.Length; i++)
                    {
                        Module m = host.Modules[i];
                        CrateTE c = m != null ? m.Crate : null;
                        // Leaves out empty slots, stranded modules, crates with no Storage and
                        // crates locked against the local user.
                        if (c != null && !m.Stranded && c.Storage != null && (!c.Lock.Locked || c.Lock.IsUserAllowed(local)))
                        {
                            _into.Add(c);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warning("[MobileWorkstations] Bridge.Crates: " + e.Message);
            }
        }

        //A crate's own vehicle and slot, -1 when it is not one of these.
        public static int CrateVehicle(TileEntity _te)
        {
            var c = _te as CrateTE;
            // Also -1 when the crate's vehicle or its entity is gone, even though CrateSlot still
            // gives the slot.
            return c != null && c.Vehicle?.V != null ? c.Vehicle.V.entityId : -1;
        }

        public static int CrateSlot(TileEntity _te)
        {
            var c = _te as CrateTE;
            return c != null ? c.Slot : -1;
        }

        public static TileEntity Crate(int _vehicle, int _slot)
        {
            // A null at any step gives null: no such host, an empty slot, or a module without a
            // crate.
            try { return Stations.HostById(_vehicle)?.Get(_slot)?.Crate; }
            catch (Exception e) { Log.Warning("[MobileWorkstations] Bridge.Crate: " + e.Message); return null; }
        }

        //Opens a crate without its window; _answer gets the outcome.
        //False when it is not one of these.
        public static bool OpenCrate(TileEntity _te, Action<bool> _answer)
        {
            try
            {
                CrateTE c = _te as CrateTE;
                // The outcome arrives later through _answer; a refusal for this quiet open is
                // taken by Crates.QuietRefused in the packet handler, so no tooltip shows for it.
                return c != null && MobileWorkstations.Crates.OpenQuiet(c, _answer);
            }
            catch (Exception e)
            {
                Log.Warning("[MobileWorkstations] Bridge.OpenCrate: " + e.Message);
                return false;
            }
        }

        public static void CloseCrate(TileEntity _te)
        {
            try
            {
                CrateTE c = _te as CrateTE;
                if (c != null) { MobileWorkstations.Crates.Release(c); }
            }
            catch (Exception e)
            {
                Log.Warning("[MobileWorkstations] Bridge.CloseCrate: " + e.Message);
            }
        }

        //The stations on any vehicle that the local player can use.
        public static void StationsInReach(EntityPlayerLocal _p, List<TileEntity> _into)
        {
            if (_into == null) { return; }
            _into.Clear();
            try
            {
                if (_p == null) { return; }
                foreach (Host host in Stations.AllHosts())
                {
                    if (host?.V == null || host.Modules == null) { continue; }
                    for (int i = 0; i < host.Modules.Length; i++)
                    {
                        StationTE te = host.Modules[i]?.TE;
                        // Usable alone decides whether the station is listed; its host and module
                        // outputs are not used here.
                        if (te != null && StationTakes.Usable(te, out _, out _))
                        {
                            _into.Add(te);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warning("[MobileWorkstations] Bridge.StationsInReach: " + e.Message);
            }
        }

        //A station's own vehicle and slot, -1 when it is not one of these.
        public static int StationVehicle(TileEntity _te)
        {
            var s = _te as StationTE;
            return s != null && s.Owner?.V != null ? s.Owner.V.entityId : -1;
        }

        public static int StationSlot(TileEntity _te)
        {
            var s = _te as StationTE;
            return s != null ? s.Slot : -1;
        }

        public static TileEntity Station(int _vehicle, int _slot)
        {
            try { return Stations.HostById(_vehicle)?.Get(_slot)?.TE; }
            catch (Exception e) { Log.Warning("[MobileWorkstations] Bridge.Station: " + e.Message); return null; }
        }

        //Where a station is; Vector3i.zero when it is not one of these.
        public static Vector3i StationAt(TileEntity _te)
        {
            var s = _te as StationTE;
            // A station at the origin also gives Vector3i.zero, so IsStation is the way to tell
            // the two cases apart.
            return s != null ? s.Where : Vector3i.zero;
        }

        public static string StationBlock(TileEntity _te)
        {
            var s = _te as StationTE;
            return s != null ? s.BlockName : null;
        }

        //Takes a station for another mod's use; _answer gets the outcome.
        public static bool TakeStation(TileEntity _te, Action<bool> _answer)
        {
            try
            {
                StationTE s = _te as StationTE;
                // As with OpenCrate, the answer comes through _answer; OpStationSync and refusals from the
                // server reach StationTakes through the packet handler.
                return s != null && StationTakes.Take(s, _answer);
            }
            catch (Exception e)
            {
                Log.Warning("[MobileWorkstations] Bridge.TakeStation: " + e.Message);
                return false;
            }
        }

        public static void ReleaseStation(TileEntity _te)
        {
            try
            {
                StationTE s = _te as StationTE;
                // Does nothing for a TileEntity that is not a station.
                if (s != null) { StationTakes.Release(s); }
            }
            catch (Exception e)
            {
                Log.Warning("[MobileWorkstations] Bridge.ReleaseStation: " + e.Message);
            }
        }
    }
}
