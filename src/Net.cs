/*
 * Static send helpers that fill a NetPackageMobileWorkstation with an opcode, a vehicle entityId,
 * a slot, a string, an int and an optional byte payload, then pick the route. Client requests go
 * through SendToServer. Server broadcasts either check IsServer or return early when there is no
 * manager, no server role or no clients. Replies to one player pass that player's entityId as the
 * target. A null ClientInfo stands for the local player, so the harvest helpers and Refuse act in
 * place instead of sending.
 */
using UnityEngine;
using InControl;

namespace MobileWorkstations
{
    public static class Net
    {
        /// <summary>
        /// Each opcode travels as a byte. Both sides read a package by this value, so every value
        /// must stay unique and mean the same thing on both ends.
        /// </summary>
        public const byte OpInstall = 0, OpRemove = 1, OpInstalled = 2, OpVisual = 3, OpState = 4, OpGive = 5, OpRefused = 6, OpOpen = 7, OpClose = 8, OpYard = 9, OpYardState = 10;
        public const byte OpHarvested = 11, OpPulled = 12, OpGiveQ = 13;
        public const byte OpDewOpen = 14, OpDewState = 15, OpDewClose = 16;
        public const byte OpPlace = 17;
        public const byte OpCrateOpen = 18, OpCrateState = 19, OpCrateClose = 20, OpCrateLock = 21;
        public const byte OpStationSync = 22;
        // The op bytes Stations sends by name.
        public static class Op
        {
            public const byte Install = OpInstall, Remove = OpRemove, Open = OpOpen, Close = OpClose, StationPlace = OpPlace;
        }

        // One package for the whole station, to every client but one.
        public static void StationToAll(EntityVehicle _v, int _slot, byte[] _bytes, int _allBut)
        {
            // Returns early when there is no ConnectionManager, when this side is not the server,
            // or when no clients are connected to receive the package.
            if (!CM || !CM.IsServer || CM.ClientCount() == 0) return;
            // _allBut goes in the exclusion argument, so the one client it names does not get this
            // state back.
            CM.SendPackage(P().Setup(OpStationSync, _v.entityId, _slot, "", 0, _bytes),
                false, -1, _allBut, _v.entityId);
        }

        // --- the dehydrator ---------------------------------------------------
        public static void DewToClient(int _playerId, EntityVehicle _v, int _i, byte[] _bytes)
        {
            // Sends only to _playerId. Unlike the broadcast helpers there is no IsServer check
            // here, so the caller decides the role.
            CM.SendPackage(P().Setup(OpDewState, _v.entityId, _i, "", 0, _bytes),
                false, _playerId, -1, -1);
        }
        public static void DewToServer(EntityVehicle _v, int _i, byte[] _bytes)
        {
            CM.SendToServer(P().Setup(OpDewState, _v.entityId, _i, "", 0, _bytes));
        }
        // --- the yard ---------------------------------------------------------
        public static void YardState(EntityVehicle _v, int _i, string _state)
        {
            if (CM.IsServer) CM.SendPackage(P().Setup(OpYardState, _v.entityId, _i, _state, 0, null),
                false, -1, -1, -1);
        }
        public static void Harvested(ClientInfo _who, string _crop)
        {
            // With no ClientInfo the harvest is applied locally, and the crop is always kept.
            if (_who == null) { Yard.HarvestLocal(_crop, true); return; }
            CM.SendPackage(P().Setup(OpHarvested, -1, -1, _crop, 0, null),
                false, _who.entityId, -1, -1);
        }
        // A growing plant is not kept; anything else is.
        public static void Pulled(ClientInfo _who, string _crop)
        {
            // A name that resolves to a BlockPlantGrowing gives keep = false. An unknown name
            // makes GetBlockByName give null, and `null is BlockPlantGrowing` is false, so keep is
            // true.
            bool keep = !(Block.GetBlockByName(_crop, false) is BlockPlantGrowing);
            if (_who == null) { Yard.HarvestLocal(_crop, keep); return; }
            CM.SendPackage(P().Setup(OpPulled, -1, -1, _crop, 0, null),
                false, _who.entityId, -1, -1);
        }
        public static void GiveQ(ClientInfo _who, string _item, int _quality)
        {
            // The quality travels in the package's int field. _who is dereferenced, so it must not
            // be null.
            CM.SendPackage(P().Setup(OpGiveQ, -1, -1, _item, _quality, null),
                false, _who.entityId, -1, -1);
        }

