/*
 * Carries every message of the mod in one packet type, and the op byte picks what happens to it.
 * Setup fills the fields before sending, write and read move them in a fixed order ending with a
 * length-prefixed byte array, and ProcessPackage hands the result to Stations, Crates, Yard or
 * StationTakes. The server handles only the ops that clients send and then returns; a client
 * handles the server's ops and shows refusals last. Ops 4, 15 and 19 go both ways, so the same
 * number reaches a different handler on each side.
 */
using System;
using MobileWorkstations;
using LorviRia.Compat;
using UnityEngine;

/// <summary>
/// One packet for all of the mod's traffic, told apart by op:
///
/// - C->S 0  install       (vehicle, slot, text = block name)
/// - C->S 1  remove        (vehicle, slot)
/// - S->C 2  installed     (vehicle, slot, text)
/// - S->C 3  visual        (vehicle, slot, flags)
/// - both 4  crafts        (vehicle, slot, bytes)
/// - S->C 5  give          (text)
/// - S->C 6  refused       (vehicle, slot, text = localization key)
/// - C->S 7  open, 8 close (vehicle, slot)
/// - C->S 9  yard          (vehicle, slot, text)
/// - S->C 10 yard state, 11 and 12 harvest, 13 give (text, flags)
/// - C->S 14 dew open, 16 dew close; both 15 dew (bytes)
/// - C->S 17 place         (vehicle, text = block name '|' piece)
/// - C->S 18 crate open, 20 crate close, 21 crate lock (flags, text);
///   both 19 crate (bytes)
/// - S->C 22 station takes (vehicle, slot, bytes)
/// </summary>
public class NetPackageMobileWorkstation : NetPackage
{
    /// <summary>
    /// Picks the handler in ProcessPackage; read sets it to 255 for a dropped message, and 255
    /// matches no case, so the message does nothing.
    /// </summary>
    byte op;
    /// <summary>
    /// Entity id of the vehicle; below zero means no vehicle, and then no host is looked up.
    /// </summary>
    int vehicle;
    int slot;
    string text = "";
    int flags;
    byte[] bytes = new byte[0];

    public NetPackageMobileWorkstation Setup(byte _op, int _vehicle, int _slot, string _text, int _flags, byte[] _bytes)
    {
        op = _op;
        vehicle = _vehicle;
        slot = _slot;
        // Null text and bytes become empty, so write and GetLength never see null.
        text = _text ?? "";
        flags = _flags;
        bytes = _bytes ?? new byte[0];
        return this;
    }

    /// <summary>
    /// Compression depends only on the byte payload: over 512 bytes compresses, and text and the
    /// fixed fields don't count.
    /// </summary>
    public override bool Compress { get { return bytes.Length > 512; } }

    //a larger size is read as damaged, not as a size to allocate
    static int maxRead = 16777216;

    public override void read(PooledBinaryReader _reader)
    {
        op = _reader.ReadByte();
        vehicle = _reader.ReadInt32();
        slot = _reader.ReadInt32();
        text = _reader.ReadString();
        flags = _reader.ReadInt32();
        int size = _reader.ReadInt32();
        if (size > maxRead)
        {
            Log.Warning("[MobileWorkstations] a message of " + size + " bytes (op " + op + ", vehicle " + vehicle + ") was too big and is ignored");
            bytes = new byte[0];
            op = 255;
            return;
        }
        bytes = size > 0 ? _reader.ReadBytes(size) : new byte[0];
    }

    public override void write(PooledBinaryWriter _writer)
    {
        base.write(_writer);
        _writer.Write(op);
        _writer.Write(vehicle);
        _writer.Write(slot);
        _writer.Write(text);
        _writer.Write(flags);
        // The length goes first so read knows how many bytes follow; an empty array writes just a
        // zero.
        _writer.Write(bytes.Length);
        _writer.Write(bytes);
    }

    public override int GetLength()
    {
        // Counts one op byte, four ints and the payload, with text at up to three bytes per char
        // plus two for its length prefix; a 10-char name counts 32.
        return 1 + 4 + 4 + (text.Length * 3 + 2) + 4 + 4 + bytes.Length;
    }

