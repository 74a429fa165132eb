// Stand-in for the host game's UI layer (not the real one): controllers, views, bindings and the
// loader that builds window groups from a mod's Config/XUi (xui.xml and windows.xml).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;

/// <summary>
/// Builds controller trees for window groups from XML read by LoadFolder. A group's element names
/// its root controller class, and each window definition it lists becomes a subtree of child
/// controllers whose attributes are stored raw on an XUiView. Controller classes are looked up by
/// full or trailing type name across the loaded assemblies and cached, and a plain XUiController
/// with a warning is used when none matches. Groups missing from the XML fall back to a few
/// controller types chosen by name. Binding values and presses are resolved by walking up the
/// Parent chain, first through GetBindingValueInternal and then through methods marked with either
/// attribute, which are found by reflection once per type.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public class XuiXmlBindingAttribute : Attribute
{
    public readonly string Name;

    public XuiXmlBindingAttribute(string _name)
    {
        Name = _name;
    }
}

[AttributeUsage(AttributeTargets.Method)]
public class XuiBindEventAttribute : Attribute
{
    public readonly string EventName;

    public XuiBindEventAttribute(string _eventName)
    {
        EventName = _eventName;
    }
}

public class XUiController
{
    public XUiController Parent;
    public readonly List<XUiController> Children = new List<XUiController>();
    public XUiView ViewComponent;
    public XUi xui;
    public bool IsDirty;
    public event Action<XUiController, float> OnScroll;

    public virtual void Init()
    {
        foreach (var _c in Children)
            _c.Init();
    }

    public virtual void OnOpen()
    {
        foreach (var _c in Children)
            _c.OnOpen();
    }

    public virtual void OnClose()
    {
        foreach (var _c in Children)
            _c.OnClose();
    }

    public virtual void Update(float _dt)
    {
        foreach (var _c in Children)
            _c.Update(_dt);
    }

    public virtual void OnHovered(bool _isOver)
    {
    }

    public virtual bool GetBindingValueInternal(ref string _value, string _bindingName)
    {
        return false;
    }

    public virtual void RefreshBindings(bool _forceAll = false)
    {
        ViewComponent?.RefreshBindings();
        foreach (var _c in Children)
            _c.RefreshBindings(_forceAll);
    }

    public XUiController GetChildById(string _id)
    {
        foreach (var _c in Children)
        {
            if (_c.ViewComponent?.ID == _id)
                return _c;
            var _r = _c.GetChildById(_id);
            if (_r != null)
                return _r;
        }
        return null;
    }

    // Host side: the value of a binding as the nearest controller up the tree answers it, or null.
    public string GetBinding(string _name)
    {
        for (var _c = this; _c != null; _c = _c.Parent)
        {
            string _v = null;
            if (_c.GetBindingValueInternal(ref _v, _name))
                return _v ?? "";
            foreach (var (_m, _a) in Marked(_c.GetType()))
                if (_a is XuiXmlBindingAttribute _b && _b.Name == _name)
                {
                    var _r = _m.Invoke(_c, null);
                    return _r is bool _f ? (_f ? "true" : "false") : _r?.ToString() ?? "";
                }
        }
        return null;
    }

    // Host side: a press on this controller's view runs the nearest [XuiBindEvent("OnPress")] handlers.
    public bool Press()
    {
        for (var _c = this; _c != null; _c = _c.Parent)
        {
            var _done = false;
            foreach (var (_m, _a) in Marked(_c.GetType()))
                if (_a is XuiBindEventAttribute _e && _e.EventName == "OnPress")
                {
                    _m.Invoke(_c, new object[] { _c, 0 });
                    _done = true;
                }
            if (_done)
                return true;
        }
        return false;
    }

    // Host side: a mouse wheel turn over this view, handled by the nearest OnScroll listener.
    public bool Scroll(float _delta)
    {
        for (var _c = this; _c != null; _c = _c.Parent)
            if (_c.OnScroll != null)
            {
                _c.OnScroll(_c, _delta);
                return true;
            }
        return false;
    }

    static readonly Dictionary<Type, List<(MethodInfo, Attribute)>> marked = new Dictionary<Type, List<(MethodInfo, Attribute)>>();

    static List<(MethodInfo, Attribute)> Marked(Type _t)
    {
        if (marked.TryGetValue(_t, out var _list))
            return _list;
        _list = new List<(MethodInfo, Attribute)>();
        for (var _b = _t; _b != null && _b != typeof(object); _b = _b.BaseType)
            foreach (var _m in _b.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                foreach (var _a in _m.GetCustomAttributes(true))
                    if (_a is XuiXmlBindingAttribute || _a is XuiBindEventAttribute)
                        _list.Add((_m, (Attribute)_a));
        return marked[_t] = _list;
    }
}

public class XUiView
{
    public string ID;
    public XUiController Controller;
    public bool Enabled = true;
    public readonly Dictionary<string, string> Raw = new Dictionary<string, string>();
    public readonly Dictionary<string, string> Values = new Dictionary<string, string>();

