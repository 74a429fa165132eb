// Stand-in for the host game (not the real one): items, item values and stacks, the player's
// toolbelt and bag, properties read from XML, tags, the pooled binary streams and Vector3i.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Linq;
using UnityEngine;

public class ItemClass
{
    public static readonly List<ItemClass> list = new List<ItemClass> { null };
    static readonly Dictionary<string, ItemClass> byName = new Dictionary<string, ItemClass>();
    static readonly Dictionary<string, ItemClass> byLower = new Dictionary<string, ItemClass>();

    public int Id;
    public string Name;
    public DynamicProperties Properties = new DynamicProperties();
    public FastTags<TagGroup.Global> ItemTags;
    public int Stacknumber = 500;

    public string GetItemName() { return Name; }

    public string GetLocalizedItemName() { return Localization.Get(Name); }

    public bool HasAnyTags(FastTags<TagGroup.Global> _tags) { return ItemTags.Test_AnySet(_tags); }

    public static ItemClass GetForId(int _id) { return _id > 0 && _id < list.Count ? list[_id] : null; }

    public static ItemClass GetItemClass(string _name, bool _caseInsensitive = false)
    {
        if (_name == null) return null;
        return (_caseInsensitive ? byLower : byName).TryGetValue(_caseInsensitive ? _name.ToLowerInvariant() : _name, out var ic) ? ic : null;
    }

    // An unknown name gives the empty item value, as the game does.
    public static ItemValue GetItem(string _name, bool _caseInsensitive = false)
    {
        ItemClass ic = GetItemClass(_name, _caseInsensitive);
        return ic != null ? new ItemValue(ic.Id) : ItemValue.None.Clone();
    }

    // Host side: registers an item class (a name already known keeps its first class).
    public static ItemClass Register(ItemClass _ic, string _name, DynamicProperties _props)
    {
        if (byName.TryGetValue(_name, out var old)) return old;
        _ic.Name = _name;
        _ic.Properties = _props ?? new DynamicProperties();
        _ic.Id = list.Count;
        _ic.ItemTags = FastTags<TagGroup.Global>.Parse(_ic.Properties.GetString("Tags"));
        if (_ic.Properties.Contains("Stacknumber")) _ic.Stacknumber = _ic.Properties.GetInt("Stacknumber");
        list.Add(_ic);
        byName[_name] = _ic;
        byLower[_name.ToLowerInvariant()] = _ic;
        return _ic;
    }

    // Host side: <items><item name=".."><property name=".." value=".."/></item></items>.
    public static void LoadXml(string _path)
    {
        foreach (XElement e in XDocument.Load(_path).Root.Elements("item"))
        {
            var props = new DynamicProperties();
            foreach (XElement p in e.Elements("property")) props.Add(p);
            Register(new ItemClass(), (string)e.Attribute("name"), props);
        }
    }
}

public class ItemClassBlock : ItemClass
{
    public Block Block;

    // The stand-in draws nothing: the mesh is an empty object named after the block.
    public static Transform CreateMesh(GameObject _go, World _world, BlockValue _bv, Vector3[] _vertices, Vector3 _worldPos, Transform _parent, BlockShape.MeshPurpose _purpose, TextureFullArray _textures)
    {
        if (_bv.isair) return null;
        Transform t = new GameObject(_bv.Block.GetBlockName()).transform;
        t.SetParent(_parent, false);
        t.position = _worldPos - Origin.position;
        return t;
    }
}

public class TypedMetadataValue
{
    public object Value;

    public TypedMetadataValue(object _value) { Value = _value; }

    public override string ToString() { return Value?.ToString() ?? ""; }
}

public class ItemValue
{
    public static readonly ItemValue None = new ItemValue(0);

    public int type;
    public ushort Quality;
    public int Meta;
    public Dictionary<string, TypedMetadataValue> Metadata;

    public ItemValue() { }

    /// <summary>
    /// Only the type is set here, and the flag for default parts is ignored; in the game, this
    /// constructor can also build the item's default parts when the flag is set.
    /// </summary>
    public ItemValue(int _type, bool _bCreateDefaultParts = false) { type = _type; }

