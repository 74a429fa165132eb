// Stand-in for the host game (not the real one): chunks, tile entities and their streams, the
// workstation that burns fuel and crafts, composite tile entities with storage and combine
// features, the collector that fills over time, and lockables.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Chunk
{
    public Vector3i ChunkPos;
    readonly Dictionary<Vector3i, BlockValue> blocks = new Dictionary<Vector3i, BlockValue>();

    public void SetBlockRaw(int _x, int _y, int _z, BlockValue _bv) { blocks[new Vector3i(_x, _y, _z)] = _bv; }

    public BlockValue GetBlock(int _x, int _y, int _z)
    {
        return blocks.TryGetValue(new Vector3i(_x, _y, _z), out var bv) ? bv : BlockValue.Air;
    }

    public Vector3i ToWorldPos(Vector3i _local) { return new Vector3i(ChunkPos.x * 16, ChunkPos.y * 256, ChunkPos.z * 16) + _local; }

    // The first solid block, for a tile entity asked about its block before its position is set.
    internal BlockValue AnyBlock()
    {
        foreach (var bv in blocks.Values) if (!bv.isair) return bv;
        return BlockValue.Air;
    }
}

public interface ITileEntityChangedListener
{
    void OnTileEntityChanged(TileEntity _te);
}

public interface ILockable
{
    bool LocalPlayerIsOwner();
    bool SetPasswordHash(string _password, PlatformUserIdentifierAbs _userIdentifier);
    bool CheckPasswordHash(string _password, PlatformUserIdentifierAbs _userIdentifier);
}

public abstract class TileEntity
{
    public enum StreamModeRead { Persistency = 0, FromServer = 1, FromClient = 2 }
    public enum StreamModeWrite { Persistency = 0, ToServer = 1, ToClient = 2 }

    public Vector3i localChunkPos;
    public int entityId = -1;
    public bool bDisableModifiedCheck;
    public ulong heapMapLastTime, heapMapUpdateTime;
    public List<ITileEntityChangedListener> listeners = new List<ITileEntityChangedListener>();
    protected Chunk chunk;

    protected TileEntity(Chunk _chunk) { chunk = _chunk; }

    // The block under the tile entity; before the position is set, the chunk's block.
    public BlockValue blockValue
    {
        get
        {
            if (chunk == null) return BlockValue.Air;
            BlockValue bv = chunk.GetBlock(localChunkPos.x, localChunkPos.y, localChunkPos.z);
            return bv.isair ? chunk.AnyBlock() : bv;
        }
    }

    public Vector3i ToWorldPos() { return chunk != null ? chunk.ToWorldPos(localChunkPos) : localChunkPos; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 ToWorldCenterPos() { return ToWorldPos().ToVector3() + new Vector3(0.5f, 0.5f, 0.5f); }

    public virtual void UpdateTick(World world) { }

    public virtual void setModified() { NotifyListeners(); }

    public void NotifyListeners()
    {
        foreach (var l in listeners.ToArray()) l.OnTileEntityChanged(this);
    }

    // Tells the AI director of activity at the block, at most once per activity delay.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void emitHeatMapEvent(World world, EnumAIDirectorChunkEvent _eventType)
    {
        Block b = blockValue.Block;
        if (world?.aiDirector == null || b == null || b.HeatMapStrength <= 0f || world.worldTime < heapMapUpdateTime) return;
        world.aiDirector.NotifyActivity(_eventType, ToWorldPos(), b.HeatMapStrength, 720f);
        heapMapLastTime = world.worldTime;
        heapMapUpdateTime = world.worldTime + AIDirector.GetActivityWorldTimeDelay();
    }

    public virtual void read(PooledBinaryReader _br, StreamModeRead _eStreamMode)
    {
        localChunkPos = new Vector3i(_br.ReadInt32(), _br.ReadInt32(), _br.ReadInt32());
        entityId = _br.ReadInt32();
    }

    public virtual void write(PooledBinaryWriter _bw, StreamModeWrite _eStreamMode)
    {
        _bw.Write(localChunkPos.x);
        _bw.Write(localChunkPos.y);
        _bw.Write(localChunkPos.z);
        _bw.Write(entityId);
    }
}

// Tools, input, fuel and output slots and a recipe queue. On each tick, fuel burns (each fuel
// item gives its "FuelValue" seconds) and the last queue entry crafts while the fire is lit (or
// at once when the station takes no fuel); real seconds from Time.time.
public class TileEntityWorkstation : TileEntity
{
    ItemStack[] tools, fuel, input, output;
    RecipeQueueItem[] queue;
    bool[] modules;
    bool isBurning;
    float lastTickTime = -1f;
    public float BurnTimeLeft;

