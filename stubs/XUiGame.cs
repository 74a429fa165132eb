// Stand-in for the host game's UI layer (not the real one): the game's own window groups the mod
// opens or patches (built in code), the UI models, XUiUtils and Localization.
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

public class XUiC_RadialEntry : XUiController
{
    public int CommandIndex = -1;
}

public class XUiC_Radial : XUiController
{
    public const string ID = "radial";

    public class RadialContextAbs
    {
    }

    public class RadialContextEntity : RadialContextAbs
    {
        public Entity EntityFocused;
        public EntityActivationCommand[] Commands;
    }

    public RadialContextAbs context;
    public XUiC_RadialEntry[] menuItem = new XUiC_RadialEntry[0];
    public bool[] menuItemState = new bool[0];
    public int selectedIndex = -1;

    // One menu item per command of the entity; its state is whether the command is enabled.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCurrentEntityData(Entity _entity, EntityAlive _entityFocusing)
    {
        var _cmds = _entity.GetActivationCommands();
        context = new RadialContextEntity { EntityFocused = _entity, Commands = _cmds };
        menuItem = new XUiC_RadialEntry[_cmds.Length];
        menuItemState = new bool[_cmds.Length];
        for (var _i = 0; _i < _cmds.Length; _i++)
        {
            menuItem[_i] = new XUiC_RadialEntry { CommandIndex = _i };
            menuItemState[_i] = _cmds[_i].enabled;
        }
        selectedIndex = -1;
    }
}

public class XUiM_Workstation
{
    public TileEntityWorkstation TileEntity;

    public XUiM_Workstation(TileEntityWorkstation _te)
    {
        TileEntity = _te;
    }
}

public class XUiC_WorkstationWindowGroup : XUiController
{
    public XUiM_Workstation WorkstationData;
    public BlockValue workstationBlock;
    public string Workstation;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTileEntity(TileEntityWorkstation _te)
    {
        WorkstationData = new XUiM_Workstation(_te);
        workstationBlock = _te.blockValue;
        Workstation = workstationBlock.Block?.GetBlockName();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnClose()
    {
        base.OnClose();
    }
}

public class XUiC_CombineWindowGroup : XUiController
{
    public const string ID = "combine";
    public TEFeatureCombine te;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTileEntity(TEFeatureCombine _te)
    {
        te = _te;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnClose()
    {
        base.OnClose();
    }
}

public class XUiC_LootWindowGroup : XUiController
{
    public const string ID = "looting";
    public TEFeatureStorage te;

    // Shows the storage in the loot window and opens it.
    public void OpenLooting(string _title, TEFeatureStorage _te, bool _ignoreTouched)
    {
        te = _te;
        xui.playerUI.windowManager.Open(ID, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnClose()
    {
        base.OnClose();
    }
}

public class XUiC_DewCollectorWindowGroup : XUiController
{
    public const string ID = "dewcollector";
    public TileEntityCollector te;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTileEntity(TileEntityCollector _te)
    {
        te = _te;
    }

    // Host side: the player takes everything collected into the bag.
    public void TakeAll()
    {
        ItemStack[] _items = te.Items;
        for (int _i = 0; _i < _items.Length; _i++)
            if (!_items[_i].IsEmpty() && xui.PlayerInventory.AddItem(_items[_i]))
                _items[_i] = new ItemStack();
        te.Items = _items;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnClose()
    {
        base.OnClose();
    }
}

public class XUiC_KeypadWindow : XUiController
{
    public const string ID = "keypad";
    public ILockable LockedItem;

    public static void Open(LocalPlayerUI _playerUi, ILockable _lockedItem, object _source = null)
    {
        if (_playerUi?.xui.FindWindowGroupByName(ID) is XUiC_KeypadWindow _k)
        {
            _k.LockedItem = _lockedItem;
            _playerUi.windowManager.Open(ID, true);
        }
    }

    // Host side: the player types a code and confirms. The owner sets it, anyone else tries it.
    public bool Enter(string _code)
    {
        var _me = Platform.PlatformManager.InternalLocalUserIdentifier;
        var _hash = System.Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(_code ?? "")));
        var _ok = LockedItem != null && (LockedItem.LocalPlayerIsOwner()
            ? LockedItem.SetPasswordHash(_hash, _me) : LockedItem.CheckPasswordHash(_hash, _me));
        xui.playerUI.windowManager.Close(ID);
        return _ok;
    }
}

public static class XUiM_Recipes
{
    public static bool DisableSmelter;
    public static float CropOutputModifier = 1f;
    public static float HarvestingOutputModifier = 1f;
    public static float SeedDropOutputModifier = 1f;
}

public static class XUiUtils
{
    public static string GetBindingXuiMarkupString(InControl.PlayerAction _action)
    {
        return string.IsNullOrEmpty(_action?.Key) ? "" : "[" + _action.Key + "]";
    }
}

public static class Localization
{
    public static readonly Dictionary<string, string> Entries = new Dictionary<string, string>();