    /// <summary>
    /// In this stub the quality is always _minQuality, and _maxQuality and the mod flag are
    /// ignored; the game instead rolls a random quality within the range for items that have
    /// quality.
    /// </summary>
    public ItemValue(int _type, int _minQuality, int _maxQuality, bool _bCreateDefaultModItems = false)
    {
        type = _type;
        Quality = (ushort)_minQuality;
    }

    public ItemClass ItemClass => ItemClass.GetForId(type);

    public bool IsEmpty() { return type == 0; }

    public void SetMetadata(string _key, object _value)
    {
        if (Metadata == null) Metadata = new Dictionary<string, TypedMetadataValue>();
        Metadata[_key] = new TypedMetadataValue(_value);
    }

    public bool TryGetMetadata(string _key, out string _value)
    {
        _value = null;
        if (Metadata == null || !Metadata.TryGetValue(_key, out var v) || v == null) return false;
        _value = v.Value as string;
        return _value != null;
    }

    public ItemValue Clone()
    {
        var iv = new ItemValue(type) { Quality = Quality, Meta = Meta };
        if (Metadata != null) iv.Metadata = new Dictionary<string, TypedMetadataValue>(Metadata);
        return iv;
    }

    public void Write(BinaryWriter _bw)
    {
        _bw.Write(type);
        _bw.Write(Quality);
        _bw.Write(Meta);
        _bw.Write(Metadata?.Count ?? 0);
        if (Metadata != null)
            foreach (var kv in Metadata)
            {
                _bw.Write(kv.Key);
                _bw.Write(kv.Value?.ToString() ?? "");
            }
    }

    public ItemValue Read(BinaryReader _br)
    {
        type = _br.ReadInt32();
        Quality = _br.ReadUInt16();
        Meta = _br.ReadInt32();
        int n = _br.ReadInt32();
        Metadata = n > 0 ? new Dictionary<string, TypedMetadataValue>() : null;
        for (int i = 0; i < n; i++) Metadata[_br.ReadString()] = new TypedMetadataValue(_br.ReadString());
        return this;
    }

    public override string ToString()
    {
        return IsEmpty() ? "empty" : (ItemClass?.Name ?? "#" + type) + (Quality > 0 ? " q" + Quality : "");
    }
}

public class ItemStack
{
    public static ItemStack Empty => new ItemStack();

    public ItemValue itemValue = ItemValue.None.Clone();
    public int count;

    public ItemStack() { }

    public ItemStack(ItemValue _itemValue, int _count)
    {
        itemValue = _itemValue ?? ItemValue.None.Clone();
        count = _count;
    }

    public static ItemStack[] CreateArray(int _size)
    {
        var a = new ItemStack[_size];
        for (int i = 0; i < _size; i++) a[i] = new ItemStack();
        return a;
    }

    public bool IsEmpty() { return count < 1 || itemValue == null || itemValue.IsEmpty(); }

    public ItemStack Clone() { return new ItemStack(itemValue?.Clone(), count); }

    public void Clear()
    {
        itemValue = ItemValue.None.Clone();
        count = 0;
    }

    public void Write(BinaryWriter _bw)
    {
        _bw.Write(count);
        (itemValue ?? ItemValue.None).Write(_bw);
    }

    public ItemStack Read(BinaryReader _br)
    {
        count = _br.ReadInt32();
        itemValue = new ItemValue().Read(_br);
        return this;
    }

    public override string ToString() { return count + " " + itemValue; }

    public static void WriteArray(BinaryWriter _bw, ItemStack[] _a)
    {
        _bw.Write(_a?.Length ?? 0);
        if (_a != null) foreach (var s in _a) (s ?? new ItemStack()).Write(_bw);
    }

    public static ItemStack[] ReadArray(BinaryReader _br)
    {
        var a = new ItemStack[_br.ReadInt32()];
        for (int i = 0; i < a.Length; i++) a[i] = new ItemStack().Read(_br);
        return a;
    }
}

// Slots of stacks: what the toolbelt and the bag share.
public class ItemSlots
{
    protected ItemStack[] slots;

    public ItemSlots(int _size) { slots = ItemStack.CreateArray(_size); }

    public ItemStack[] GetSlots() { return slots; }

    public void SetSlots(ItemStack[] _slots) { slots = _slots; }

    public ItemStack GetItem(int _idx) { return slots[_idx]; }