        /// <summary>
        /// Looks up the ConnectionManager singleton on every use rather than caching it.
        /// </summary>
        static ConnectionManager CM { get { return SingletonMonoBehaviour<ConnectionManager>.Instance; } }
        /// <summary>
        /// Fetches a new package from NetPackageManager for each send.
        /// </summary>
        static NetPackageMobileWorkstation P() { return NetPackageManager.GetPackage<NetPackageMobileWorkstation>(); }

        // ---------------- Send helpers. Pick the wire by who we are. -------------

        // A client telling the server something.
        public static void Request(byte _op, EntityVehicle _v, int _slot, string _block = "")
        {
            CM.SendToServer(P().Setup(_op, _v.entityId, _slot, _block, 0, null));
        }
        /// <summary>
        /// Same as Request but takes a raw vehicle id and sends an empty string.
        /// </summary>
        public static void RequestId(byte _op, int _vehicle, int _slot)
        {
            CM.SendToServer(P().Setup(_op, _vehicle, _slot, "", 0, null));
        }
        // The server telling every client. Guarded by IsServer so anyone else calling
        // this does nothing.
        public static void Installed(EntityVehicle _v, int _slot, string _block)
        {
            if (CM.IsServer) CM.SendPackage(P().Setup(OpInstalled, _v.entityId, _slot, _block, 0, null),
                false, -1, -1, -1);
        }
        public static void Visual(EntityVehicle _v, int _slot, int _flags)
        {
            if (CM.IsServer) CM.SendPackage(P().Setup(OpVisual, _v.entityId, _slot, "", _flags, null),
                false, -1, -1, -1);
        }
        // The server answering one client's request.
        public static void ToClient(int _playerId, EntityVehicle _v, int _slot, byte[] _bytes)
        {
            CM.SendPackage(P().Setup(OpState, _v.entityId, _slot, "", 0, _bytes),
                false, _playerId, -1, -1);
        }
        public static void ToServer(EntityVehicle _v, int _slot, byte[] _bytes)
        {
            CM.SendToServer(P().Setup(OpState, _v.entityId, _slot, "", 0, _bytes));
        }

        // --- inventory crate --------------------------------------------------
        // 'to' is an entityId or one of: -2 = the server, -1 = everyone.
        public static void CrateState(int _to, EntityVehicle _v, int _slot, byte[] _bytes, int _flags)
        {
            // -2 always sends to the server. -1 broadcasts only when this side is the server and
            // does nothing otherwise. Any other value is treated as a player entityId. The flags
            // ride in the int field.
            if (_to == -2)
                CM.SendToServer(P().Setup(OpCrateState, _v.entityId, _slot, "", _flags, _bytes));
            else if (_to == -1)
            { if (CM.IsServer) CM.SendPackage(P().Setup(OpCrateState, _v.entityId, _slot, "", _flags, _bytes),
                false, -1, -1, -1); }
            else
                CM.SendPackage(P().Setup(OpCrateState, _v.entityId, _slot, "", _flags, _bytes),
                    false, _to, -1, -1);
        }
        public static void CrateLock(EntityVehicle _v, int _slot, int _op, string _text)
        {
            // A null text is sent as an empty string, and _op is carried in the int field.
            CM.SendToServer(P().Setup(OpCrateLock, _v.entityId, _slot, _text ?? "", _op, null));
        }

        public static void Give(ClientInfo _who, string _block)
        {
            CM.SendPackage(P().Setup(OpGive, -1, -1, _block, 0, null),
                false, _who.entityId, -1, -1);
        }
        // Raise a tooltip at one player; with no client it is shown locally.
        public static void Refuse(ClientInfo _who, string _key, EntityVehicle _v = null, int _slot = -1)
        {
            // A missing vehicle is sent as id -1.
            Refuse(_who, _key, _v != null ? _v.entityId : -1, _slot);
        }
        public static void Refuse(ClientInfo _who, string _key, int _vehicle, int _slot)
        {
            // The local path resolves the key to text here. The remote path sends the raw key and
            // leaves localization to the receiving side.
            if (_who == null)
            {
                var p = GameManager.Instance.World?.GetPrimaryPlayer();
                if (p != null) GameManager.ShowTooltip(p, Localization.Get(_key, false), false, false, 0f);
                return;
            }
            CM.SendPackage(P().Setup(OpRefused, _vehicle, _slot, _key, 0, null),
                false, _who.entityId, -1, -1);
        }

        public static void CrateToAll(EntityVehicle _v, int _slot, byte[] _bytes, int _allBut)
        {
            // Uses the same guards as StationToAll but sends OpCrateState with flags 0.
            if (!CM || !CM.IsServer || CM.ClientCount() == 0) return;
            CM.SendPackage(P().Setup(OpCrateState, _v.entityId, _slot, "", 0, _bytes),
                false, -1, _allBut, _v.entityId);
        }
    }
}