    // Unknown keys come back as the key itself.
    public static string Get(string _key, bool _caseInsensitive = false, string _language = null)
    {
        if (_key == null)
            return "";
        if (Entries.TryGetValue(_key, out var _v))
            return _v;
        if (_caseInsensitive)
            foreach (var _kv in Entries)
                if (string.Equals(_kv.Key, _key, System.StringComparison.OrdinalIgnoreCase))
                    return _kv.Value;
        return _key;
    }

    // Host side: reads a Localization.txt (CSV; a "Key,...,english,..." header picks the English
    // column, else the last column is English; "\n" in a text is a line break).
    public static void LoadFile(string _path)
    {
        if (!File.Exists(_path))
            return;
        var _col = -1;
        var _first = true;
        foreach (var _row in Rows(File.ReadAllText(_path)))
        {
            var _key = _row[0].Trim();
            if (_first && _key.Equals("Key", System.StringComparison.OrdinalIgnoreCase))
            {
                _col = _row.FindIndex(_f => _f.Trim().Equals("english", System.StringComparison.OrdinalIgnoreCase));
                _first = false;
                continue;
            }
            _first = false;
            if (_row.Count < 2 || _key == "")
                continue;
            Entries[_key] = _row[_col > 0 && _col < _row.Count ? _col : _row.Count - 1].Replace("\\n", "\n");
        }
    }

    static IEnumerable<List<string>> Rows(string _text)
    {
        var _row = new List<string>();
        var _field = new StringBuilder();
        var _quoted = false;
        for (var _i = 0; _i <= _text.Length; _i++)
        {
            var _ch = _i < _text.Length ? _text[_i] : '\n';
            if (_quoted)
            {
                if (_ch != '"')
                    _field.Append(_ch);
                else if (_i + 1 < _text.Length && _text[_i + 1] == '"')
                {
                    _field.Append('"');
                    _i++;
                }
                else
                    _quoted = false;
            }
            else if (_ch == '"')
                _quoted = true;
            else if (_ch == ',')
            {
                _row.Add(_field.ToString());
                _field.Clear();
            }
            else if (_ch == '\n')
            {
                _row.Add(_field.ToString().TrimEnd('\r'));
                _field.Clear();
                if (_row.Count > 1 || _row[0].Trim() != "")
                    yield return _row;
                _row = new List<string>();
            }
            else
                _field.Append(_ch);
        }
    }
}

// The player's backpack and toolbelt as the UI sees them.
public class XUiM_PlayerInventory
{
    readonly XUi xui;

    public XUiM_PlayerInventory(XUi _xui)
    {
        xui = _xui;
    }

    EntityPlayerLocal Player => xui.playerUI.entityPlayer;

    public int GetItemCount(ItemValue _item)
    {
        return Player.bag.GetItemCount(_item) + Player.inventory.GetItemCount(_item);
    }

    public bool HasItem(ItemStack _stack)
    {
        return GetItemCount(_stack.itemValue) >= _stack.count;
    }

    public void RemoveItems(IList<ItemStack> _items, int _multiplier = 1, IList<ItemStack> _removedItems = null)
    {
        foreach (var _s in _items)
        {
            var _n = _s.count * _multiplier;
            _n -= Player.bag.DecItem(_s.itemValue, _n);
            if (_n > 0)
                Player.inventory.DecItem(_s.itemValue, _n);
            _removedItems?.Add(new ItemStack(_s.itemValue, _s.count * _multiplier));
        }
    }

    public bool AddItem(ItemStack _stack, bool _playCollectSound = true)
    {
        // The _playCollectSound argument is ignored in this stub, so no sound plays, unlike the
        // game, which plays the collect sound when it is true.
        return Player.bag.AddItem(_stack) || Player.inventory.AddItem(_stack);
    }
}