    public virtual void SetItem(int _idx, ItemStack _stack) { slots[_idx] = _stack ?? new ItemStack(); }

    public int GetItemCount(ItemValue _iv)
    {
        int n = 0;
        foreach (var s in slots)
            if (!s.IsEmpty() && s.itemValue.type == _iv.type) n += s.count;
        return n;
    }

    public bool HasItem(ItemValue _iv) { return _iv != null && GetItemCount(_iv) > 0; }

    // Fills stacks of the same item first, then empty slots; what does not fit stays in _stack.
    public bool AddItem(ItemStack _stack)
    {
        int max = Math.Max(1, _stack.itemValue.ItemClass?.Stacknumber ?? 1);
        for (int pass = 0; pass < 2 && _stack.count > 0; pass++)
            for (int i = 0; i < slots.Length && _stack.count > 0; i++)
            {
                ItemStack s = slots[i];
                if (pass == 0 && (s.IsEmpty() || s.itemValue.type != _stack.itemValue.type || s.itemValue.Quality != _stack.itemValue.Quality || s.itemValue.Metadata != null || _stack.itemValue.Metadata != null))
                    continue;
                if (pass == 1 && !s.IsEmpty()) continue;
                if (pass == 1) slots[i] = s = new ItemStack(_stack.itemValue.Clone(), 0);
                int n = Math.Min(max - s.count, _stack.count);
                s.count += n;
                _stack.count -= n;
            }
        return _stack.count == 0;
    }

    // Removes up to _count of the item; gives how many were removed.
    public int DecItem(ItemValue _iv, int _count)
    {
        int left = _count;
        for (int i = 0; i < slots.Length && left > 0; i++)
        {
            ItemStack s = slots[i];
            if (s.IsEmpty() || s.itemValue.type != _iv.type) continue;
            int n = Math.Min(left, s.count);
            s.count -= n;
            left -= n;
            if (s.count == 0) slots[i] = new ItemStack();
        }
        return _count - left;
    }
}

public class Bag : ItemSlots
{
    public Bag() : base(45) { }
}

// The player's toolbelt: the held item is the stack at holdingItemIdx.
public class Inventory : ItemSlots
{
    public int holdingItemIdx;

    public Inventory() : base(10) { }

    public ItemValue holdingItemItemValue => slots[holdingItemIdx].itemValue;

    public ItemInventoryData holdingItemData => new ItemInventoryData(this, holdingItemIdx);

    public void SetHoldingItemIdx(int _idx) { holdingItemIdx = Mathf.Clamp(_idx, 0, slots.Length - 1); }

    public void DecHoldingItem(int _count)
    {
        ItemStack s = slots[holdingItemIdx];
        s.count -= _count;
        if (s.count <= 0) slots[holdingItemIdx] = new ItemStack();
    }
}

public class ItemInventoryData
{
    public Inventory inventory;
    public int slotIdx;
    public int rotation;

    public ItemInventoryData(Inventory _inventory, int _slotIdx)
    {
        inventory = _inventory;
        slotIdx = _slotIdx;
    }

    public ItemStack itemStack => inventory.GetItem(slotIdx);

    public ItemValue itemValue => itemStack.itemValue;

    public ItemClass item => itemValue.ItemClass;
}

// Properties as read from XML: name/value pairs and nested property classes.
public class DynamicProperties
{
    public Dictionary<string, string> Values = new Dictionary<string, string>();
    public Dictionary<string, DynamicProperties> Classes = new Dictionary<string, DynamicProperties>();

    // Host side: one <property name=".." value=".."/> or <property class=".."> with properties inside.
    public void Add(XElement _prop)
    {
        string cls = (string)_prop.Attribute("class");
        if (cls != null)
        {
            if (!Classes.TryGetValue(cls, out var sub)) Classes[cls] = sub = new DynamicProperties();
            foreach (XElement p in _prop.Elements("property")) sub.Add(p);
        }
        else if (_prop.Attribute("name") != null)
        {
            Values[(string)_prop.Attribute("name")] = (string)_prop.Attribute("value") ?? "";
        }
    }

    public void CopyFrom(DynamicProperties _other)
    {
        foreach (var kv in _other.Values) Values[kv.Key] = kv.Value;
        foreach (var kv in _other.Classes)
        {
            var sub = new DynamicProperties();
            sub.CopyFrom(kv.Value);
            Classes[kv.Key] = sub;
        }
    }

