// Stand-in for the host game (not the real one): logging, versions, mod loading, the game manager
// with its frame, tooltips, timers, random numbers, player data and the platform's user ids.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using UnityEngine;

public static class Log
{
    public static readonly List<string> Lines = new List<string>();

    private static void Say(string _kind, string _msg)
    {
        string line = _kind + " " + _msg;
        lock (Lines) { Lines.Add(line); }
        Console.WriteLine(line);
    }

    public static void Out(string _msg) { Say("INF", _msg); }
    public static void Warning(string _msg) { Say("WRN", _msg); }
    public static void Error(string _msg) { Say("ERR", _msg); }
    public static void Exception(Exception _e) { Say("EXC", _e.ToString()); }
}

public class VersionInformation
{
    /// <summary>
    /// The version text is a fixed value in this stub, whereas the game reports the version of the
    /// build that is running.
    /// </summary>
    public string LongString = "V3.5.0 (stand-in)";
}

public static class Constants
{
    public static VersionInformation cVersionInformation = new VersionInformation();
}

public interface IModApi
{
    void InitMod(Mod _modInstance);
}

// A mod folder as the game loads it: ModInfo.xml, Config/ and the DLL beside them.
public class Mod
{
    public static readonly List<Mod> Loaded = new List<Mod>();
    public string Name = "";
    public string Path = "";
    public string Version = "";

    // Reads ModInfo.xml and the Config folder, then finds the IModApi class in the DLLs and starts it.
    public static Mod Load(string _folder)
    {
        var mod = new Mod { Path = System.IO.Path.GetFullPath(_folder) };
        var info = XDocument.Load(System.IO.Path.Combine(_folder, "ModInfo.xml")).Root;
        mod.Name = info.Element("Name")?.Attribute("value")?.Value ?? "";
        mod.Version = info.Element("Version")?.Attribute("value")?.Value ?? "";
        Loaded.Add(mod);
        GameManager.LoadConfig(System.IO.Path.Combine(_folder, "Config"));
        // What the mod's DLL references is looked up beside it, as the game does.
        AppDomain.CurrentDomain.AssemblyResolve += (_s, _a) =>
        {
            string f = System.IO.Path.Combine(mod.Path, new AssemblyName(_a.Name).Name + ".dll");
            return File.Exists(f) ? Assembly.LoadFrom(f) : null;
        };
        foreach (string dll in Directory.GetFiles(_folder, "*.dll"))
        {
            AssemblyName an = AssemblyName.GetAssemblyName(dll);
            Assembly asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == an.Name) ?? Assembly.LoadFrom(dll);
            Type api = null;
            try { api = asm.GetTypes().FirstOrDefault(t => typeof(IModApi).IsAssignableFrom(t) && !t.IsAbstract); }
            catch (Exception) { }
            if (api != null)
            {
                ((IModApi)Activator.CreateInstance(api)).InitMod(mod);
            }
        }
        return mod;
    }
}

public class SingletonMonoBehaviour<T> : MonoBehaviour where T : SingletonMonoBehaviour<T>
{
    public static T Instance;

    public SingletonMonoBehaviour()
    {
        Instance = (T)this;
    }
}

public static class Origin
{
    public static Vector3 position = Vector3.zero;
}

public struct TextureFullArray
{
}

public class GameManager : MonoBehaviour
{
    public static GameManager Instance;
    public static bool IsDedicatedServer;
    public World World;
    public readonly List<string> Tooltips = new List<string>();
    public readonly List<ItemStack[]> Drops = new List<ItemStack[]>();
    public float FrameSeconds = 0.05f;
    private readonly PersistentPlayerList players = new PersistentPlayerList();

    // Host side: reads a Config folder, the game's own or a mod's, into the registries.
    public static void LoadConfig(string _config)
    {
        if (!Directory.Exists(_config))
        {
            return;
        }
        string f;
        if (File.Exists(f = System.IO.Path.Combine(_config, "items.xml"))) ItemClass.LoadXml(f);
        if (File.Exists(f = System.IO.Path.Combine(_config, "blocks.xml"))) Block.LoadXml(f);
        if (File.Exists(f = System.IO.Path.Combine(_config, "recipes.xml"))) CraftingManager.LoadXml(f);
        if (File.Exists(f = System.IO.Path.Combine(_config, "vehicles.xml"))) Vehicle.LoadXml(f);
        if (File.Exists(f = System.IO.Path.Combine(_config, "Localization.txt"))) Localization.LoadFile(f);
        if (Directory.Exists(f = System.IO.Path.Combine(_config, "XUi"))) XUi.LoadFolder(f);
    }

