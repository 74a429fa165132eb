/*
 * Runs crate access on both sides of the network. On the host, Open marks the slot open and shows
 * the loot window two frames later. On a client, Open sends a request that the host answers in
 * ServerOpen with a refusal or a granted snapshot, which FromServer loads and shows. Changes
 * travel back through Modified and Closed: on the host these only flag the module for saving,
 * while a client sends its items and then a close request. OpenQuiet and Release hold a crate
 * without its window, using three static tables keyed by vehicle and slot. Item arrays and binary
 * item reading and writing are reached by reflection and cached in static fields after first use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Audio;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = System.Random;

namespace MobileWorkstations
{
    /// <summary>Crates carried in vehicle slots: their storage, their locks and their network traffic.</summary>
    public static class Crates
    {
        /// <summary>
        /// Command strings understood by Command; any other string does nothing there.
        /// </summary>
        public const string CmdLock = "mws_lock", CmdUnlock = "mws_unlock", CmdCode = "mws_code";

        /// <summary>
        /// Request codes sent through Net; Granted is tested as a bit of the flags that ServerOpen
        /// sends and FromServer reads.
        /// </summary>
        const int OpenRequest = Net.OpCrateOpen, CloseRequest = Net.OpCrateClose, Granted = 1;

        /// <summary>
        /// Maps each crate block that can sit in a slot to the storage block its tile entity is
        /// built from; only these keys count as crates.
        /// </summary>
        static readonly Dictionary<string, string> store = new Dictionary<string, string>
        {
            { "cntWoodWritableCrate", "mwsCrateStoreWood" },
            { "cntIronWritableCrate", "mwsCrateStoreIron" },
            { "cntSteelWritableCrate", "mwsCrateStoreSteel" }
        };

        public static bool IsCrate(string _block) => _block != null && store.ContainsKey(_block);

        public static IEnumerable<string> Kinds => store.Keys;

        /// <summary>
        /// Indexing store throws for a block that is not a key, so callers check IsCrate first, as
        /// FromServer does.
        /// </summary>
        public static CrateTE Make(Host _h, int _slot, string _block) =>
            new CrateTE(_h, _slot, _block, store[_block]);

        static PlatformUserIdentifierAbs Me => Platform.PlatformManager.InternalLocalUserIdentifier;

        // The item array of a storage feature, looked up once by reflection: an `items` property
        // of type ItemStack[] if there is one, otherwise `itemGrid.items`. A miss returns null.
        public static ItemStack[] Items(TEFeatureStorage _s)
        {
            if (_s == null)
                return null;
            // The search runs only once because looked is set before it, so a failed search leaves
            // both paths null and every later call returns null without searching again.
            if (!looked)
            {
                looked = true;
                itemsProp = typeof(TEFeatureStorage).GetProperty("items",
                    System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
                if (itemsProp == null || itemsProp.PropertyType != typeof(ItemStack[]))
                {
                    itemsProp = null;
                    gridField = typeof(TEFeatureStorage).GetField("itemGrid",
                        System.Reflection.BindingFlags.Instance
                        | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
                    // The inner items field is looked up on the declared type of itemGrid.
                    gridItems = gridField?.FieldType.GetField("items",
                        System.Reflection.BindingFlags.Instance
                        | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
                }
            }
            if (itemsProp != null)
                return itemsProp.GetValue(_s) as ItemStack[];
            object _grid = gridField?.GetValue(_s);
            return _grid == null ? null : gridItems?.GetValue(_grid) as ItemStack[];
        }

        static PropertyInfo itemsProp;
        static FieldInfo gridField, gridItems;
        static bool looked;

        /// <summary>
        /// Sets whichever player-storage flags exist on the storage and on its item grid, found by
        /// name through reflection. Names that are missing, read-only or not bool are skipped, and
        /// any exception is only logged, so a crate still works if none apply.
        /// </summary>
        public static void MarkPlayerStorage(TEFeatureStorage _s)
        {
            if (_s == null)
                return;
            try
            {
                foreach (string _name in new[] { "bPlayerStorage", "bTouched", "bWasTouched" })
                {
                    PropertyInfo _p = typeof(TEFeatureStorage).GetProperty(_name,
                        System.Reflection.BindingFlags.Instance
                        | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
                    if (_p != null && _p.CanWrite && _p.PropertyType == typeof(bool))
                        _p.SetValue(_s, true, null);
                }
                object _g = typeof(TEFeatureStorage).GetField("itemGrid",
                    System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)?.GetValue(_s);
                if (_g != null)
                {
                    PropertyInfo _f = _g.GetType().GetProperty("PlayerOwned",
                        System.Reflection.BindingFlags.Instance
                        | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
                    // The grid's writable PlayerOwned property is preferred; without one, the
                    // playerOwned field is set if it exists.
                    if (_f != null && _f.CanWrite)
                        _f.SetValue(_g, true, null);
                    else
                        _g.GetType().GetField("playerOwned",
                            System.Reflection.BindingFlags.Instance
                            | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)
                            ?.SetValue(_g, true);
                }
            }
            catch (Exception _e) { Log.Warning("[MobileWorkstations] crate storage: " + _e.Message); }
        }

        // Items are written through ItemStack's own binary Write into a pooled writer, and the
        // result is stored as a length-prefixed block after the stack count.
        public static void WriteItems(BinaryWriter _w, ItemStack[] _items)
        {
            // A null or empty array writes only a count of 0. Otherwise the block is the stack
            // count, the byte length, then the stacks as ItemStack writes them.
            int _n = _items?.Length ?? 0;
            _w.Write(_n);
            if (_n == 0)
                return;
            using (MemoryStream _buf = new MemoryStream())
            {
                using (PooledBinaryWriter _p = MemoryPools.poolBinaryWriter.AllocSync(false))
                {
                    _p.SetBaseStream(_buf);
                    // Find throws when ItemStack has no matching Write, and the method is cached
                    // only once one is found.
                    stackWrite = stackWrite ?? Find("Write");
                    // A null entry is written as an empty stack, so every index keeps its place
                    // and ReadItems reads exactly _n stacks.
                    foreach (ItemStack _s in _items)
                        stackWrite.Invoke(_s ?? ItemStack.Empty.Clone(), new object[] { _p });
                }
                // The byte length written ahead of the block lets ReadItems take exactly these
                // bytes with ReadBytes.
                byte[] _b = _buf.ToArray();
                _w.Write(_b.Length);
                _w.Write(_b);
            }
        }

        public static void ReadItems(BinaryReader _r, ItemStack[] _into)
        {
            // A count of 0 returns before any length is read, which matches WriteItems, and it
            // leaves _into as it was.
            int _n = _r.ReadInt32();
            if (_n == 0)
                return;
            byte[] _b = _r.ReadBytes(_r.ReadInt32());
            using (MemoryStream _buf = new MemoryStream(_b))
            {
                using (PooledBinaryReader _p = MemoryPools.poolBinaryReader.AllocSync(false))
                {
                    _p.SetBaseStream(_buf);
                    stackRead = stackRead ?? Find("Read");
                    // Every stack is read, even past the array's end, so the whole block is
                    // consumed. Stack i goes into slot i; extra non-empty stacks are dropped with
                    // a warning and extra empty ones silently. Example: 30 stacks read into a
                    // 24-slot array keep the first 24.
                    for (int _i = 0; _i < _n; _i++)
                    {
                        ItemStack _s = new ItemStack();
                        stackRead.Invoke(_s, new object[] { _p });
                        if (_into != null && _i < _into.Length)
                            _into[_i] = _s;
                        else if (!_s.IsEmpty())
                            Log.Warning("[MobileWorkstations] a crate held more than it has room for: a stack was left out");
                    }
                }
            }
        }

        static MethodInfo stackWrite, stackRead;

        /// <summary>
        /// Returns the first public instance method with the given name and one parameter that
        /// accepts the pooled writer or reader. If none is found it throws, and the exception
        /// passes up to the callers of WriteItems and ReadItems.
        /// </summary>
        static MethodInfo Find(string _name)
        {
            foreach (MethodInfo _m in typeof(ItemStack).GetMethods(System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.Public))
            {
                ParameterInfo[] _p = _m.GetParameters();
                if (_m.Name == _name && _p.Length == 1
                    && typeof(BinaryWriter).IsAssignableFrom(typeof(PooledBinaryWriter))
                    && _p[0].ParameterType.IsAssignableFrom(_name == "Write"
                        ? typeof(PooledBinaryWriter) : typeof(PooledBinaryReader)))
                    return _m;
            }
            throw new MissingMethodException("ItemStack." + _name + "(binary stream)");
        }

        /// <summary>
        /// Reports a change in the items of a crate that its slot still holds; a crate that is no
        /// longer in its module is ignored. The host only flags the module for saving. A client
        /// sends its items, without the lock, and the host takes them only from the player it
        /// granted access to.
        /// </summary>
        public static void Modified(CrateTE _c)
        {
            Module _m = _c.Vehicle?.Get(_c.Slot);
            if (_m == null || _m.Crate != _c)
                return;
            if (Stations.IsServer)
                _m.Dirty = true;
            else
                Net.CrateState(-2, _c.Vehicle.V, _c.Slot, _c.Bytes(CrateTE.HasItems), 0);
        }

        public static void Open(Host _h, int _slot, EntityPlayerLocal _p)
        {
            Module _m = _h?.Get(_slot);
            CrateTE _c = _m?.Crate;
            if (_c == null)
                return;
            // The crate's own keypad lock is checked locally first, so a locked crate shows its
            // tooltip without any network traffic.
            if (_c.Lock.Locked && !_c.Lock.IsUserAllowed(Me))
            {
                GameManager.ShowTooltip(_p, Localization.Get("ttLocked"), string.Empty, "ui_denied");
                return;
            }
            if (!Stations.IsServer)
            {
                // A client that already holds or is asking for this crate through a quiet open is
                // told the crate is in use instead of sending a second request.
                if (Busy(Key(_h.V.entityId, _slot)))
                    GameManager.ShowTooltip(_p, Localization.Get("mwsInUse"), string.Empty, "ui_denied");
                else
                    Net.Request(OpenRequest, _h.V, _slot, "");
                return;
            }
            // On the host, a slot granted to a client, or held by the host through OpenQuiet, cannot
            // be opened; AccessedBy holds that player's entity id and is -1 when the slot is free.
            if (_m.AccessedBy >= 0 || hostHeld.Contains(Key(_h.V.entityId, _slot)))
            {
                GameManager.ShowTooltip(_p, Localization.Get("mwsInUse"), string.Empty, "ui_denied");
                return;
            }
            // HostOpen is set before the window appears, so ServerOpen refuses clients during the
            // two-frame wait.
            _m.HostOpen = true;
            GameManager.Instance.StartCoroutine(OpenSoon(_h, _slot));
        }

        /// <summary>
        /// Waits two frames, then opens only if HostOpen is still set and the crate still exists,
        /// so a Closed call in between cancels the window.
        /// </summary>
        static IEnumerator OpenSoon(Host _h, int _slot)
        {
            yield return null;
            yield return null;
            Module _m = _h.Get(_slot);
            if (_m?.HostOpen == true && _m.Crate != null)
                OpenWindow(_m.Crate);
        }

        /// <summary>Hands the crate's storage to the game's loot window.</summary>
        public static void OpenWindow(CrateTE _c)
        {
            // If the primary player's UI has no loot window group, or the crate has no storage
            // feature, the crate is closed again so its module is not left marked open.
            XUiC_LootWindowGroup _group =
                LocalPlayerUI.GetUIForPrimaryPlayer()?.xui?.FindWindowGroupByName(XUiC_LootWindowGroup.ID)
                as XUiC_LootWindowGroup;
            TEFeatureStorage _s = _c.Storage;
            if (_group == null || _s == null)
            {
                Log.Warning("[MobileWorkstations] no loot window for the " + _c.Shown);
                Closed(_c);
                return;
            }
            MarkPlayerStorage(_s);
            // The OpenLooting overload with the most parameters is chosen once and cached. With
            // three or more parameters, false is passed as the third argument; otherwise only the
            // title and the storage are passed.
            if (openLooting == null)
            {
                foreach (MethodInfo _m in typeof(XUiC_LootWindowGroup).GetMethods(
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
                    if (_m.Name == "OpenLooting"
                        && (openLooting == null || _m.GetParameters().Length > openLooting.GetParameters().Length))
                        openLooting = _m;
            }
            // The title is the localized name of the crate block, or its raw name when no block by
            // that name exists.
            Block _b = Block.GetBlockByName(_c.Shown, false);
            string _title = _b != null ? _b.GetLocalizedBlockName() : _c.Shown;
            object[] _a = openLooting.GetParameters().Length >= 3
                ? new object[] { _title, _s, false }
                : new object[] { _title, _s };
            openLooting.Invoke(_group, _a);
        }

        static MethodInfo openLooting;
        static FieldInfo groupTe;

        /// <summary>The window calls back when it shuts: the crate under it is closed.</summary>
        public static void WindowClosed(XUiC_LootWindowGroup _g)
        {
            // The window's te field is read by reflection; windows showing anything other than a
            // crate's storage are left alone.
            groupTe = groupTe ?? typeof(XUiC_LootWindowGroup).GetField("te",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
            TEFeatureStorage _s = groupTe?.GetValue(_g) as TEFeatureStorage;
            CrateTE _c = _s?.Parent as CrateTE;
            if (_c != null)
                Closed(_c);
        }

        /// <summary>
        /// Ends an open on either side. The host clears HostOpen and flags the module for saving. A
        /// client sends its items before the close request, and the slot itself is freed later by
        /// ServerClose on the host.
        /// </summary>
        public static void Closed(CrateTE _c)
        {
            Module _m = _c.Vehicle?.Get(_c.Slot);
            if (_m == null)
                return;
            if (Stations.IsServer)
            {
                _m.HostOpen = false;
                _m.Dirty = true;
            }
            else
            {
                Net.CrateState(-2, _c.Vehicle.V, _c.Slot, _c.Bytes(CrateTE.HasItems), 0);
                Net.Request(CloseRequest, _c.Vehicle.V, _c.Slot, "");
            }
        }

        // ==================== QUIET OPEN ====================
        // Holding a crate for use without opening its window, answered once it is in hand.

        static long Key(int _vehicle, int _slot) => ((long)_vehicle << 32) | (uint)_slot;

        /// <summary>Pending asks, crates held on this client, and crates held on the host.</summary>
        static readonly Dictionary<long, Ask> asks = new Dictionary<long, Ask>();
        static readonly Dictionary<long, CrateTE> held = new Dictionary<long, CrateTE>();
        /// <summary>
        /// Keys the host holds for its own player through OpenQuiet; Release closes only keys found
        /// here.
        /// </summary>
        static readonly HashSet<long> hostHeld = new HashSet<long>();
        /// <summary>
        /// Seconds after which a pending ask that was released, or never answered with a callback
        /// left, stops counting as busy.
        /// </summary>
        const float GiveUpFor = 15f;

        /// <summary>
        /// A client's open request waiting for the host. Answer is cleared when the crate is
        /// released before the reply; the entry then stays until the reply comes or GiveUpFor
        /// passes.
        /// </summary>
        sealed class Ask
        {
            public Action<bool> Answer;

            /// <summary>The crate that was asked for, so an answer is only taken for the same one.</summary>
            public CrateTE Crate;
            /// <summary>
            /// Time.time when the ask was made, reset on release so the wait starts over.
            /// </summary>
            public float Since;
        }

        /// <summary>
        /// True while this client holds the crate or has an ask out for it. An ask that still has
        /// its callback blocks without limit, while a released ask blocks only for GiveUpFor.
        /// Example: released at 100 s, it still blocks at 110 s and is dropped on the first check
        /// after 115 s.
        /// </summary>
        static bool Busy(long _k)
        {
            if (held.ContainsKey(_k))
                return true;
            Ask _a;
            if (!asks.TryGetValue(_k, out _a))
                return false;
            if (_a.Answer != null || Time.time - _a.Since < GiveUpFor)
                return true;
            asks.Remove(_k);                               // the host never answered; do not stay stuck
            return false;
        }

        /// <summary>Hold the crate for use without its window and answer when it is in hand.
        /// <b>false</b> when it cannot be asked for at all.</summary>
        public static bool OpenQuiet(CrateTE _c, Action<bool> _answer)
        {
            // Returns false without asking when the crate has left its slot, the vehicle is not
            // live, or no callback was given.
            Host _h = _c?.Vehicle;
            Module _m = _h?.Get(_c.Slot);
            if (_m == null || _m.Crate != _c || !Stations.IsLive(_h) || _answer == null)
                return false;
            if (_c.Lock.Locked && !_c.Lock.IsUserAllowed(Me))
                return false;
            // The key puts the vehicle id in the high 32 bits and the slot in the low 32; vehicle
            // 5, slot 3 gives 5·2^32 + 3 = 21474836483.
            long _k = Key(_h.V.entityId, _c.Slot);
            if (Stations.IsServer)
            {
                // The host applies to its own player the same reach, vehicle lock and in-use rules
                // that ServerOpen applies to clients, then answers true at once, before this
                // method returns.
                EntityPlayerLocal _p = GameManager.Instance.World?.GetPrimaryPlayer();
                EntityVehicle _v = _h.V;
                if (_p == null || !Stations.InReach(_h, _p.entityId))
                    return false;
                if (_v.isLocked && _v.hasLock() && !_v.IsOwner(Me) && !_v.isAllowedUser(Me))
                    return false;
                if (_m.AccessedBy >= 0 || _m.HostOpen || hostHeld.Contains(_k))
                    return false;
                _m.HostOpen = true;
                hostHeld.Add(_k);
                Answer(_answer, true);
                return true;
            }
            // A client records the ask and sends an open request. The answer arrives later through
            // QuietGranted or QuietRefused, so true here means only that the request went out.
            if (Busy(_k))
                return false;
            asks[_k] = new Ask { Answer = _answer, Crate = _c, Since = Time.time };
            Net.Request(OpenRequest, _h.V, _c.Slot, "");
            return true;
        }

        /// <summary>Lets go of a crate held by <see cref="OpenQuiet"/>.</summary>
        public static void Release(CrateTE _c)
        {
            Host _h = _c?.Vehicle;
            if (_h?.V == null)
                return;
            long _k = Key(_h.V.entityId, _c.Slot);
            if (Stations.IsServer)
            {
                // Only a crate the host holds quietly is closed, so releasing it a second time
                // does nothing.
                if (hostHeld.Remove(_k))
                    Closed(_c);
                return;
            }
            Ask _ask;
            if (asks.TryGetValue(_k, out _ask))
            {
                // Released while the ask is still pending: the callback is dropped, the wait
                // restarts and a close is sent. The entry stays so that a late grant is consumed
                // quietly by QuietGranted.
                if (_ask.Answer != null)
                {
                    _ask.Answer = null;
                    _ask.Since = Time.time;
                    Net.Request(CloseRequest, _h.V, _c.Slot, "");
                }
                return;
            }
            CrateTE _held;
            if (held.TryGetValue(_k, out _held))
            {
                // The items go back only if this is the same crate object and it still sits in its
                // slot; the close request is sent either way.
                held.Remove(_k);
                if (_held == _c)
                {
                    Module _m = _h.Get(_c.Slot);
                    if (_m?.Crate == _c)
                        Net.CrateState(-2, _h.V, _c.Slot, _c.Bytes(CrateTE.HasItems), 0);
                }
                Net.Request(CloseRequest, _h.V, _c.Slot, "");
            }
        }

        /// <summary>
        /// Returns false when no ask is waiting, and FromServer then treats the snapshot as an
        /// ordinary grant and opens the window.
        /// </summary>
        static bool QuietGranted(int _vehicle, Host _h, int _slot, byte[] _bytes)
        {
            long _k = Key(_vehicle, _slot);
            Ask _a;
            if (!asks.TryGetValue(_k, out _a))
                return false;
            asks.Remove(_k);
            if (_a.Answer == null)
                return true;                               // released before the answer arrived
            Module _m = _h?.Get(_slot);
            // The grant is kept only if the slot still holds the same crate object and the
            // snapshot loads. Otherwise the slot is closed again on the host and the callback gets
            // false.
            if (_m != null && _m.Crate == _a.Crate && _a.Crate.Load(_bytes, true))
            {
                held[_k] = _a.Crate;
                Answer(_a.Answer, true);
            }
            else
            {
                Net.RequestId(CloseRequest, _vehicle, _slot);   // give it back at once
                Answer(_a.Answer, false);
            }
            return true;
        }

        /// <summary>
        /// Ends a pending ask on a refusal; true tells the caller that the refusal belonged to a
        /// quiet ask.
        /// </summary>
        public static bool QuietRefused(int _vehicle, int _slot)
        {
            long _k = Key(_vehicle, _slot);
            Ask _a;
            if (!asks.TryGetValue(_k, out _a))
                return false;
            asks.Remove(_k);
            if (_a.Answer != null)
                Answer(_a.Answer, false);
            return true;
        }

        /// <summary>
        /// An exception from the callback is only logged, so the ask and hold tables are already
        /// updated and stay as set.
        /// </summary>
        static void Answer(Action<bool> _a, bool _yes)
        {
            try { _a(_yes); }
            catch (Exception _e) { Log.Warning("[MobileWorkstations] crate answer: " + _e.Message); }
        }

        /// <summary>
        /// Drops every ask and hold without sending closes or calling any callback.
        /// </summary>
        public static void ForgetQuiet()
        {
            asks.Clear();
            held.Clear();
            hostHeld.Clear();
        }

        // ==================== NETWORK ====================

        public static void ServerOpen(int _vehicle, Host _h, int _slot, ClientInfo _who)
        {
            Module _m = _h?.Get(_slot);
            CrateTE _c = _m?.Crate;
            // Refusals are checked in this order: a vehicle locked for the player; then a missing
            // crate or player, a slot already taken on either side, or a player out of reach; then
            // the crate's keypad lock.
            if (_h != null && Stations.LockedFor(_h.V, _who))
                Net.Refuse(_who, "ttLocked", _vehicle, _slot);
            else if (_c == null || _who == null || _m.AccessedBy >= 0 || _m.HostOpen || !Stations.InReach(_h, _who.entityId))
                Net.Refuse(_who, "mwsInUse", _vehicle, _slot);
            else if (_c.Lock.Locked && !_c.Lock.IsUserAllowed(_who.InternalId))
                Net.Refuse(_who, "ttLocked", _vehicle, _slot);
            else
            {
                // The player's entity id records who may send items and close the slot. The reply
                // carries the lock and the items with Granted set.
                _m.AccessedBy = _who.entityId;
                Net.CrateState(_who.entityId, _h.V, _slot, _c.Bytes(CrateTE.HasLock | CrateTE.HasItems), Granted);
            }
        }

        public static void FromClient(Host _h, int _slot, byte[] _bytes, ClientInfo _who)
        {
            Module _m = _h?.Get(_slot);
            // Items are taken only from the player holding the slot. Load with false skips the
            // lock part, so a client cannot change the lock this way.
            if (_m?.Crate == null || _who == null || _m.AccessedBy != _who.entityId)
                return;
            if (_m.Crate.Load(_bytes, false))
                _m.Dirty = true;
        }

        public static void ServerClose(Host _h, int _slot, ClientInfo _who)
        {
            Module _m = _h?.Get(_slot);
            // Only the player holding the slot can free it, which sets AccessedBy back to -1.
            if (_m != null && _who != null && _m.AccessedBy == _who.entityId)
                _m.AccessedBy = -1;
        }

        /// <summary>The host applies a client's lock edit.</summary>
        public static void ServerLock(Host _h, int _slot, int _op, string _text, ClientInfo _who)
        {
            Module _m = _h?.Get(_slot);
            CrateTE _c = _m?.Crate;
            // Reach and the vehicle lock are checked here; whether the sender may make this change
            // to the crate lock is decided in Apply from the sender's id.
            if (_c == null || _who == null || !Stations.InReach(_h, _who.entityId) || Stations.LockedFor(_h.V, _who))
                return;
            _c.Lock.Apply(_op, _text, _who.InternalId);
        }

        public static void FromServer(int _vehicle, Host _h, int _slot, byte[] _bytes, int _flags)
        {
            // A granted snapshot is first offered to a pending quiet ask; if none is waiting, it
            // falls through and opens the window.
            if ((_flags & Granted) != 0 && QuietGranted(_vehicle, _h, _slot, _bytes))
                return;                                    // the answer to a quiet open
            Module _m = _h?.Get(_slot);
            if (_m == null || _m.Block == "" || !IsCrate(_m.Block))
                return;
            // A client that has no crate object for the slot yet builds one from the slot's block
            // before loading.
            if (_m.Crate == null)
                _m.Crate = Make(_h, _slot, _m.Block);
            if (_m.Crate.Load(_bytes, true) && (_flags & Granted) != 0)
                OpenWindow(_m.Crate);
        }

        public static void Command(Host _h, int _slot, string _cmd, EntityPlayerLocal _p)
        {
            CrateTE _c = _h?.Get(_slot)?.Crate;
            if (_c == null)
                return;
            // Lock and unlock go through SetLocked, which applies the change on the host or sends
            // it there; the sound plays locally either way.
            if (_cmd == CmdLock)
            {
                _c.Lock.SetLocked(true);
                Manager.PlayInsidePlayerHead("Misc/locking");
            }
            else if (_cmd == CmdUnlock)
            {
                _c.Lock.SetLocked(false);
                Manager.PlayInsidePlayerHead("Misc/unlocking");
            }
            else if (_cmd == CmdCode)
            {
                // The crate's own CrateLock is handed to the keypad as its lockable.
                XUiC_KeypadWindow.Open(LocalPlayerUI.GetUIForPlayer(_p), _c.Lock, null);
            }
        }
    }

    [HarmonyPatch(typeof(XUiC_LootWindowGroup), "OnClose")]
    static class CrateWindowClose
    {
        /// <summary>
        /// Runs after the loot window closes; an exception is only logged so the window's own close
        /// still finishes.
        /// </summary>
        static void Postfix(XUiC_LootWindowGroup __instance)
        {
            try { Crates.WindowClosed(__instance); }
            catch (Exception _e) { Log.Warning("[MobileWorkstations] crate window close: " + _e.Message); }
        }
    }

    /// <summary>A crate's tile entity lives in a private chunk, so its world centre is taken
    /// from the vehicle slot that holds it.</summary>
    [HarmonyPatch(typeof(TileEntity), "ToWorldCenterPos")]
    static class CrateWhere
    {
        /// <summary>
        /// Returning false skips the original method for crates only; other tile entities keep the
        /// game's position.
        /// </summary>
        static bool Prefix(TileEntity __instance, ref Vector3 __result)
        {
            if (!(__instance is CrateTE _c))
                return true;
            __result = _c.WorldCentre();
            return false;
        }
    }
}
