/*
 * Lets another mod hold a vehicle station without its window, as Crates.OpenQuiet does for crates,
 * over the station traffic that already exists. On the host a take follows ServerOpen's reach,
 * lock and in-use rules, marks the slot open and answers at once. A client sends the open request
 * and answers when the server's station packet (Granted) or a refusal (Refused) comes back;
 * releasing sends the contents and the close. Synced loads what the server saved (OpStationSync) into a
 * station this client knows. Three static tables keyed by vehicle and slot hold asks and takes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MobileWorkstations
{
    public static class StationTakes
    {
        // Pending asks and stations held on this client, and slots held on the host.
        static readonly Dictionary<long, Ask> asks = new Dictionary<long, Ask>();
        static readonly Dictionary<long, StationTE> held = new Dictionary<long, StationTE>();
        static readonly HashSet<long> hostHeld = new HashSet<long>();
        // Seconds after which a released or unanswered ask stops counting as busy.
        const float GiveUpFor = 15f;

        sealed class Ask
        {
            public Action<bool> Answer;
            public StationTE Station;
            public float Since;
        }

        static long Key(int _vehicle, int _slot) { return ((long)_vehicle << 32) | (uint)_slot; }

        static long Key(Host _h, int _slot) { return _h?.V != null ? Key(_h.V.entityId, _slot) : -1; }

        // The station still stands in its slot on a live vehicle, in reach of the local player,
        // not locked against them and not stranded.
        public static bool Usable(StationTE _te, out Host _h, out Module _m)
        {
            _h = _te?.Owner;
            _m = _h?.Get(_te.Slot);
            if (_m == null || _m.TE != _te || _m.Stranded || !Stations.IsLive(_h) || _h.V.IsDead()) { return false; }
            EntityPlayerLocal p = GameManager.Instance?.World?.GetPrimaryPlayer();
            return p != null && Stations.InReach(_h, p.entityId) && Patches.MayUseVehicle(_h.V);
        }

        // Client: held here, or asked for. An ask still holding its callback blocks without limit,
        // a released one only for GiveUpFor.
        public static bool Busy(Host _h, int _slot)
        {
            long k = Key(_h, _slot);
            if (held.ContainsKey(k)) { return true; }
            if (!asks.TryGetValue(k, out Ask a)) { return false; }
            if (a.Answer != null || Time.time - a.Since < GiveUpFor) { return true; }
            asks.Remove(k); // the server never answered
            return false;
        }

        // Host: the slot is held by a take.
        public static bool HostHolds(Host _h, int _slot) { return hostHeld.Contains(Key(_h, _slot)); }

        // Holds the station and answers once it is in hand; false when it cannot be asked for.
        public static bool Take(StationTE _te, Action<bool> _answer)
        {
            if (_answer == null || !Usable(_te, out Host h, out Module m)) { return false; }
            long k = Key(h, _te.Slot);
            if (Stations.IsServer)
            {
                // HostOpen keeps clients out (ServerOpen) and the station on (ServerRemove).
                if (m.AccessedBy >= 0 || m.HostOpen || !hostHeld.Add(k)) { return false; }
                m.HostOpen = true;
                Answer(_answer, true);
                return true;
            }
            // True here means only that the request went out.
            if (Busy(h, _te.Slot)) { return false; }
            asks[k] = new Ask { Answer = _answer, Station = _te, Since = Time.time };
            Net.Request(Net.Op.Open, h.V, _te.Slot);
            return true;
        }

        public static void Release(StationTE _te)
        {
            Host h = _te?.Owner;
            if (h?.V == null) { return; }
            long k = Key(h, _te.Slot);
            if (Stations.IsServer)
            {
                // Closed clears HostOpen and marks the station for saving.
                if (hostHeld.Remove(k)) { Stations.Closed(_te); }
                return;
            }
            if (asks.TryGetValue(k, out Ask a))
            {
                // Released before the answer: the entry stays so a late grant is taken quietly.
                if (a.Answer != null)
                {
                    a.Answer = null;
                    a.Since = Time.time;
                    Net.Request(Net.Op.Close, h.V, _te.Slot);
                }
                return;
            }
            if (held.TryGetValue(k, out StationTE t))
            {
                held.Remove(k);
                if (t == _te && h.Get(_te.Slot)?.TE == _te) { Net.ToServer(h.V, _te.Slot, _te.Bytes(TEWrite.ToServer)); }
                Net.Request(Net.Op.Close, h.V, _te.Slot);
            }
        }

        // The server's station packet: true when it answered a pending take.
        public static bool Granted(Host _h, int _slot, byte[] _bytes)
        {
            long k = Key(_h, _slot);
            if (!asks.TryGetValue(k, out Ask a)) { return false; }
            asks.Remove(k);
            if (a.Answer == null) { return true; } // released before the answer came
            if (_h.Get(_slot)?.TE == a.Station && a.Station.Load(_bytes, TERead.FromServer))
            {
                held[k] = a.Station;
                Answer(a.Answer, true);
            }
            else
            {
                Net.Request(Net.Op.Close, _h.V, _slot); // given back at once
                Answer(a.Answer, false);
            }
            return true;
        }

        // OpStationSync: a station this client holds or knows takes what the server saved.
        public static void Synced(Host _h, int _slot, byte[] _bytes)
        {
            StationTE te = _h?.Get(_slot)?.TE;
            if (te != null) { te.Load(_bytes, TERead.FromServer); }
        }

        // A refusal that ends a pending take; true means no tooltip is shown for it.
        public static bool Refused(int _vehicle, int _slot)
        {
            long k = Key(_vehicle, _slot);
            if (!asks.TryGetValue(k, out Ask a)) { return false; }
            asks.Remove(k);
            if (a.Answer != null) { Answer(a.Answer, false); }
            return true;
        }

        // Drops every ask and take without closes or answers.
        public static void Forget()
        {
            asks.Clear();
            held.Clear();
            hostHeld.Clear();
        }

        // A failing callback is only logged; the tables are already set.
        static void Answer(Action<bool> _a, bool _yes)
        {
            try { _a(_yes); }
            catch (Exception e) { Log.Warning("[MobileWorkstations] station answer: " + e.Message); }
        }
    }
}
