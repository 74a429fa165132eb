// Stand-in for the host game's entities (not the real ones): players with a look ray, bag and
// toolbelt, vehicles built from their vehicle XML entry with a vehicle item, its commands, lock,
// fuel tank and loot drop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using UnityEngine;

public class EntityClass
{
    public static readonly Dictionary<int, EntityClass> list = new Dictionary<int, EntityClass>();
    public string entityClassName = "";

    public static int FromString(string _name)
    {
        int id = _name.GetHashCode() & 0x7fffffff;
        list[id] = new EntityClass { entityClassName = _name };
        return id;
    }
}

public struct EntityActivationCommand
{
    public string commandId;
    public string icon;
    public bool enabled;

    public EntityActivationCommand(string _commandId, string _icon, string _text)
    {
        commandId = _commandId;
        icon = _icon;
        enabled = true;
    }
}

public class MinEventParams
{
    public BlockValue BlockValue;
}

public class EntityBuffs
{
    public enum BuffStatus
    {
        Added,
        FailedInvalidName
    }

    public readonly List<string> ActiveBuffs = new List<string>();

    public BuffStatus AddBuff(string _name, int _instigatorId = -1, bool _netSync = true, bool _fromElectrical = false, float _duration = -1f)
    {
        // This stub counts any non-empty name as added, with no check that a buff of that name
        // exists, and it ignores the instigator, sync, electrical and duration arguments; the
        // game's AddBuff also answers FailedInvalidName for a name with no defined buff.
        if (string.IsNullOrEmpty(_name))
        {
            return BuffStatus.FailedInvalidName;
        }
        ActiveBuffs.Add(_name);
        return BuffStatus.Added;
    }
}

public class Entity : MonoBehaviour
{
    public int entityId = -1;
    public int entityClass;
    public string EntityName = "";
    public World world;
    public Vector3 motion;
    public Entity AttachedToEntity;
    public Entity AttachedMainEntity;
    public bool Spawned;
    protected bool dead;

    public Vector3 position
    {
        get { return transform.position + Origin.position; }
        set { transform.position = value - Origin.position; }
    }

    public Vector3 GetPosition()
    {
        return position;
    }

    public void SetPosition(Vector3 _pos, bool _updatePhysics = true)
    {
        position = _pos;
    }

    public void SetRotation(Vector3 _rot)
    {
        transform.rotation = Quaternion.Euler(_rot.x, _rot.y, _rot.z);
    }

    public bool IsDead()
    {
        return dead;
    }

    public bool IsSpawned()
    {
        return Spawned;
    }

    public virtual EntityActivationCommand[] GetActivationCommands()
    {
        return new EntityActivationCommand[0];
    }

    // Which commands the player may pick now: each update enables the game's own drive and take
    // again; the others stay as they are.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UpdateActivationCommands(EntityPlayerLocal _player)
    {
        bool any = false;
        EntityActivationCommand[] cmds = GetActivationCommands();
        for (int i = 0; i < cmds.Length; i++)
        {
            cmds[i].enabled |= cmds[i].commandId == "drive" || cmds[i].commandId == "take";
            any |= cmds[i].enabled;
        }
        return any;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnEntityUnload()
    {
    }

    public override string ToString()
    {
        return "[type=" + GetType().Name + ", name=" + EntityName + ", id=" + entityId + "]";
    }
}

public class EntityAlive : Entity
{
    public MinEventParams MinEventContext = new MinEventParams();
    public readonly List<MinEventTypes> FiredEvents = new List<MinEventTypes>();

    public void FireEvent(MinEventTypes _event, bool _useInventory = true)
    {
        // This stub only records the event in FiredEvents for the host to inspect, and the
        // inventory flag is ignored; the game runs the event through the entity's buffs and held
        // items.
        FiredEvents.Add(_event);
    }

    // Host side: gets on or off a vehicle.
    public void AttachTo(EntityVehicle _v)
    {
        AttachedToEntity = _v;
        if (_v != null && _v.AttachedMainEntity == null)
        {
            _v.AttachedMainEntity = this;
        }
    }