    public override void ProcessPackage(World _world, GameManager _callbacks)
    {
        if (_world == null) { return; }
        // Looked up once for all ops, but install, place, remove, yard and dew handlers take the
        // raw vehicle id instead.
        Host host = vehicle >= 0 ? Stations.Of(_world.GetEntity(vehicle) as EntityVehicle) : null;

        if (SingletonMonoBehaviour<ConnectionManager>.Instance.IsServer)
        {
            switch (op)
            {
                case Net.OpInstall: Stations.ServerInstall(vehicle, slot, text, Sender); break;
                case Net.OpPlace:
                    //block name, a '|', then the piece
                    int bar = text.IndexOf('|');
                    Piece fresh;
                    if (bar > 0 && Piece.TryParse(text.Substring(bar + 1), out fresh))
                    {
                        Stations.ServerPlace(vehicle, text.Substring(0, bar), fresh, Sender);
                    }
                    break;
                case Net.OpCrateOpen: Crates.ServerOpen(vehicle, host, slot, Sender); break;
                case Net.OpCrateState: Crates.FromClient(host, slot, bytes, Sender); break;
                case Net.OpCrateClose: Crates.ServerClose(host, slot, Sender); break;
                case Net.OpCrateLock: Crates.ServerLock(host, slot, flags, text, Sender); break;
                case Net.OpRemove: Stations.ServerRemove(vehicle, slot, Sender); break;
                case Net.OpState: Stations.FromClient(host, slot, bytes, Sender); break;
                case Net.OpOpen: Stations.ServerOpen(host, slot, Sender); break;
                case Net.OpClose: Stations.ServerClose(host, slot, Sender); break;
                // With no Sender, -1 is passed as the player's entity id.
                case Net.OpYard: Yard.ServerDo(vehicle, slot, text, Sender, Sender != null ? Sender.entityId : -1); break;
                case Net.OpDewOpen: Yard.ServerDewOpen(vehicle, slot, Sender); break;
                case Net.OpDewState: Yard.DewFromClient(vehicle, slot, bytes, Sender); break;
                case Net.OpDewClose: Yard.ServerDewClose(vehicle, slot, Sender); break;
                default: break;
            }
            return;
        }

        switch (op)
        {
            case Net.OpInstalled: Stations.ApplyInstalled(host, slot, text); break;
            case Net.OpVisual: Stations.ApplyVisual(host, slot, flags); break;
            case Net.OpState: Stations.FromServer(host, slot, bytes); break;
            case Net.OpGive: Stations.GiveLocal(text); break;
            case Net.OpYardState: Yard.ApplyState(_world.GetEntity(vehicle) as EntityVehicle, slot, text); break;
            case Net.OpHarvested: Yard.HarvestLocal(text, true); break;
            // OpPulled passes true to HarvestLocal unless the named block is a BlockPlantGrowing;
            // OpHarvested always passes true.
            case Net.OpPulled: Yard.HarvestLocal(text, !(Block.GetBlockByName(text, false) is BlockPlantGrowing)); break;
            case Net.OpGiveQ: Yard.GiveLocal(text, flags, 1); break;
            case Net.OpDewState: Yard.DewFromServer(_world.GetEntity(vehicle) as EntityVehicle, slot, bytes); break;
            case Net.OpCrateState: Crates.FromServer(vehicle, host, slot, bytes, flags); break;
            case Net.OpStationSync: StationTakes.Synced(host, slot, bytes); break;
            default:
                break;
        }

        // Only clients reach here, and no case in the switch above takes OpRefused.
        if (op == Net.OpRefused)
        {
            //a refusal is shown unless a quiet request already took it
            if (vehicle < 0 || (!Crates.QuietRefused(vehicle, slot) && !StationTakes.Refused(vehicle, slot)))
            {
                EntityPlayerLocal player = _world.GetPrimaryPlayer();
                if (player != null) { GameManager.ShowTooltip(player, Localization.Get(text, false)); }
            }
        }
    }
}
