// Stand-in for the host game (not the real one): blocks read from block XML, their values, shapes,
// drops and the block kinds the mod tells apart (workstation, growing plant, bedroll, composite).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using UnityEngine;

public enum EnumDropEvent
{
    Destroy,
    Harvest
}

public struct BlockValue
{
    public static readonly BlockValue Air = new BlockValue();

    /// <summary>
    /// The game's BlockValue packs the block type together with rotation and other bits into one
    /// raw value, while this stub keeps only the type, so a value built here carries no rotation
    /// and two values of the same type are always equal.
    /// </summary>
    public int type;

    public BlockValue(int _type) { type = _type; }

    public bool isair => type == 0;

    public Block Block => Block.list != null && type >= 0 && type < Block.list.Length ? Block.list[type] : null;

    public ItemValue ToItemValue() { return ItemClass.GetItem(Block?.GetBlockName()); }

    public override string ToString() { return Block?.GetBlockName() ?? "#" + type; }
}

public class BlockShape
{
    public enum MeshPurpose
    {
        Preview
    }
}

public class BlockShapeModelEntity : BlockShape
{
    public string modelName = "";

    // The stand-in has no meshes: the clone is an object named after the model, with one renderer
    // and the three tool objects, 1 to 3, that a workstation's model holds.
    public Transform CloneModel(BlockValue _bv, Transform _parent)
    {
        Transform t = new GameObject(modelName != "" ? modelName : _bv.ToString()).transform;
        t.gameObject.AddComponent<Renderer>().sharedMaterial = new Material(Shader.Find("Game/Block"));
        for (int i = 1; i <= 3; i++) { new GameObject(i.ToString()).transform.SetParent(t, false); }
        t.SetParent(_parent, false);
        return t;
    }
}

public class MultiBlockArray
{
    public Vector3i dim;
}

public class Block
{
    // Index 0 is air; null until a block file is loaded.
    public static Block[] list;
    static readonly Dictionary<string, Block> byName = new Dictionary<string, Block>();
    static readonly Dictionary<string, Block> byLower = new Dictionary<string, Block>();

    public struct SItemDropProb
    {
        public string name;
        public int minCount, maxCount;
        public float prob;
        public string tag;
    }

    public int blockID;
    string blockName;
    public DynamicProperties Properties = new DynamicProperties();
    public BlockShape shape = new BlockShape();
    public bool isMultiBlock;
    public MultiBlockArray multiBlockPos;
    public float HeatMapStrength;
    public FastTags<TagGroup.Global> Tags;
    public Dictionary<EnumDropEvent, List<SItemDropProb>> itemsToDrop = new Dictionary<EnumDropEvent, List<SItemDropProb>>();

    public string GetBlockName() { return blockName; }

    public string GetLocalizedBlockName() { return Localization.Get(blockName); }

    public string GetIconName() { return Properties.Contains("CustomIcon") ? Properties.GetString("CustomIcon") : blockName; }

    public bool HasAnyFastTags(FastTags<TagGroup.Global> _tags) { return Tags.Test_AnySet(_tags); }

    public BlockValue ToBlockValue() { return new BlockValue(blockID); }

    // Reads the common properties; kinds read theirs after.
    public virtual void Init()
    {
        if (Properties.GetString("Shape") == "ModelEntity")
            shape = new BlockShapeModelEntity { modelName = Properties.GetString("Model") };
        if (Properties.Contains("MultiBlockDim"))
        {
            Vector3 d = StringParsers.ParseVector3(Properties.GetString("MultiBlockDim"));
            isMultiBlock = true;
            multiBlockPos = new MultiBlockArray { dim = new Vector3i((int)d.x, (int)d.y, (int)d.z) };
        }
        HeatMapStrength = Properties.GetFloat("HeatMapStrength");
        Tags = FastTags<TagGroup.Global>.Parse(Properties.GetString("Tags"));
    }

    // Runs once every block of the file is known.
    public virtual void LateInit() { }

    // Turns the held block a quarter forward or back.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public BlockValue RotateHoldingBlock(ItemInventoryData _data, bool _increaseRotation)
    {
        // Only the held item's rotation counter changes, cycling 0 to 3, and the block value
        // returned never carries it, since this stub's BlockValue has no rotation bits.
        _data.rotation = (_data.rotation + (_increaseRotation ? 1 : 3)) % 4;
        return ToBlockValue();
    }

