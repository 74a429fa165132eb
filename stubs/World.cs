// Stand-in for the host game's world (not the real one): entities by id, world time and daylight,
// the primary local player, and host-side spawning of players and vehicles.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class DictionaryList<TKey, TValue>
{
    public readonly Dictionary<TKey, TValue> dict = new Dictionary<TKey, TValue>();
    public readonly List<TValue> list = new List<TValue>();

    public void Add(TKey _key, TValue _value)
    {
        dict[_key] = _value;
        list.Add(_value);
    }

    public void Remove(TKey _key)
    {
        if (dict.TryGetValue(_key, out var v))
        {
            dict.Remove(_key);
            list.Remove(v);
        }
    }
}

public class World
{
    public readonly DictionaryList<int, Entity> Entities = new DictionaryList<int, Entity>();
    public AIDirector aiDirector = new AIDirector();
    // Game time: 1000 a game hour, 24000 a day; it starts at 8:00.
    public ulong worldTime = 8000UL;
    public float TicksPerSecond = 6.6667f;
    private float timeCarry;
    private int nextEntityId = 171;
    public EntityPlayerLocal Primary;
    public readonly HashSet<Vector3i> Bedrolls = new HashSet<Vector3i>();
    public readonly Dictionary<Vector3i, string> PlacedBlocks = new Dictionary<Vector3i, string>();

    public static Vector3i worldToBlockPos(Vector3 _pos)
    {
        return new Vector3i(Mathf.FloorToInt(_pos.x), Mathf.FloorToInt(_pos.y), Mathf.FloorToInt(_pos.z));
    }

    public bool IsDaytime()
    {
        ulong hour = worldTime % 24000UL / 1000UL;
        return hour >= 4 && hour < 22;
    }

    public Entity GetEntity(int _id)
    {
        return Entities.dict.TryGetValue(_id, out var e) ? e : null;
    }

    public EntityPlayerLocal GetPrimaryPlayer()
    {
        return Primary;
    }

    // Advances world time and the game timer by a frame.
    public void Tick(float _dt)
    {
        timeCarry += _dt * TicksPerSecond;
        ulong whole = (ulong)timeCarry;
        timeCarry -= whole;
        worldTime += whole;
        GameTimer.Instance.ticks += (ulong)Mathf.RoundToInt(_dt * 20f);
    }

    // Host side: adds an entity made by the caller and gives it an id.
    public T Spawn<T>(string _name, Vector3 _pos, float _yaw, int _id = -1) where T : Entity
    {
        var go = new GameObject(_name);
        T e = go.AddComponent<T>();
        e.entityId = _id >= 0 ? _id : nextEntityId++;
        e.world = this;
        e.EntityName = _name;
        go.transform.position = _pos - Origin.position;
        go.transform.rotation = Quaternion.Euler(0f, _yaw, 0f);
        Entities.Add(e.entityId, e);
        return e;
    }

    // Host side: the local player, with a bag, a toolbelt and the player's data.
    public EntityPlayerLocal SpawnLocalPlayer(Vector3 _pos, PlatformUserIdentifierAbs _id, string _name, int _entityId = -1)
    {
        Primary = Spawn<EntityPlayerLocal>(_name, _pos, 0f, _entityId);
        Primary.PlayerId = _id;
        GameManager.Instance.GetPersistentPlayerList().Add(_id, Primary.entityId, _name);
        Primary.Spawned = true;
        Primary.gameObject.AddComponent<RenderDisplacedCube>();
        return Primary;
    }

    // Host side: another player, as the server knows a client's player.
    public EntityPlayer SpawnRemotePlayer(Vector3 _pos, PlatformUserIdentifierAbs _id, string _name)
    {
        EntityPlayer p = Spawn<EntityPlayer>(_name, _pos, 0f, -1);
        p.PlayerId = _id;
        GameManager.Instance.GetPersistentPlayerList().Add(_id, p.entityId, _name);
        p.Spawned = true;
        return p;
    }

    // Host side: a vehicle built from its entry in the vehicle XML, with its vehicle item.
    public EntityVehicle SpawnVehicle(string _vehicle, Vector3 _pos, float _yaw, ItemValue _item = null, int _entityId = -1)
    {
        EntityVehicle v = Spawn<EntityVehicle>(_vehicle, _pos, _yaw, _entityId);
        v.Build(_vehicle, _item);
        v.PostInit();
        return v;
    }

    // Host side: takes an entity out of the world.
    public void Unload(Entity _e)
    {
        _e.OnEntityUnload();
        Entities.Remove(_e.entityId);
        UnityEngine.Object.Destroy(_e.gameObject);
    }
}

public class WorldRayHitInfo
{
    public bool bHitValid;
    public HitInfoDetails hit = new HitInfoDetails();
}

public class HitInfoDetails
{
    public Vector3 pos;
}