    public void Detach()
    {
        if (AttachedToEntity != null && AttachedToEntity.AttachedMainEntity == this)
        {
            AttachedToEntity.AttachedMainEntity = null;
        }
        AttachedToEntity = null;
    }
}

public class EntityPlayer : EntityAlive
{
    public PlatformUserIdentifierAbs PlayerId;
    public Bag bag = new Bag();
    public Inventory inventory = new Inventory();
}

public class PlayerActionsLocal
{
    public InControl.PlayerAction Activate = new InControl.PlayerAction("E");
    public InControl.PlayerAction Primary = new InControl.PlayerAction("LMB");
    public InControl.PlayerAction Secondary = new InControl.PlayerAction("RMB");
    public InControl.PlayerAction Reload = new InControl.PlayerAction("R");
    public PlayerActionsPermanent PermanentActions = new PlayerActionsPermanent();
}

public class PlayerActionsPermanent
{
    public InControl.PlayerAction Activate = new InControl.PlayerAction("");
    public InControl.PlayerAction Reload = new InControl.PlayerAction("");
}

public class EntityPlayerLocal : EntityPlayer
{
    public PlayerActionsLocal playerInput = new PlayerActionsLocal();
    public WorldRayHitInfo HitInfo = new WorldRayHitInfo();
    public SpawnPosition lastSpawnPosition;
    public Vector3 LookDirection = Vector3.forward;
    public float EyeHeight = 1.6f;

    public Ray GetLookRay()
    {
        return new Ray(position + Vector3.up * EyeHeight, LookDirection);
    }

    // Host side: turns the player's eyes towards a point of the world.
    public void LookAt(Vector3 _worldPoint)
    {
        LookDirection = (_worldPoint - (position + Vector3.up * EyeHeight)).normalized;
    }

    // The spawn point is the bedroll in the player's persistent data, if there is one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public SpawnPosition GetSpawnPoint()
    {
        PersistentPlayerData d = GameManager.Instance?.GetPersistentPlayerList().GetPlayerDataFromEntityID(entityId);
        return d != null && d.HasBedrollPos ? new SpawnPosition(d.BedrollPos.ToVector3(), 0f) : default(SpawnPosition);
    }

    // The game keeps a spawn point only where the player's bedroll still stands in the world.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckSpawnPointStillThere()
    {
        SpawnPosition sp = GetSpawnPoint();
        return !sp.IsUndef() && world != null && world.Bedrolls.Contains(World.worldToBlockPos(sp.position));
    }

    // Host side: the player dies and comes back at the spawn point.
    public void Respawn()
    {
        Spawned = false;
        PlayerMoveController.Instance.updateRespawn();
    }
}

public class PlayerMoveController
{
    public static PlayerMoveController Instance = new PlayerMoveController();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void updateRespawn()
    {
        EntityPlayerLocal p = GameManager.Instance?.World?.GetPrimaryPlayer();
        if (p == null || p.Spawned)
        {
            return;
        }
        SpawnPosition sp = p.CheckSpawnPointStillThere() ? p.GetSpawnPoint() : default(SpawnPosition);
        if (!sp.IsUndef())
        {
            p.SetPosition(sp.position);
            p.SetRotation(new Vector3(0f, sp.heading, 0f));
        }
        p.Spawned = true;
    }
}

public class VehiclePart
{
    public enum Event
    {
        FuelRemove,
        FuelAdd
    }

    public Vehicle vehicle;
}

public class VPFuelTank : VehiclePart
{
    public float fuelLevel = 100f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleEvent(Event _event, float _amount)
    {
        if (_event == Event.FuelRemove)
        {
            fuelLevel = Mathf.Max(0f, fuelLevel - _amount);
        }
        else if (_event == Event.FuelAdd)
        {
            fuelLevel += _amount;
        }
    }
}

public class Vehicle
{
    public static Dictionary<string, DynamicProperties> PropertyMap = new Dictionary<string, DynamicProperties>();
    public ItemValue itemValue;
    public DynamicProperties Properties;
    public EntityVehicle entity;
    public VPFuelTank FuelTank = new VPFuelTank();
    public float FuelPerSecond = 0.1f;
    private readonly string name;