    // Host side: a new world with its game manager and connection manager, in the given role.
    public static GameManager StartGame(string _gameConfig, bool _dedicated = false)
    {
        IsDedicatedServer = _dedicated;
        var go = new GameObject("GameManager");
        UnityEngine.Object.DontDestroyOnLoad(go);
        go.AddComponent<ConnectionManager>();
        GameManager gm = go.AddComponent<GameManager>();
        gm.World = new World();
        new GameObject("VehicleManager").AddComponent<VehicleManager>();
        LoadConfig(_gameConfig);
        return gm;
    }

    // Host side: runs one frame of the engine, which updates this manager among the rest.
    public static void RunFrames(int _count = 1)
    {
        for (int i = 0; i < _count; i++)
        {
            UnityEngine.PlayerLoop.RunFrame(Instance != null ? Instance.FrameSeconds : 0.05f);
        }
    }

    public GameManager()
    {
        Instance = this;
    }

    private void Update()
    {
        if (World == null)
        {
            return;
        }
        World.Tick(Time.deltaTime);
        ConnectionManager.Instance?.ProcessReceived(World, this);
        if (!IsDedicatedServer)
        {
            LocalPlayerUI.UpdateAll(Time.deltaTime);
        }
        VehicleManager.Instance?.Frame();
    }

    public PersistentPlayerList GetPersistentPlayerList()
    {
        return players;
    }

    public static void ShowTooltip(EntityPlayerLocal _player, string _text, bool _showImmediately = false, bool _pinTooltip = false, float _timeout = 0f)
    {
        if (_player != null && Instance != null)
        {
            Instance.Tooltips.Add(_text);
            Log.Out("[tooltip] " + _text);
        }
    }

    public static void ShowTooltip(EntityPlayerLocal _player, string _text, string _alt, string _sound = null, Action _callback = null)
    {
        ShowTooltip(_player, _text);
    }

    public void ItemDropServer(ItemStack _stack, Vector3 _pos, Vector3 _random, int _entityId, float _lifetime = 60f, bool _bDropPosIsRelativeToHead = false)
    {
        EntityPlayer p = World.GetEntity(_entityId) as EntityPlayer;
        // A player standing there picks the item up at once when the bag has room.
        if (p != null && p.bag.AddItem(_stack))
        {
            return;
        }
        Drops.Add(new[] { _stack });
    }

    public void DropContentInLootContainerServer(int _droppedByID, string _containerEntity, Vector3 _pos, ItemStack[] _items, bool _skipIfEmpty = false, Vector3? _offset = null)
    {
        if (_skipIfEmpty && _items.All(s => s == null || s.IsEmpty()))
        {
            return;
        }
        Drops.Add(_items);
        Log.Out("[world] " + _containerEntity + " dropped at " + _pos + " with " + _items.Length + " stacks");
    }
}

public class GameTimer
{
    public static GameTimer Instance = new GameTimer();
    public ulong ticks;
}

public class GameRandom
{
    private readonly System.Random rnd;

    public GameRandom(int _seed)
    {
        rnd = new System.Random(_seed);
    }

    public float RandomFloat => (float)rnd.NextDouble();

    public int RandomRange(int _min, int _maxExclusive)
    {
        return rnd.Next(_min, _maxExclusive);
    }
}

public class GameRandomManager
{
    public static GameRandomManager Instance = new GameRandomManager();

    public GameRandom CreateGameRandom(int _seed)
    {
        return new GameRandom(_seed);
    }
}

public static class GameUtils
{
    public static readonly FastTags<TagGroup.Global> cropTag = FastTags<TagGroup.Global>.Parse("crop");
    public static readonly FastTags<TagGroup.Global> seedMultiTag = FastTags<TagGroup.Global>.Parse("seedMulti");
}

public enum EnumAIDirectorChunkEvent
{
    Sound,
    Campfire,
    Forge
}

public class AIDirector
{
    public readonly List<string> Activity = new List<string>();

    public static ulong GetActivityWorldTimeDelay()
    {
        return 100UL;
    }

    public void NotifyActivity(EnumAIDirectorChunkEvent _type, Vector3i _pos, float _strength, float _duration)
    {
        Activity.Add(_type + " at " + _pos);
    }
}

public static class EffectManager
{
    // No buffs or perks change a value in the stand-in: a player's own HarvestCount is 1, any
    // other value comes back as given.
    public static float GetValue(PassiveEffects _effect, ItemValue _item, float _base, EntityAlive _entity, object _recipe, FastTags<TagGroup.Global> _tags, bool _a = true, bool _b = true, bool _c = true, bool _d = true, bool _e = true, int _count = 1, bool _f = true, bool _g = false)
    {
        return _entity is EntityPlayer && _effect == PassiveEffects.HarvestCount ? 1f : _base;
    }
}

