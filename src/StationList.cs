/*
 * When a player on a vehicle asks for stations, decides whether to refuse, open the only station
 * directly, or open the numbered window. Riding holds the vehicle the window lists. Pick is the
 * window's way back: it closes the window, checks the choice again and opens that station.
 */
using System.Collections;
using UnityEngine;

namespace MobileWorkstations
{
    /// <summary>
    /// Every station riding with the vehicle the player is on, numbered, and a pick opens that one.
    /// </summary>
    public static class StationList
    {
        public const string ID = "mwsStationList";

        internal static EntityVehicle Riding;
        internal static Host Target;

        public static bool IsOpen(LocalPlayerUI _ui)
        {
            return _ui != null && _ui.windowManager.IsWindowOpen(ID);
        }

        public static void Show(EntityPlayerLocal _p, bool _fromWindow = false)
        {
            var _v = (_p != null ? _p.AttachedToEntity : null) as EntityVehicle;
            var _ui = LocalPlayerUI.GetUIForPlayer(_p);
            // Needs a player attached to a vehicle for which Stations.AnyJoinedHasStations holds.
            if (_v == null || _ui == null || !Stations.AnyJoinedHasStations(_v))
                return;

            if (DriverMoving(_p, _v))
            {
                GameManager.ShowTooltip(_p, Localization.Get("mwsDriverStop"));
                return;
            }

            var _rows = StationRows.OfGroup(_v);
            if (_rows.Count == 0)
            {
                GameManager.ShowTooltip(_p, Localization.Get("mwsNoStation"));
                return;
            }
            // A single station opens at once. When called from ShowSoon it does nothing, so a
            // delayed call never opens a station on its own.
            if (_rows.Count == 1)
            {
                if (!_fromWindow)
                    Stations.Open(_rows[0].Host, _rows[0].Slot);
                return;
            }

            // Riding must be set before the window opens, because the window's OnOpen refresh
            // reads it.
            Riding = _v;
            Target = _rows[0].Host;
            _ui.windowManager.Open(ID, true);
        }

        /// <summary>Shows it two frames later, unless input or a modal window has taken over by then.</summary>
        public static void ShowSoon(EntityPlayerLocal _p)
        {
            GameManager.Instance.StartCoroutine(Soon(_p));
        }

        private static IEnumerator Soon(EntityPlayerLocal _p)
        {
            // Waiting two frames gives an input field or a modal window time to take over first.
            yield return null;
            yield return null;
            var _ui = LocalPlayerUI.GetUIForPlayer(_p);
            if (_ui == null || _ui.windowManager.IsInputActive() || _ui.windowManager.IsModalWindowOpen())
                yield break;
            Show(_p, true);
        }

        internal static string VehicleName(EntityVehicle _v)
        {
            if (_v == null)
                return "";
            EntityClass _ref;
            var _class = EntityClass.list.TryGetValue(_v.entityClass, out _ref) ? _ref.entityClassName : "";
            if (_class == "")
                return "";
            // When the lookup hands back the class name itself, the Placeable key is tried
            // instead.
            var _name = Localization.Get(_class);
            if (_name == _class)
                _name = Localization.Get(_class + "Placeable");
            return _name;
        }

        /// <summary>The player is driving it and it is still moving.</summary>
        internal static bool DriverMoving(EntityPlayerLocal _p, EntityVehicle _v)
        {
            // Only the driver is blocked; passengers never are. The driver counts as moving above
            // 0.5 by the magnitude of the rigidbody's velocity.
            return _v != null && _v.AttachedMainEntity == _p && _v.vehicleRB != null
                && _v.vehicleRB.velocity.magnitude > 0.5f;
        }

        public static void Pick(Host _h, int _slot)
        {
            var _p = GameManager.Instance?.World?.GetPrimaryPlayer();
            var _ui = LocalPlayerUI.GetUIForPlayer(_p);
            // The window closes even when the pick is then refused.
            if (_ui != null)
                _ui.windowManager.Close(ID);
            // Checked again because the slot may have changed since the row was built.
            if (_h == null || !StationRows.IsStation(_h.Get(_slot)))
                return;

            if (DriverMoving(_p, _h.V))
            {
                GameManager.ShowTooltip(_p, Localization.Get("mwsDriverStop"));
                return;
            }
            Stations.Open(_h, _slot);
        }
    }
}