    public Vehicle(string _name, EntityVehicle _entity)
    {
        name = _name;
        entity = _entity;
        FuelTank.vehicle = this;
        PropertyMap.TryGetValue(_name, out Properties);
    }

    public string GetName()
    {
        return name;
    }

    // Host side: reads <vehicles><vehicle name=".."><property .../></vehicle></vehicles>.
    public static void LoadXml(string _path)
    {
        foreach (XElement v in XDocument.Load(_path).Root.Elements("vehicle"))
        {
            var props = new DynamicProperties();
            foreach (XElement p in v.Elements("property"))
            {
                props.Add(p);
            }
            PropertyMap[(string)v.Attribute("name")] = props;
        }
    }

    // The vehicle's items as synced or loaded: the first stack is the vehicle item.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadItems(ItemStack[] _items)
    {
        if (_items != null && _items.Length > 0 && _items[0] != null)
        {
            itemValue = _items[0].itemValue;
        }
    }

    public ItemStack[] GetItems()
    {
        return new[] { new ItemStack(itemValue.Clone(), 1) };
    }
}

public class EntityVehicle : EntityAlive
{
    public Vehicle vehicle;
    public Rigidbody vehicleRB;
    public Transform PhysicsTransform;
    public Transform ModelTransform;
    public bool isLocked;
    public PlatformUserIdentifierAbs Owner;
    public readonly List<PlatformUserIdentifierAbs> AllowedUsers = new List<PlatformUserIdentifierAbs>();
    public bool HeadlightOn;
    public bool Collected;
    public List<ItemStack> Storage = new List<ItemStack>();
    private EntityActivationCommand[] commands;

    public string LocalizedEntityName
    {
        get { return vehicle != null ? vehicle.GetName() : EntityName; }
    }

    // Builds the vehicle part, its item, rigidbody and model holder.
    public void Build(string _name, ItemValue _item)
    {
        entityClass = EntityClass.FromString(_name);
        vehicle = new Vehicle(_name, this);
        ItemClass ic = ItemClass.GetItemClass(_name, false);
        vehicle.itemValue = _item ?? (ic != null ? new ItemValue(ic.Id) : new ItemValue());
        vehicleRB = gameObject.AddComponent<Rigidbody>();
        PhysicsTransform = transform;
        ModelTransform = new GameObject("Model").transform;
        ModelTransform.SetParent(transform, false);
    }

    public Vehicle GetVehicle()
    {
        return vehicle;
    }

    public bool hasLock()
    {
        return Owner != null;
    }

    public bool LocalPlayerIsOwner()
    {
        return IsOwner(Platform.PlatformManager.InternalLocalUserIdentifier);
    }

    public bool IsOwner(PlatformUserIdentifierAbs _id)
    {
        return Owner != null && Owner.Equals(_id);
    }

    public bool isAllowedUser(PlatformUserIdentifierAbs _id)
    {
        return IsOwner(_id) || AllowedUsers.Contains(_id);
    }

    public bool IsLockedForLocalPlayer(EntityAlive _player)
    {
        return isLocked && hasLock() && !isAllowedUser(Platform.PlatformManager.InternalLocalUserIdentifier);
    }