    public TileEntityWorkstation(Chunk _chunk) : base(_chunk) { }

    // Sized from the block's workstation data on first use, when the position is known.
    void Ensure()
    {
        if (tools != null) return;
        WorkstationData d = (blockValue.Block as BlockWorkstation)?.WorkstationData ?? new WorkstationData(new DynamicProperties());
        tools = ItemStack.CreateArray(d.ToolSlots);
        input = ItemStack.CreateArray(d.InputSlots);
        fuel = ItemStack.CreateArray(d.FuelSlots);
        output = ItemStack.CreateArray(d.OutputSlots);
        queue = new RecipeQueueItem[d.QueueSize];
        for (int i = 0; i < queue.Length; i++) queue[i] = new RecipeQueueItem();
        // Modules: 0 tools, 1 input, 2 output, 3 fuel.
        modules = new[] { d.ToolSlots > 0, d.InputSlots > 0, d.OutputSlots > 0, d.FuelSlots > 0 };
    }

    public ItemStack[] Tools { get { Ensure(); return tools; } set { Ensure(); tools = value; setModified(); } }
    public ItemStack[] Fuel { get { Ensure(); return fuel; } set { Ensure(); fuel = value; setModified(); } }
    public ItemStack[] Input { get { Ensure(); return input; } set { Ensure(); input = value; setModified(); } }
    public ItemStack[] Output { get { Ensure(); return output; } set { Ensure(); output = value; setModified(); } }
    public RecipeQueueItem[] Queue { get { Ensure(); return queue; } set { Ensure(); queue = value; setModified(); } }
    public bool[] isModuleUsed { get { Ensure(); return modules; } }

    bool UsesFuelSlots => isModuleUsed[3];

    public bool IsBurning
    {
        get => isBurning;
        set { isBurning = value; setModified(); }
    }

    RecipeQueueItem Active
    {
        get
        {
            RecipeQueueItem q = Queue.Length > 0 ? Queue[Queue.Length - 1] : null;
            return q != null && q.Recipe != null && q.Multiplier > 0 ? q : null;
        }
    }

    public bool IsCrafting => Active != null && (!UsesFuelSlots || isBurning);

    public float BurnTotalTimeLeft
    {
        get
        {
            float t = BurnTimeLeft;
            foreach (ItemStack s in Fuel)
                if (!s.IsEmpty()) t += FuelValue(s.itemValue) * s.count;
            return t;
        }
    }

    static float FuelValue(ItemValue _iv) { return _iv.ItemClass?.Properties.GetFloat("FuelValue") ?? 0f; }

    // Puts a recipe behind the waiting entries (the last entry is the one crafting); false when full.
    public bool AddToQueue(Recipe _recipe, short _count)
    {
        int i = Queue.Length - 1;
        while (i >= 0 && Queue[i].Recipe != null && Queue[i].Multiplier > 0) i--;
        if (i < 0) return false;
        Queue[i] = new RecipeQueueItem { Recipe = _recipe, Multiplier = _count, CraftingTimeLeft = _recipe.craftingTime, OneItemCraftTime = _recipe.craftingTime };
        setModified();
        return true;
    }

