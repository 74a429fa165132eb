// Stand-in for the host game's network (not the real one): the connection manager as single-player
// host, dedicated server or client, packages written and read through their own write/read, kept
// with their sender and processed on the receiving side's frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ClientInfo
{
    public int entityId = -1;
    public PlatformUserIdentifierAbs InternalId;
    public Action<byte[]> Wire;

    public void SendPackage(NetPackage _package)
    {
        Wire?.Invoke(NetPackageManager.Pack(_package));
    }
}

public class ClientInfoCollection
{
    public readonly List<ClientInfo> List = new List<ClientInfo>();

    public int Count => List.Count;

    public ClientInfo ForEntityId(int _entityId)
    {
        return List.FirstOrDefault(c => c.entityId == _entityId);
    }
}

public abstract class NetPackage
{
    public ClientInfo Sender;

    public virtual bool Compress => false;

    // The package's id goes first; the receiving manager reads it to know which package follows.
    public virtual void write(PooledBinaryWriter _writer)
    {
        _writer.Write(NetPackageManager.IdOf(GetType()));
    }

    public abstract void read(PooledBinaryReader _reader);

    public abstract int GetLength();

    public abstract void ProcessPackage(World _world, GameManager _callbacks);
}

public static class NetPackageManager
{
    private static readonly List<Type> types = new List<Type>();
    public const int MaxMessage = 1 << 20;

    public static int IdOf(Type _t)
    {
        int i = types.IndexOf(_t);
        if (i < 0)
        {
            types.Add(_t);
            i = types.Count - 1;
        }
        return i;
    }

    public static T GetPackage<T>() where T : NetPackage, new()
    {
        IdOf(typeof(T));
        return new T();
    }

    public static byte[] Pack(NetPackage _p)
    {
        var ms = new MemoryStream();
        var w = new PooledBinaryWriter();
        w.SetBaseStream(ms);
        _p.write(w);
        w.Flush();
        return ms.ToArray();
    }

    public static NetPackage Unpack(byte[] _bytes, ClientInfo _sender)
    {
        var r = new PooledBinaryReader();
        r.SetBaseStream(new MemoryStream(_bytes));
        int id = r.ReadInt32();
        var p = (NetPackage)Activator.CreateInstance(types[id]);
        p.read(r);
        p.Sender = _sender;
        return p;
    }
}

public class ConnectionManager : SingletonMonoBehaviour<ConnectionManager>
{
    public bool IsServer = true;
    public ClientInfoCollection Clients = new ClientInfoCollection();
    // Set on a client: hands bytes to the server.
    public Action<byte[]> ToServer;
    private readonly Queue<(byte[] Bytes, ClientInfo From)> received = new Queue<(byte[], ClientInfo)>();

    public int ClientCount()
    {
        return Clients.Count;
    }

    public bool IsClient => !IsServer;

    public void SendToServer(NetPackage _package)
    {
        if (IsServer)
        {
            Receive(NetPackageManager.Pack(_package), null);
            return;
        }
        ToServer?.Invoke(NetPackageManager.Pack(_package));
    }

    public void SendPackage(NetPackage _package, bool _onlyClientsAttachedToAnEntity = false, int _attachedToEntityId = -1, int _allButAttachedToEntityId = -1, int _entitiesInRangeOfEntity = -1, Vector3? _entitiesInRangeOfWorldPos = null, int _range = 192, bool _onlyClientsNotAttachedToAnEntity = false)
    {
        if (!IsServer)
        {
            return;
        }
        foreach (ClientInfo c in Clients.List.ToArray())
        {
            if ((_attachedToEntityId >= 0 && c.entityId != _attachedToEntityId) || (_allButAttachedToEntityId >= 0 && c.entityId == _allButAttachedToEntityId))
            {
                continue;
            }
            c.SendPackage(_package);
        }
    }

    // Bytes that arrived, from a client (with its info) or from the server (null); kept for the frame.
    public void Receive(byte[] _bytes, ClientInfo _from)
    {
        lock (received)
        {
            received.Enqueue((_bytes, _from));
        }
    }

    public void ProcessReceived(World _world, GameManager _gm)
    {
        while (true)
        {
            (byte[] Bytes, ClientInfo From) next;
            lock (received)
            {
                if (received.Count == 0)
                {
                    return;
                }
                next = received.Dequeue();
            }
            NetPackageManager.Unpack(next.Bytes, next.From).ProcessPackage(_world, _gm);
        }
    }
}

public class NetPackageVehicleDataSync : NetPackage
{
    public int vehicleEntityId;
    public ItemStack[] items = new ItemStack[0];

    public NetPackageVehicleDataSync Setup(EntityVehicle _v)
    {
        vehicleEntityId = _v.entityId;
        items = _v.vehicle.GetItems();
        return this;
    }

    public override void write(PooledBinaryWriter _writer)
    {
        base.write(_writer);
        _writer.Write(vehicleEntityId);
        _writer.Write(items.Length);
        foreach (ItemStack s in items)
        {
            s.Write(_writer);
        }
    }

    public override void read(PooledBinaryReader _reader)
    {
        vehicleEntityId = _reader.ReadInt32();
        items = new ItemStack[_reader.ReadInt32()];
        for (int i = 0; i < items.Length; i++)
        {
            items[i] = new ItemStack().Read(_reader);
        }
    }

    public override int GetLength()
    {
        return 8 + items.Length * 64;
    }

    // On the server the vehicle takes the client's items.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ProcessPackage(World _world, GameManager _callbacks)
    {
        (_world.GetEntity(vehicleEntityId) as EntityVehicle)?.GetVehicle()?.LoadItems(items);
    }
}

public class NetPackagePersistentPlayerState : NetPackage
{
    public int entityId;
    public bool hasBedroll;
    public Vector3i bedroll;

    public NetPackagePersistentPlayerState Setup(PersistentPlayerData _d, EnumPersistentPlayerDataReason _reason)
    {
        entityId = _d.EntityId;
        hasBedroll = _d.HasBedrollPos;
        bedroll = _d.BedrollPos;
        return this;
    }

    public override void write(PooledBinaryWriter _writer)
    {
        base.write(_writer);
        _writer.Write(entityId);
        _writer.Write(hasBedroll);
        _writer.Write(bedroll.x);
        _writer.Write(bedroll.y);
        _writer.Write(bedroll.z);
    }

    public override void read(PooledBinaryReader _reader)
    {
        entityId = _reader.ReadInt32();
        hasBedroll = _reader.ReadBoolean();
        bedroll = new Vector3i(_reader.ReadInt32(), _reader.ReadInt32(), _reader.ReadInt32());
    }

    public override int GetLength()
    {
        return 17;
    }

    public override void ProcessPackage(World _world, GameManager _callbacks)
    {
        PersistentPlayerData d = _callbacks.GetPersistentPlayerList().GetPlayerDataFromEntityID(entityId);
        if (d != null)
        {
            d.BedrollPos = bedroll;
            d.HasBedrollPos = hasBedroll;
            if (_world.GetPrimaryPlayer()?.entityId == entityId)
            {
                d.ShowBedrollOnMap();
            }
        }
    }
}