public class ParticleEffect
{
    public string Name;
    public Vector3 Position;
    public Quaternion Rotation;

    public ParticleEffect(string _name, Vector3 _pos, Quaternion _rot, float _lightValue, Color _color)
    {
        Name = _name;
        Position = _pos;
        Rotation = _rot;
    }

    public static Transform SpawnParticleEffect(ParticleEffect _pe, int _entityThatCausedIt, bool _forceCreation, bool _worldSpawn)
    {
        var go = new GameObject(_pe.Name);
        go.transform.position = _pe.Position - Origin.position;
        go.transform.rotation = _pe.Rotation;
        return go.transform;
    }
}

public enum EnumPersistentPlayerDataReason
{
    New
}

public class PlayerName
{
    public string DisplayName = "";
}

public class PersistentPlayerData
{
    public PlatformUserIdentifierAbs PrimaryId;
    public int EntityId = -1;
    public PlayerName PlayerName = new PlayerName();
    private Vector3i bedrollPos;
    public bool HasBedrollPos;
    public bool ShownOnMap;

    // Setting the bedroll makes it the player's spawn point.
    public Vector3i BedrollPos
    {
        get { return bedrollPos; }
        set { bedrollPos = value; HasBedrollPos = true; }
    }

    public void ClearBedroll()
    {
        HasBedrollPos = false;
        ShownOnMap = false;
    }

    public void ShowBedrollOnMap()
    {
        ShownOnMap = HasBedrollPos;
    }
}

public class PersistentPlayerList
{
    public readonly Dictionary<PlatformUserIdentifierAbs, PersistentPlayerData> Players = new Dictionary<PlatformUserIdentifierAbs, PersistentPlayerData>();

    public PersistentPlayerData GetPlayerData(PlatformUserIdentifierAbs _id)
    {
        return _id != null && Players.TryGetValue(_id, out var d) ? d : null;
    }

    public PersistentPlayerData GetPlayerDataFromEntityID(int _entityId)
    {
        return Players.Values.FirstOrDefault(d => d.EntityId == _entityId);
    }

    // Host side: the data of a player who joined.
    public PersistentPlayerData Add(PlatformUserIdentifierAbs _id, int _entityId, string _name)
    {
        var d = new PersistentPlayerData { PrimaryId = _id, EntityId = _entityId };
        d.PlayerName.DisplayName = _name;
        Players[_id] = d;
        return d;
    }
}

public struct SpawnPosition
{
    public Vector3 position;
    public float heading;
    private bool defined;

    public SpawnPosition(Vector3 _position, float _heading)
    {
        position = _position;
        heading = _heading;
        defined = true;
    }

    public bool IsUndef()
    {
        return !defined;
    }
}

public class PlatformUserIdentifierAbs
{
    public readonly string CombinedString;

    public PlatformUserIdentifierAbs(string _combined)
    {
        CombinedString = _combined;
    }

    public static bool TryFromCombinedString(string _s, out PlatformUserIdentifierAbs _id)
    {
        _id = string.IsNullOrEmpty(_s) || !_s.Contains('_') ? null : new PlatformUserIdentifierAbs(_s);
        return _id != null;
    }

    public static PlatformUserIdentifierAbs FromCombinedString(string _s)
    {
        TryFromCombinedString(_s, out var id);
        return id;
    }

    public override bool Equals(object _o)
    {
        return _o is PlatformUserIdentifierAbs p && p.CombinedString == CombinedString;
    }

    public override int GetHashCode()
    {
        return CombinedString.GetHashCode();
    }

    public override string ToString()
    {
        return CombinedString;
    }
}

namespace Platform
{
    public static class PlatformManager
    {
        public static PlatformUserIdentifierAbs InternalLocalUserIdentifier = new PlatformUserIdentifierAbs("Local_player1");
    }
}

namespace Audio
{
    public static class Manager
    {
        public static readonly List<string> Played = new List<string>();

        public static void PlayInsidePlayerHead(string _sound, int _entityId = -1, float _delay = 0f, bool _isLooping = false, bool _isUnique = false)
        {
            Played.Add(_sound);
        }
    }
}

namespace InControl
{
    public class PlayerAction
    {
        public readonly string Key;

        public PlayerAction(string _key)
        {
            Key = _key;
        }
    }
}