    public override void UpdateTick(World world)
    {
        float now = Time.time;
        float dt = lastTickTime < 0f ? 0f : Mathf.Max(0f, now - lastTickTime);
        lastTickTime = now;
        if (dt <= 0f) return;
        bool changed = false;
        if (UsesFuelSlots)
        {
            if (Active != null && !isBurning && BurnTotalTimeLeft > 0f) { isBurning = true; changed = true; }
            float lit = 0f;
            while (isBurning && lit < dt)
            {
                if (BurnTimeLeft <= 0f && !TakeFuel()) { isBurning = false; changed = true; break; }
                float used = Mathf.Min(dt - lit, BurnTimeLeft);
                BurnTimeLeft -= used;
                lit += used;
                changed = true;
            }
            dt = lit;
        }
        while (dt > 0f && Active != null)
        {
            RecipeQueueItem q = Active;
            float used = Mathf.Min(dt, q.CraftingTimeLeft);
            q.CraftingTimeLeft -= used;
            dt -= used;
            changed = true;
            if (q.CraftingTimeLeft > 0f) break;
            if (!AddOutput(q.Recipe.GetOutput())) { q.CraftingTimeLeft = 0f; break; }
            q.CraftingTimeLeft = q.OneItemCraftTime;
            if (--q.Multiplier > 0) continue;
            for (int j = Queue.Length - 1; j > 0; j--) Queue[j] = Queue[j - 1];
            Queue[0] = new RecipeQueueItem();
        }
        if (changed) setModified();
    }

    bool TakeFuel()
    {
        foreach (ItemStack s in Fuel)
        {
            if (s.IsEmpty() || FuelValue(s.itemValue) <= 0f) continue;
            BurnTimeLeft += FuelValue(s.itemValue);
            if (--s.count == 0) s.Clear();
            return true;
        }
        return false;
    }

    bool AddOutput(ItemStack _made)
    {
        var slots = new ItemSlotsOver(Output);
        return !_made.IsEmpty() && slots.AddItem(_made);
    }

    sealed class ItemSlotsOver : ItemSlots
    {
        public ItemSlotsOver(ItemStack[] _a) : base(0) { slots = _a; }
    }

    public override void read(PooledBinaryReader _br, StreamModeRead _eStreamMode)
    {
        base.read(_br, _eStreamMode);
        Ensure();
        tools = ItemStack.ReadArray(_br);
        fuel = ItemStack.ReadArray(_br);
        input = ItemStack.ReadArray(_br);
        output = ItemStack.ReadArray(_br);
        queue = new RecipeQueueItem[_br.ReadInt32()];
        for (int i = 0; i < queue.Length; i++) queue[i] = new RecipeQueueItem().Read(_br);
        isBurning = _br.ReadBoolean();
        BurnTimeLeft = _br.ReadSingle();
    }

    public override void write(PooledBinaryWriter _bw, StreamModeWrite _eStreamMode)
    {
        base.write(_bw, _eStreamMode);
        Ensure();
        ItemStack.WriteArray(_bw, tools);
        ItemStack.WriteArray(_bw, fuel);
        ItemStack.WriteArray(_bw, input);
        ItemStack.WriteArray(_bw, output);
        _bw.Write(queue.Length);
        foreach (RecipeQueueItem q in queue) q.Write(_bw);
        _bw.Write(isBurning);
        _bw.Write(BurnTimeLeft);
    }
}

// The features a composite block declares in its "CompositeFeatures" property class: one nested
// class per feature, named after the feature's type.
public class TileEntityCompositeData
{
    public readonly List<KeyValuePair<Type, DynamicProperties>> Features = new List<KeyValuePair<Type, DynamicProperties>>();