    public override EntityActivationCommand[] GetActivationCommands()
    {
        if (commands == null)
        {
            var list = new List<EntityActivationCommand>();
            InitLocalActivationCommands(list.Add);
            commands = list.ToArray();
        }
        return commands;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitLocalActivationCommands(Action<EntityActivationCommand> _add)
    {
        _add(new EntityActivationCommand("drive", "drive", null));
        _add(new EntityActivationCommand("take", "hand", null));
    }

    // The game's own commands: drive gets on, take collects the vehicle into the player's bag.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnEntityActivated(EntityActivationCommand _command, EntityPlayerLocal _player)
    {
        if (_command.commandId == "drive")
        {
            _player.AttachTo(this);
            return true;
        }
        if (_command.commandId == "take")
        {
            OnCollectLocal();
            _player.bag.AddItem(new ItemStack(vehicle.itemValue.Clone(), 1));
            world.Unload(this);
            return true;
        }
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetActivationText()
    {
        return "[E] " + LocalizedEntityName;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnEntityUnload()
    {
        base.OnEntityUnload();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PostInit()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollectLocal()
    {
        Collected = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToggleHeadlight()
    {
        HeadlightOn = !HeadlightOn;
    }

    // Host side: the vehicle is destroyed and drops what it carried.
    public void Destroyed()
    {
        dead = true;
        DropItemsAsBackpack();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropItemsAsBackpack()
    {
        dropLoot(Storage.ToArray());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void dropLoot(ItemStack[] _items)
    {
        GameManager.Instance.DropContentInLootContainerServer(entityId, "DroppedLootContainer", position, _items);
        Storage.Clear();
    }

    // The driver's keys: F toggles the headlight; the engine draws fuel while the vehicle moves.
    private void Update()
    {
        if (AttachedMainEntity != null && AttachedMainEntity == world?.GetPrimaryPlayer() && Input.GetKeyDown(KeyCode.F))
        {
            ToggleHeadlight();
        }
        // Nothing here steps physics, so this stub moves the vehicle by its rigidbody's velocity
        // itself each frame, and only while someone is attached; in Unity the physics engine
        // applies a rigidbody's velocity on its own.
        if (AttachedMainEntity != null && vehicleRB != null && vehicleRB.velocity.magnitude > 0.1f)
        {
            transform.position += vehicleRB.velocity * Time.deltaTime;
            vehicle.FuelTank.HandleEvent(VehiclePart.Event.FuelRemove, vehicle.FuelPerSecond * Time.deltaTime);
        }
    }
}

public class VehicleManager : MonoBehaviour
{
    public static VehicleManager Instance;
    public readonly Dictionary<int, ItemValue> Saved = new Dictionary<int, ItemValue>();
    private bool saveDue;

    public VehicleManager()
    {
        Instance = this;
    }

    public void TriggerSave()
    {
        saveDue = true;
    }

    public void Frame()
    {
        if (saveDue)
        {
            saveDue = false;
            Save();
        }
    }

    // Writes every vehicle's item, with its metadata, as the save holds it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save()
    {
        foreach (Entity e in GameManager.Instance.World.Entities.list)
        {
            if (e is EntityVehicle v && v.vehicle?.itemValue != null)
            {
                Saved[v.entityId] = v.vehicle.itemValue.Clone();
            }
        }
    }
}

public class BlockToolSelection
{
    public static BlockToolSelection Instance = new BlockToolSelection();

    // The game's place press: a held block goes into the world where the player aims.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ExecuteUseAction(ItemInventoryData _data, bool _bReleased, PlayerActionsLocal _playerActions)
    {
        EntityPlayerLocal p = GameManager.Instance?.World?.GetPrimaryPlayer();
        if (_bReleased || p == null || !p.HitInfo.bHitValid)
        {
            return false;
        }
        ItemValue held = p.inventory.holdingItemItemValue;
        if (held == null || held.IsEmpty() || !(held.ItemClass is ItemClassBlock))
        {
            return false;
        }
        p.world.PlacedBlocks[World.worldToBlockPos(p.HitInfo.hit.pos)] = held.ItemClass.GetItemName();
        p.inventory.DecHoldingItem(1);
        return true;
    }
}

public class RenderDisplacedCube : MonoBehaviour
{
    public Transform transformBlockPreview;
    public Transform transformFocusCubePrefab;

    // The game's preview of the held block and the focus cube where the player aims.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        EntityPlayerLocal p = GameManager.Instance?.World?.GetPrimaryPlayer();
        if (p == null)
        {
            return;
        }
        if (transformFocusCubePrefab == null)
        {
            transformFocusCubePrefab = new GameObject("FocusCube").transform;
            transformBlockPreview = new GameObject("BlockPreview").transform;
            transformBlockPreview.gameObject.AddComponent<Renderer>();
        }
        bool block = p.inventory.holdingItemItemValue?.ItemClass is ItemClassBlock;
        transformFocusCubePrefab.gameObject.SetActive(p.HitInfo.bHitValid);
        foreach (Renderer r in transformBlockPreview.GetComponentsInChildren<Renderer>())
        {
            r.enabled = block;
        }
    }
}
