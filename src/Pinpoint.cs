/*
 * Keeps one shared outline box, made once from Decks.OutlineTemplate and kept across scene loads,
 * and moves it onto the spot being pointed at. boxVehicle and boxSlot remember where it sits, so
 * repeated Show calls for the same visible spot do nothing. Hide resets both to -1.
 */
using UnityEngine;

namespace MobileWorkstations
{
    /// <summary>
    /// A green box over one station's spot on the vehicle, so the one pointed at in the list can
    /// be told apart. It is a runtime copy of the deck outline model.
    /// </summary>
    public static class Pinpoint
    {
        private static int boxVehicle = -1;
        private static int boxSlot = -1;
        private static Transform box;

        /// <summary>Show over _slot of _h's vehicle; hide if there is no vehicle.</summary>
        public static void Show(Host _h, int _slot)
        {
            if (_h?.V == null)
            {
                Hide();
                return;
            }
            // Same vehicle, same slot and already visible: nothing to move.
            if (_h.V.entityId == boxVehicle && _slot == boxSlot && box != null && box.gameObject.activeSelf)
                return;

            var _spot = _h.SlotAt(_slot);
            var _module = _h.Get(_slot);
            if (_spot == null || _module == null || !Make())
            {
                Hide();
                return;
            }

            var _model = _h.V.ModelTransform != null ? _h.V.ModelTransform : _h.V.transform;
            // Parented under the Mesh child when there is one, so the box follows the vehicle as
            // it drives.
            var _mesh = _model.Find("Mesh") ?? _model;
            box.SetParent(_mesh, false);

            var _size = SlotSpec.Size(_module.Block);
            // Each axis is at least 1, so small stations still get a box one block wide.
            box.localScale = new Vector3(Mathf.Max(1f, _size.x), Mathf.Max(1f, _size.y), Mathf.Max(1f, _size.z));
            box.rotation = _model.rotation * Quaternion.Euler(0f, _spot.Yaw, 0f);
            // Raised by half its height plus 0.01 so the box rests on the spot instead of being
            // centred in it.
            box.position = _model.TransformPoint(_spot.At) + _model.up * (box.localScale.y * 0.5f + 0.01f);
            box.gameObject.SetActive(true);
            boxVehicle = _h.V.entityId;
            boxSlot = _slot;
        }

        private static bool Make()
        {
            if (box != null)
                return true;
            if (Decks.OutlineTemplate == null)
                return false;

            box = UnityEngine.Object.Instantiate(Decks.OutlineTemplate).transform;
            box.name = "MobileWorkstationsPinpoint";
            UnityEngine.Object.DontDestroyOnLoad(box.gameObject);

            // Layer 2 is Unity's Ignore Raycast layer, so the box does not catch aim or clicks.
            foreach (var _t in box.GetComponentsInChildren<Transform>(true))
                _t.gameObject.layer = 2;

            var _green = new Color(0f, 0.5f, 0f);
            // Renderer.material gives each renderer its own material copy, so the template's
            // colour is unchanged.
            foreach (var _r in box.GetComponentsInChildren<Renderer>(true))
                _r.material.SetColor("_Color", _green);
            box.gameObject.SetActive(false);
            return true;
        }

        /// <summary>Off the vehicle and off the screen.</summary>
        public static void Hide()
        {
            if (box != null)
            {
                box.gameObject.SetActive(false);
                // Unparenting keeps the box from being destroyed with the vehicle.
                // DontDestroyOnLoad applies only to root objects, so it is set again once the box
                // is a root.
                box.SetParent(null, false);
                UnityEngine.Object.DontDestroyOnLoad(box.gameObject);
            }
            boxVehicle = boxSlot = -1;
        }

        public static bool Showing(out int _slot)
        {
            // After Hide this reports -1.
            _slot = boxSlot;
            return box != null && box.gameObject.activeSelf;
        }
    }
}