    public TileEntityCompositeData(DynamicProperties _p)
    {
        foreach (var kv in _p.Classes)
        {
            Type t = typeof(TEFeatureAbs).Assembly.GetType(kv.Key);
            if (t != null && typeof(TEFeatureAbs).IsAssignableFrom(t)) Features.Add(new KeyValuePair<Type, DynamicProperties>(t, kv.Value));
        }
    }

    public bool HasFeature<T>() where T : TEFeatureAbs { return Features.Exists(f => typeof(T).IsAssignableFrom(f.Key)); }
}

public abstract class TEFeatureAbs
{
    public TileEntityComposite Parent;

    public virtual void Init(TileEntityComposite _parent, DynamicProperties _props)
    {
        Parent = _parent;
    }

    public void SetModified() { Parent?.setModified(); }

    public abstract void Read(PooledBinaryReader _br, TileEntity.StreamModeRead _mode);

    public abstract void Write(PooledBinaryWriter _bw, TileEntity.StreamModeWrite _mode);
}

public class TileEntityComposite : TileEntity
{
    public readonly List<TEFeatureAbs> Features = new List<TEFeatureAbs>();

    public TileEntityComposite(Chunk _chunk, BlockValue _bv) : base(_chunk)
    {
        TileEntityCompositeData data = (_bv.Block as BlockCompositeTileEntity)?.CompositeData;
        if (data == null) return;
        foreach (var f in data.Features)
        {
            var feature = (TEFeatureAbs)Activator.CreateInstance(f.Key);
            feature.Init(this, f.Value);
            Features.Add(feature);
        }
    }

    public T GetFeature<T>() where T : class
    {
        foreach (TEFeatureAbs f in Features) if (f is T t) return t;
        return null;
    }

    public override void read(PooledBinaryReader _br, StreamModeRead _eStreamMode)
    {
        base.read(_br, _eStreamMode);
        foreach (TEFeatureAbs f in Features) f.Read(_br, _eStreamMode);
    }

    public override void write(PooledBinaryWriter _bw, StreamModeWrite _eStreamMode)
    {
        base.write(_bw, _eStreamMode);
        foreach (TEFeatureAbs f in Features) f.Write(_bw, _eStreamMode);
    }
}

// Storage: "Size" is columns,rows of the item grid.
public class TEFeatureStorage : TEFeatureAbs
{
    public Vector2Int GridSize = new Vector2Int(8, 6);
    public ItemStack[] items { get; set; }

    public override void Init(TileEntityComposite _parent, DynamicProperties _props)
    {
        base.Init(_parent, _props);
        if (_props.Contains("Size"))
        {
            Vector3 s = StringParsers.ParseVector3(_props.GetString("Size") + ",0");
            GridSize = new Vector2Int((int)s.x, (int)s.y);
        }
        items = ItemStack.CreateArray(GridSize.x * GridSize.y);
    }

    public void UpdateSlot(int _idx, ItemStack _stack)
    {
        items[_idx] = _stack ?? new ItemStack();
        SetModified();
    }

    public override void Read(PooledBinaryReader _br, TileEntity.StreamModeRead _mode)
    {
        ItemStack[] a = ItemStack.ReadArray(_br);
        for (int i = 0; i < items.Length; i++) items[i] = i < a.Length ? a[i] : new ItemStack();
    }

    public override void Write(PooledBinaryWriter _bw, TileEntity.StreamModeWrite _mode) { ItemStack.WriteArray(_bw, items); }
}

// Combine: two stacks of the same item go in (slots 0 and 1) and come out as one (slot 2) at
// the better quality plus one, the sum of their counts.
public class TEFeatureCombine : TEFeatureAbs
{
    public ItemStack[] items = ItemStack.CreateArray(3);
    public string openSound = "", closeSound = "", combineCompleteSound = "";