    public bool Contains(string _name) { return Values.ContainsKey(_name); }

    public string GetString(string _name) { return Values.TryGetValue(_name, out var v) ? v : ""; }

    public int GetInt(string _name) { return int.TryParse(GetString(_name), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : 0; }

    public float GetFloat(string _name) { return StringParsers.ParseFloat(GetString(_name)); }

    public void ParseString(string _name, ref string _value)
    {
        if (Values.TryGetValue(_name, out var v)) _value = v;
    }

    public bool TryGetValue(string _class, string _name, out string _value)
    {
        _value = null;
        return Classes.TryGetValue(_class, out var sub) && sub.Values.TryGetValue(_name, out _value);
    }
}

public static class StringParsers
{
    public static float ParseFloat(string _s)
    {
        return float.TryParse(_s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : 0f;
    }

    public static Vector3 ParseVector3(string _s)
    {
        string[] p = (_s ?? "").Split(',');
        return p.Length < 3 ? Vector3.zero : new Vector3(ParseFloat(p[0].Trim()), ParseFloat(p[1].Trim()), ParseFloat(p[2].Trim()));
    }
}

public class TagGroup
{
    public class Global { }
}

public struct FastTags<T>
{
    readonly string[] tags;

    FastTags(string[] _tags) { tags = _tags; }