    static readonly Regex binding = new Regex(@"\{([^{}]+)\}");

    public void RefreshBindings()
    {
        foreach (var _kv in Raw)
            Values[_kv.Key] = binding.Replace(_kv.Value, _m => Controller.GetBinding(_m.Groups[1].Value) ?? "");
    }

    // Host side: an attribute's current value (after RefreshBindings), the text, and whether it shows.
    public string Get(string _attribute)
    {
        return Values.TryGetValue(_attribute, out var _v) ? _v : Raw.TryGetValue(_attribute, out _v) ? _v : null;
    }

    public bool IsVisible
    {
        get
        {
            for (var _c = Controller; _c != null; _c = _c.Parent)
                if (_c.ViewComponent != null && (!_c.ViewComponent.Enabled || _c.ViewComponent.Get("visible") == "false"))
                    return false;
            return true;
        }
    }
}

public class XUi
{
    static readonly Dictionary<string, XElement> groups = new Dictionary<string, XElement>();
    static readonly Dictionary<string, XElement> windows = new Dictionary<string, XElement>();
    static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();

    public LocalPlayerUI playerUI;
    public XUiM_PlayerInventory PlayerInventory;

    public XUi(LocalPlayerUI _ui)
    {
        playerUI = _ui;
        PlayerInventory = new XUiM_PlayerInventory(this);
    }

    // Host side: reads a mod's Config/XUi folder (xui.xml window groups, windows.xml windows).
    public static void LoadFolder(string _xuiFolder)
    {
        var _g = Path.Combine(_xuiFolder, "xui.xml");
        var _w = Path.Combine(_xuiFolder, "windows.xml");
        if (File.Exists(_g))
            foreach (var _e in XDocument.Load(_g).Descendants("window_group"))
                groups[(string)_e.Attribute("name")] = _e;
        if (File.Exists(_w))
            foreach (var _e in XDocument.Load(_w).Descendants("window"))
                if (_e.Attribute("name") != null)
                    windows[(string)_e.Attribute("name")] = _e;
    }

    public XUiController FindWindowGroupByName(string _name)
    {
        return playerUI.windowManager.TryGetWindow(_name, out var _w) ? (_w as XUiWindowGroup)?.Controller : null;
    }

    // Builds a window group: from the loaded XML, else one of the game's own groups made in code.
    internal XUiWindowGroup Build(string _name)
    {
        XUiController _root;
        if (groups.TryGetValue(_name, out var _e))
            _root = Create((string)_e.Attribute("controller"));
        else if (_name.StartsWith("workstation_"))
            _root = new XUiC_WorkstationWindowGroup();
        else
            _root = _name switch
            {
                XUiC_LootWindowGroup.ID => new XUiC_LootWindowGroup(),
                XUiC_CombineWindowGroup.ID => new XUiC_CombineWindowGroup(),
                XUiC_DewCollectorWindowGroup.ID => new XUiC_DewCollectorWindowGroup(),
                XUiC_KeypadWindow.ID => new XUiC_KeypadWindow(),
                XUiC_Radial.ID => new XUiC_Radial(),
                _ => null
            };
        if (_root == null)
            return null;
        Attach(_root, null, _name);
        if (_e != null)
            foreach (var _w in _e.Elements("window"))
                if (windows.TryGetValue((string)_w.Attribute("name") ?? "", out var _def))
                    Add(_def, _root);
        _root.Init();
        return new XUiWindowGroup(_name, _root);
    }

    void Attach(XUiController _c, XUiController _parent, string _id)
    {
        _c.xui = this;
        _c.Parent = _parent;
        _parent?.Children.Add(_c);
        _c.ViewComponent = new XUiView { ID = _id, Controller = _c };
    }

    void Add(XElement _e, XUiController _parent)
    {
        var _c = Create((string)_e.Attribute("controller"));
        Attach(_c, _parent, (string)_e.Attribute("id") ?? (_e.Name.LocalName == "window" ? (string)_e.Attribute("name") : null));
        foreach (var _a in _e.Attributes())
            if (_a.Name.LocalName != "controller")
                _c.ViewComponent.Raw[_a.Name.LocalName] = _a.Value;
        foreach (var _child in _e.Elements())
            Add(_child, _c);
    }

    static XUiController Create(string _name)
    {
        if (string.IsNullOrEmpty(_name))
            return new XUiController();
        if (!types.TryGetValue(_name, out var _t))
        {
            foreach (var _asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] _all;
                try { _all = _asm.GetTypes(); }
                catch (ReflectionTypeLoadException _ex) { _all = _ex.Types; }
                foreach (var _x in _all)
                    if (_x != null && typeof(XUiController).IsAssignableFrom(_x)
                        && (_x.FullName == _name || _x.FullName.EndsWith("." + _name)))
                        _t = _x;
            }
            types[_name] = _t;
        }
        if (_t == null)
            Log.Warning("XUi: no controller class " + _name);
        return _t != null ? (XUiController)Activator.CreateInstance(_t) : new XUiController();
    }
}