    public override void Init(TileEntityComposite _parent, DynamicProperties _props)
    {
        base.Init(_parent, _props);
        _props.ParseString("OpenSound", ref openSound);
        _props.ParseString("CloseSound", ref closeSound);
        _props.ParseString("CombineCompleteSound", ref combineCompleteSound);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandlePlayComplete()
    {
        if (!string.IsNullOrEmpty(combineCompleteSound)) Audio.Manager.PlayInsidePlayerHead(combineCompleteSound, -1, 0f, false, false);
    }

    public override void Read(PooledBinaryReader _br, TileEntity.StreamModeRead _mode) { items = ItemStack.ReadArray(_br); }

    public override void Write(PooledBinaryWriter _bw, TileEntity.StreamModeWrite _mode) { ItemStack.WriteArray(_bw, items); }
}

// A collector (the dew collector): every "CollectTime" of world time one empty slot of its
// "CollectSlots" gets one "CollectItem". It also has "ModSlots" slots for mods.
public class TileEntityCollector : TileEntity
{
    ItemStack[] items, modSlots;
    public ulong lastWorldTime;
    public ulong fillTime;

    public TileEntityCollector(Chunk _chunk) : base(_chunk) { }

    void Ensure()
    {
        if (items != null) return;
        DynamicProperties p = blockValue.Block?.Properties ?? new DynamicProperties();
        items = ItemStack.CreateArray(p.Contains("CollectSlots") ? p.GetInt("CollectSlots") : 3);
        modSlots = ItemStack.CreateArray(p.Contains("ModSlots") ? p.GetInt("ModSlots") : 3);
    }

    public ItemStack[] Items { get { Ensure(); return items; } set { Ensure(); items = value; setModified(); } }
    public ItemStack[] ModSlots { get { Ensure(); return modSlots; } set { Ensure(); modSlots = value; SetupModMeshes(); setModified(); } }

    public bool IsEmpty()
    {
        foreach (ItemStack s in Items) if (s != null && !s.IsEmpty()) return false;
        return true;
    }

    public void SetWorldTime() { lastWorldTime = GameManager.Instance?.World?.worldTime ?? 0UL; }

    public void HandleUpdate(World _world)
    {
        if (_world == null) return;
        Block b = blockValue.Block;
        ulong now = _world.worldTime;
        ulong step = (ulong)Math.Max(1, b?.Properties.GetInt("CollectTime") ?? 0);
        ItemValue iv = ItemClass.GetItem(b?.Properties.GetString("CollectItem"));
        if (now < lastWorldTime) lastWorldTime = now;
        fillTime += now - lastWorldTime;
        lastWorldTime = now;
        bool changed = false;
        while (fillTime >= step && !iv.IsEmpty())
        {
            int free = Array.FindIndex(Items, s => s == null || s.IsEmpty());
            if (free < 0) { fillTime = 0; break; }
            fillTime -= step;
            Items[free] = new ItemStack(iv.Clone(), 1);
            changed = true;
        }
        if (changed)
        {
            emitHeatMapEvent(_world, default(EnumAIDirectorChunkEvent));
            setModified();
        }
    }

    // The stand-in draws no mod meshes; it only notes which mod slots are filled.
    public bool[] modMeshesShown = new bool[0];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupModMeshes()
    {
        modMeshesShown = Array.ConvertAll(ModSlots, s => s != null && !s.IsEmpty());
    }

    public override void read(PooledBinaryReader _br, StreamModeRead _eStreamMode)
    {
        base.read(_br, _eStreamMode);
        Ensure();
        items = ItemStack.ReadArray(_br);
        modSlots = ItemStack.ReadArray(_br);
        lastWorldTime = _br.ReadUInt64();
        fillTime = _br.ReadUInt64();
        SetupModMeshes();
    }

    public override void write(PooledBinaryWriter _bw, StreamModeWrite _eStreamMode)
    {
        base.write(_bw, _eStreamMode);
        Ensure();
        ItemStack.WriteArray(_bw, items);
        ItemStack.WriteArray(_bw, modSlots);
        _bw.Write(lastWorldTime);
        _bw.Write(fillTime);
    }
}