    public static Block GetBlockByName(string _name, bool _caseInsensitive = false)
    {
        if (_name == null) return null;
        return (_caseInsensitive ? byLower : byName).TryGetValue(_caseInsensitive ? _name.ToLowerInvariant() : _name, out var b) ? b : null;
    }

    public static BlockValue GetBlockValue(string _name, bool _caseInsensitive = false)
    {
        Block b = GetBlockByName(_name, _caseInsensitive);
        return b != null ? b.ToBlockValue() : BlockValue.Air;
    }

    // Host side: <blocks><block name=".."><property name="Class" value="Workstation"/>
    // <property class="Workstation">..</property><drop event="Harvest" name=".." count="1,2"
    // prob="1" tag=".."/></block></blocks>. "Class" picks Block<Class>; "Extends" copies a block
    // read before. Every block gets an ItemClassBlock of its name.
    public static void LoadXml(string _path)
    {
        var all = new List<Block>(list ?? new[] { new Block { blockName = "air" } });
        if (list == null) Index(all[0]);
        var added = new List<Block>();
        foreach (XElement e in XDocument.Load(_path).Root.Elements("block"))
        {
            string name = (string)e.Attribute("name");
            var props = new DynamicProperties();
            foreach (XElement p in e.Elements("property")) props.Add(p);
            if (props.Contains("Extends") && GetBlockByName(props.GetString("Extends")) is Block parent)
            {
                var merged = new DynamicProperties();
                merged.CopyFrom(parent.Properties);
                merged.Values.Remove("Extends");
                merged.CopyFrom(props);
                props = merged;
            }
            Type t = typeof(Block).Assembly.GetType("Block" + props.GetString("Class"));
            Block b = t != null && typeof(Block).IsAssignableFrom(t) ? (Block)Activator.CreateInstance(t) : new Block();
            b.blockName = name;
            b.Properties = props;
            b.blockID = GetBlockByName(name)?.blockID ?? all.Count;
            if (b.blockID == all.Count) all.Add(b); else all[b.blockID] = b;
            foreach (XElement d in e.Elements("drop"))
            {
                Enum.TryParse((string)d.Attribute("event") ?? "Destroy", out EnumDropEvent ev);
                string[] c = ((string)d.Attribute("count") ?? "1").Split(',');
                if (!b.itemsToDrop.TryGetValue(ev, out var l)) b.itemsToDrop[ev] = l = new List<SItemDropProb>();
                l.Add(new SItemDropProb
                {
                    name = (string)d.Attribute("name"),
                    minCount = int.Parse(c[0]),
                    maxCount = int.Parse(c[c.Length - 1]),
                    prob = d.Attribute("prob") != null ? StringParsers.ParseFloat((string)d.Attribute("prob")) : 1f,
                    tag = (string)d.Attribute("tag") ?? ""
                });
            }
            b.Init();
            Index(b);
            added.Add(b);
            ItemClass.Register(new ItemClassBlock { Block = b }, name, props);
        }
        list = all.ToArray();
        foreach (Block b in added) b.LateInit();
    }

    static void Index(Block _b)
    {
        byName[_b.blockName] = _b;
        byLower[_b.blockName.ToLowerInvariant()] = _b;
    }
}

public class BlockWorkstation : Block
{
    public WorkstationData WorkstationData;

    public override void Init()
    {
        base.Init();
        WorkstationData = new WorkstationData(Properties.Classes.TryGetValue("Workstation", out var p) ? p : new DynamicProperties());
    }
}

// A crop stage: "PlantGrowing.Next" names the next stage, "PlantGrowing.GrowthRate" its minutes.
public class BlockPlantGrowing : Block
{
    public BlockValue nextPlant;

    public override void LateInit() { nextPlant = GetBlockValue(Properties.GetString("PlantGrowing.Next")); }

    // GameTimer ticks (20 a second) until the next stage.
    public ulong GetTickRate() { return (ulong)(Properties.GetFloat("PlantGrowing.GrowthRate") * 60f * 20f); }
}

public class BlockSleepingBag : Block
{
}

public class BlockCompositeTileEntity : Block
{
    public TileEntityCompositeData CompositeData;

    public override void Init()
    {
        base.Init();
        CompositeData = new TileEntityCompositeData(Properties.Classes.TryGetValue("CompositeFeatures", out var p) ? p : new DynamicProperties());
    }
}
