// Stand-in for the host game's UI layer (not the real one): the per-player UI, its window manager
// and window groups. The host calls LocalPlayerUI.UpdateAll(dt) once a frame.
using System.Collections.Generic;

public class GUIWindow
{
    public string Id;
    public bool isModal;

    public GUIWindow(string _id)
    {
        Id = _id;
    }

    public virtual void OnOpen()
    {
    }

    public virtual void OnClose()
    {
    }

    public virtual void Update(float _dt)
    {
    }
}

public class XUiWindowGroup : GUIWindow
{
    public readonly XUiController Controller;

    public XUiWindowGroup(string _id, XUiController _controller) : base(_id)
    {
        Controller = _controller;
    }

    public override void OnOpen()
    {
        Controller.OnOpen();
        Controller.RefreshBindings();
    }

    public override void OnClose()
    {
        Controller.OnClose();
    }

    public override void Update(float _dt)
    {
        Controller.Update(_dt);
    }
}

public class GUIWindowManager
{
    public readonly LocalPlayerUI playerUI;
    readonly Dictionary<string, GUIWindow> windows = new Dictionary<string, GUIWindow>();
    readonly List<GUIWindow> open = new List<GUIWindow>();
    // Host side: whether a text field holds the input.
    public bool InputActive;

    public GUIWindowManager(LocalPlayerUI _ui)
    {
        playerUI = _ui;
    }

    public bool TryGetWindow(string _name, out GUIWindow _window)
    {
        _window = null;
        if (_name != null && !windows.TryGetValue(_name, out _window) && (_window = playerUI.xui.Build(_name)) != null)
            windows[_name] = _window;
        return _window != null;
    }

    public GUIWindow GetWindow(string _name)
    {
        return TryGetWindow(_name, out var _w) ? _w : null;
    }

    // A modal window closes the other modal windows first.
    public void Open(string _name, bool _bModal)
    {
        if (!TryGetWindow(_name, out var _w) || open.Contains(_w))
            return;
        if (_bModal)
            foreach (var _o in open.ToArray())
                if (_o.isModal)
                    Close(_o.Id);
        _w.isModal = _bModal;
        open.Add(_w);
        _w.OnOpen();
    }

    public void Close(string _name)
    {
        if (_name != null && windows.TryGetValue(_name, out var _w) && open.Remove(_w))
            _w.OnClose();
    }

    public bool IsWindowOpen(string _name)
    {
        return _name != null && windows.TryGetValue(_name, out var _w) && open.Contains(_w);
    }

    public bool IsModalWindowOpen()
    {
        return open.Exists(_w => _w.isModal);
    }

    public bool IsInputActive()
    {
        return InputActive;
    }

    // Host side: the names of the open windows in opening order.
    public List<string> OpenWindows()
    {
        return open.ConvertAll(_w => _w.Id);
    }

    public void Update(float _dt)
    {
        foreach (var _w in open.ToArray())
            if (open.Contains(_w))
                _w.Update(_dt);
    }
}

public class LocalPlayerUI
{
    public static readonly List<LocalPlayerUI> PlayerUIs = new List<LocalPlayerUI>();
    public EntityPlayerLocal entityPlayer;
    public readonly GUIWindowManager windowManager;
    public readonly XUi xui;

    public LocalPlayerUI(EntityPlayerLocal _player)
    {
        entityPlayer = _player;
        windowManager = new GUIWindowManager(this);
        xui = new XUi(this);
        PlayerUIs.Add(this);
    }

    // Made on first use for each local player.
    public static LocalPlayerUI GetUIForPlayer(EntityPlayerLocal _player)
    {
        return _player == null ? null : PlayerUIs.Find(_u => _u.entityPlayer == _player) ?? new LocalPlayerUI(_player);
    }

    public static LocalPlayerUI GetUIForPrimaryPlayer()
    {
        return GetUIForPlayer(GameManager.Instance?.World?.GetPrimaryPlayer());
    }

    // Host side: called once a frame; open windows' controllers get Update(dt).
    public static void UpdateAll(float _dt)
    {
        foreach (var _ui in PlayerUIs.ToArray())
            _ui.windowManager.Update(_dt);
    }
}