    public static FastTags<T> Parse(string _s)
    {
        return new FastTags<T>((_s ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
    }

    public bool Test_AnySet(FastTags<T> _other)
    {
        if (tags == null || _other.tags == null) return false;
        foreach (string a in tags)
            foreach (string b in _other.tags)
                if (string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
}

public enum PassiveEffects
{
    HarvestCount
}

public enum MinEventTypes
{
    onSelfHarvestBlock
}

public static class PowerSource
{
    public static float PowerOutputModifier = 1f;
}

public struct Vector3i : IEquatable<Vector3i>
{
    public static readonly Vector3i zero = new Vector3i(0, 0, 0);
    public static readonly Vector3i one = new Vector3i(1, 1, 1);

    public int x, y, z;

    public Vector3i(int _x, int _y, int _z)
    {
        x = _x;
        y = _y;
        z = _z;
    }

    public Vector3 ToVector3() { return new Vector3(x, y, z); }

    public static Vector3i operator +(Vector3i _a, Vector3i _b) { return new Vector3i(_a.x + _b.x, _a.y + _b.y, _a.z + _b.z); }
    public static bool operator ==(Vector3i _a, Vector3i _b) { return _a.Equals(_b); }
    public static bool operator !=(Vector3i _a, Vector3i _b) { return !_a.Equals(_b); }

    public bool Equals(Vector3i _o) { return x == _o.x && y == _o.y && z == _o.z; }
    public override bool Equals(object _o) { return _o is Vector3i v && Equals(v); }
    public override int GetHashCode() { return (x * 8976890) ^ (y * 981131) ^ z; }
    public override string ToString() { return x + ", " + y + ", " + z; }
}

// A binary writer whose stream is set after it comes from the pool; disposing hands it back
// without closing the stream.
public class PooledBinaryWriter : BinaryWriter
{
    public void SetBaseStream(Stream _stream) { OutStream = _stream; }

    protected override void Dispose(bool _disposing)
    {
        OutStream.Flush();
        OutStream = Stream.Null;
        MemoryPools.poolBinaryWriter.FreeSync(this);
    }
}

public class PooledBinaryReader : BinaryReader
{
    readonly Relay relay;

    public PooledBinaryReader() : this(new Relay()) { }

    PooledBinaryReader(Relay _relay) : base(_relay) { relay = _relay; }

    public void SetBaseStream(Stream _stream) { relay.Inner = _stream; }

    protected override void Dispose(bool _disposing)
    {
        relay.Inner = Stream.Null;
        MemoryPools.poolBinaryReader.FreeSync(this);
    }

    // Reads pass through to the stream set last.
    sealed class Relay : Stream
    {
        public Stream Inner = Null;
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => Inner.Length;
        public override long Position { get => Inner.Position; set => Inner.Position = value; }
        public override void Flush() { }
        public override int Read(byte[] _b, int _o, int _n) { return Inner.Read(_b, _o, _n); }
        public override long Seek(long _o, SeekOrigin _s) { return Inner.Seek(_o, _s); }
        public override void SetLength(long _v) { throw new NotSupportedException(); }
        public override void Write(byte[] _b, int _o, int _n) { throw new NotSupportedException(); }
    }
}

public static class MemoryPools
{
    public static readonly Pool<PooledBinaryWriter> poolBinaryWriter = new Pool<PooledBinaryWriter>();
    public static readonly Pool<PooledBinaryReader> poolBinaryReader = new Pool<PooledBinaryReader>();

    public class Pool<T> where T : class, new()
    {
        readonly Stack<T> free = new Stack<T>();

        public T AllocSync(bool _bReset)
        {
            lock (free) return free.Count > 0 ? free.Pop() : new T();
        }

        public void FreeSync(T _t)
        {
            lock (free) if (!free.Contains(_t)) free.Push(_t);
        }
    }
}

public class Recipe
{
    public string itemName;
    public int count = 1;
    public float craftingTime = 1f;
    public List<ItemStack> ingredients = new List<ItemStack>();

    public string GetName() { return itemName; }

    public ItemStack GetOutput() { return new ItemStack(ItemClass.GetItem(itemName), count); }
}

public class RecipeQueueItem
{
    public Recipe Recipe;
    public short Multiplier;
    public float CraftingTimeLeft;
    public float OneItemCraftTime;

    public void Write(BinaryWriter _bw)
    {
        _bw.Write(Recipe?.GetName() ?? "");
        _bw.Write(Multiplier);
        _bw.Write(CraftingTimeLeft);
        _bw.Write(OneItemCraftTime);
    }

    public RecipeQueueItem Read(BinaryReader _br)
    {
        Recipe = CraftingManager.GetRecipe(_br.ReadString());
        Multiplier = _br.ReadInt16();
        CraftingTimeLeft = _br.ReadSingle();
        OneItemCraftTime = _br.ReadSingle();
        return this;
    }
}

// A workstation block's "Workstation" property class.
public class WorkstationData
{
    public string WorkstationWindow = "";
    public string OpenSound = "";
    public string CloseSound = "";
    public int ToolSlots = 3;
    public int InputSlots = 3;
    public int FuelSlots = 0;
    public int OutputSlots = 6;
    public int QueueSize = 4;

    public WorkstationData(DynamicProperties _p)
    {
        _p.ParseString("WorkstationWindow", ref WorkstationWindow);
        _p.ParseString("OpenSound", ref OpenSound);
        _p.ParseString("CloseSound", ref CloseSound);
        if (_p.Contains("ToolSlots")) ToolSlots = _p.GetInt("ToolSlots");
        if (_p.Contains("InputSlots")) InputSlots = _p.GetInt("InputSlots");
        if (_p.Contains("FuelSlots")) FuelSlots = _p.GetInt("FuelSlots");
        if (_p.Contains("OutputSlots")) OutputSlots = _p.GetInt("OutputSlots");
        if (_p.Contains("QueueSize")) QueueSize = _p.GetInt("QueueSize");
    }
}

public static class CraftingManager
{
    static readonly List<Recipe> recipes = new List<Recipe>();

    public static Recipe GetRecipe(string _name) { return recipes.Find(r => r.itemName == _name); }

    public static WorkstationData GetWorkstationData(string _blockName)
    {
        return (Block.GetBlockByName(_blockName) as BlockWorkstation)?.WorkstationData;
    }

    // Host side: <recipes><recipe name="out" count="1" craft_time="10">
    // <ingredient name="x" count="2"/></recipe></recipes>.
    public static void LoadXml(string _path)
    {
        foreach (XElement e in XDocument.Load(_path).Root.Elements("recipe"))
        {
            var r = new Recipe
            {
                itemName = (string)e.Attribute("name"),
                count = (int?)e.Attribute("count") ?? 1,
                craftingTime = StringParsers.ParseFloat((string)e.Attribute("craft_time") ?? "1")
            };
            foreach (XElement i in e.Elements("ingredient"))
                r.ingredients.Add(new ItemStack(ItemClass.GetItem((string)i.Attribute("name")), (int?)i.Attribute("count") ?? 1));
            recipes.Add(r);
        }
    }
}
