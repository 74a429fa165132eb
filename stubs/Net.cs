// Stand-in for the host game's network (not the real one): the connection manager as single-player
// host, dedicated server or client, packages written and read through their own write/read, kept
// with their sender and processed on the receiving side's frame. Server and client are two
// processes over 127.0.0.1; the host-side packages below join a player, follow its place and give
// the client the server's vehicles.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

public class ClientInfo
{
    public int entityId = -1;
    public PlatformUserIdentifierAbs InternalId;
    public Action<byte[]> Wire;

    public void SendPackage(NetPackage _package)
    {
        byte[] b = NetPackageManager.Pack(_package);
        if (b != null)
        {
            Wire?.Invoke(b);
        }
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

    // Numbered as the game numbers them: every package type loaded, by name, so both sides agree.
    public static int IdOf(Type _t)
    {
        if (!types.Contains(_t))
        {
            types.Clear();
            types.AddRange(AppDomain.CurrentDomain.GetAssemblies().SelectMany(Loadable)
                .Where(t => t != null && t.IsSubclassOf(typeof(NetPackage)) && !t.IsAbstract).OrderBy(t => t.FullName, StringComparer.Ordinal));
        }
        return types.IndexOf(_t);
    }

    private static Type[] Loadable(Assembly _a)
    {
        try { return _a.GetTypes(); }
        catch (ReflectionTypeLoadException e) { return e.Types; }
    }

    public static T GetPackage<T>() where T : NetPackage, new()
    {
        IdOf(typeof(T));
        return new T();
    }

    // A package over the size limit, by its own count, is dropped, as the game drops it.
    public static byte[] Pack(NetPackage _p)
    {
        if (_p.GetLength() > MaxMessage)
        {
            Log.Warning("[Net] " + _p.GetType().Name + " of " + _p.GetLength() + " bytes is over the limit: dropped");
            return null;
        }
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
        if (id >= types.Count)
        {
            IdOf(typeof(NetPackage));
        }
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
    private byte[] sentPlace;

    public int ClientCount()
    {
        return Clients.Count;
    }

    // Host side, dedicated server: takes clients on 127.0.0.1:_port. A client is known once its
    // login is processed on a frame.
    public void Listen(int _port)
    {
        var l = new TcpListener(IPAddress.Loopback, _port);
        l.Start();
        new Thread(() =>
        {
            while (true)
            {
                var ci = new ClientInfo();
                ci.Wire = Link(l.AcceptTcpClient(), ci);
            }
        }) { IsBackground = true }.Start();
        Log.Out("[Net] dedicated server on 127.0.0.1:" + _port);
    }

    // Host side, client: joins the server on 127.0.0.1:_port as this player; the server's answer
    // spawns the player and the server's vehicles here on a later frame.
    public void Connect(int _port, PlatformUserIdentifierAbs _id, string _name, Vector3 _pos)
    {
        IsServer = false;
        var c = new TcpClient();
        c.Connect(IPAddress.Loopback, _port);
        ToServer = Link(c, null);
        ToServer(NetPackageManager.Pack(new NetPackagePlayerLogin { id = _id.CombinedString, name = _name, pos = _pos }));
    }

    // The wire: each package is an int length and its bytes. A reader thread queues every frame it
    // reads for the frame loop, and null once the other side is gone.
    private Action<byte[]> Link(TcpClient _c, ClientInfo _from)
    {
        NetworkStream s = _c.GetStream();
        new Thread(() =>
        {
            try
            {
                var r = new BinaryReader(s);
                while (true)
                {
                    Receive(r.ReadBytes(r.ReadInt32()), _from);
                }
            }
            catch (Exception) { }
            Receive(null, _from);
        }) { IsBackground = true }.Start();
        return _b =>
        {
            try { lock (s) { s.Write(BitConverter.GetBytes(_b.Length)); s.Write(_b); } }
            catch (Exception) { }
        };
    }

    public void SendToServer(NetPackage _package)
    {
        byte[] b = NetPackageManager.Pack(_package);
        if (b == null)
        {
            return;
        }
        if (IsServer)
        {
            Receive(b, null);
            return;
        }
        SyncPlayer();
        ToServer?.Invoke(b);
    }

    // A client tells the server where its player stands and looks, when that changed, so the server's
    // copy of the player follows it.
    private void SyncPlayer()
    {
        EntityPlayerLocal p = GameManager.Instance?.World?.GetPrimaryPlayer();
        if (p == null || ToServer == null)
        {
            return;
        }
        byte[] b = NetPackageManager.Pack(new NetPackagePlayerPlace().Setup(p));
        if (sentPlace == null || !b.SequenceEqual(sentPlace))
        {
            sentPlace = b;
            ToServer(b);
        }
    }

    private void Update()
    {
        if (!IsServer)
        {
            SyncPlayer();
        }
    }

    public void SendPackage(NetPackage _package, bool _onlyClientsAttachedToAnEntity = false, int _attachedToEntityId = -1, int _allButAttachedToEntityId = -1, int _entitiesInRangeOfEntity = -1, Vector3? _entitiesInRangeOfWorldPos = null, int _range = 192, bool _onlyClientsNotAttachedToAnEntity = false)
    {
        if (!IsServer)
        {
            return;
        }
        World w = GameManager.Instance?.World;
        Entity near = _entitiesInRangeOfEntity >= 0 ? w?.GetEntity(_entitiesInRangeOfEntity) : null;
        foreach (ClientInfo c in Clients.List.ToArray())
        {
            if ((_attachedToEntityId >= 0 && c.entityId != _attachedToEntityId) || (_allButAttachedToEntityId >= 0 && c.entityId == _allButAttachedToEntityId))
            {
                continue;
            }
            if (near != null && !(w.GetEntity(c.entityId) is Entity e && (e.position - near.position).magnitude <= _range))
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
            if (next.Bytes == null)
            {
                Left(_world, next.From);
                continue;
            }
            try
            {
                NetPackageManager.Unpack(next.Bytes, next.From).ProcessPackage(_world, _gm);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
    }

    // The other side is gone: the server takes a client's player out of the world.
    private void Left(World _world, ClientInfo _c)
    {
        if (_c == null)
        {
            Log.Out("[Net] the server closed the connection");
            ToServer = null;
            return;
        }
        Clients.List.Remove(_c);
        if (_world.GetEntity(_c.entityId) is Entity e)
        {
            _world.Unload(e);
        }
        Log.Out("[Net] " + _c.InternalId + " left");
    }
}

// Client to server: the player who joins.
public class NetPackagePlayerLogin : NetPackage
{
    public string id = "", name = "";
    public Vector3 pos;

    public override void write(PooledBinaryWriter _writer)
    {
        base.write(_writer);
        _writer.Write(id);
        _writer.Write(name);
        NetPackagePlayerPlace.Write(_writer, pos);
    }

    public override void read(PooledBinaryReader _reader)
    {
        id = _reader.ReadString();
        name = _reader.ReadString();
        pos = NetPackagePlayerPlace.Read(_reader);
    }

    public override int GetLength()
    {
        return 16 + (id.Length + name.Length) * 3;
    }

    // The server spawns the client's player, sends it the vehicles, then the player's entity id.
    public override void ProcessPackage(World _world, GameManager _callbacks)
    {
        PlatformUserIdentifierAbs pid = PlatformUserIdentifierAbs.FromCombinedString(id);
        EntityPlayer p = _world.SpawnRemotePlayer(pos, pid, name);
        Sender.entityId = p.entityId;
        Sender.InternalId = pid;
        ConnectionManager.Instance.Clients.List.Add(Sender);
        foreach (EntityVehicle v in _world.Entities.list.OfType<EntityVehicle>())
        {
            Sender.SendPackage(new NetPackageEntitySpawn().Setup(v));
        }
        Sender.SendPackage(new NetPackagePlayerId { entityId = p.entityId, id = id, name = name, pos = pos });
        Log.Out("[Net] " + name + " (" + id + ") joined as " + p);
    }
}

// Server to client: the joined player's entity id; the client spawns its local player with it.
public class NetPackagePlayerId : NetPackagePlayerLogin
{
    public int entityId;

    public override void write(PooledBinaryWriter _writer)
    {
        base.write(_writer);
        _writer.Write(entityId);
    }

    public override void read(PooledBinaryReader _reader)
    {
        base.read(_reader);
        entityId = _reader.ReadInt32();
    }

    public override void ProcessPackage(World _world, GameManager _callbacks)
    {
        _world.SpawnLocalPlayer(pos, PlatformUserIdentifierAbs.FromCombinedString(id), name, entityId);
    }
}

// Client to server: where the client's player stands, which way it looks and what it rides.
public class NetPackagePlayerPlace : NetPackage
{
    public Vector3 pos, look;
    public int attachedTo = -1;

    public NetPackagePlayerPlace Setup(EntityPlayerLocal _p)
    {
        pos = _p.position;
        look = _p.LookDirection;
        attachedTo = _p.AttachedToEntity != null ? _p.AttachedToEntity.entityId : -1;
        return this;
    }

    public static void Write(BinaryWriter _w, Vector3 _v)
    {
        _w.Write(_v.x);
        _w.Write(_v.y);
        _w.Write(_v.z);
    }

    public static Vector3 Read(BinaryReader _r)
    {
        return new Vector3(_r.ReadSingle(), _r.ReadSingle(), _r.ReadSingle());
    }

    public override void write(PooledBinaryWriter _writer)
    {
        base.write(_writer);
        Write(_writer, pos);
        Write(_writer, look);
        _writer.Write(attachedTo);
    }

    public override void read(PooledBinaryReader _reader)
    {
        pos = Read(_reader);
        look = Read(_reader);
        attachedTo = _reader.ReadInt32();
    }

    public override int GetLength()
    {
        return 28;
    }

    public override void ProcessPackage(World _world, GameManager _callbacks)
    {
        if (Sender == null || !(_world.GetEntity(Sender.entityId) is EntityPlayer p))
        {
            return;
        }
        p.SetPosition(pos);
        p.SetRotation(new Vector3(0f, MathF.Atan2(look.x, look.z) * Mathf.Rad2Deg, 0f));
        if (p.AttachedToEntity?.entityId != attachedTo)
        {
            p.Detach();
            p.AttachTo(_world.GetEntity(attachedTo) as EntityVehicle);
        }
    }
}

// Server to client: a vehicle of the server's world, with its id, place and vehicle item.
public class NetPackageEntitySpawn : NetPackage
{
    public int entityId;
    public string name = "";
    public Vector3 pos;
    public float yaw;
    public ItemValue item = new ItemValue();

    public NetPackageEntitySpawn Setup(EntityVehicle _v)
    {
        entityId = _v.entityId;
        name = _v.vehicle.GetName();
        pos = _v.position;
        yaw = _v.transform.rotation.eulerAngles.y;
        item = _v.vehicle.itemValue;
        return this;
    }

    public override void write(PooledBinaryWriter _writer)
    {
        base.write(_writer);
        _writer.Write(entityId);
        _writer.Write(name);
        NetPackagePlayerPlace.Write(_writer, pos);
        _writer.Write(yaw);
        item.Write(_writer);
    }

    public override void read(PooledBinaryReader _reader)
    {
        entityId = _reader.ReadInt32();
        name = _reader.ReadString();
        pos = NetPackagePlayerPlace.Read(_reader);
        yaw = _reader.ReadSingle();
        item = new ItemValue().Read(_reader);
    }

    public override int GetLength()
    {
        return 24 + name.Length * 3 + (item.Metadata?.Sum(kv => kv.Key.Length + kv.Value.ToString().Length + 4) ?? 0);
    }

    public override void ProcessPackage(World _world, GameManager _callbacks)
    {
        if (_world.GetEntity(entityId) == null)
        {
            _world.SpawnVehicle(name, pos, yaw, item, entityId);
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
        ItemStack.WriteArray(_writer, items);
    }

    public override void read(PooledBinaryReader _reader)
    {
        vehicleEntityId = _reader.ReadInt32();
        items = ItemStack.ReadArray(_reader);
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
