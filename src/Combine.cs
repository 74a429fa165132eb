/*
 * Shows the game's own combine window for a station on a vehicle by giving the window a combine
 * feature from a CombineTE built for that station. Open sets up the window and reports any failure
 * to Stations.Closed. OpenOn finds the station behind an open combine window. Two Harmony patches
 * send the window's close and completion events to the station's sounds and to Stations.Closed. A
 * CombineTE is recognised by casting the feature's Parent, so the game's ordinary combine windows
 * keep their normal behaviour.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace MobileWorkstations
{
    //The game's combine window, opened for a station on a vehicle
    //through a composite tile entity of its own.
    public static class CombineStation
    {
        public const string Window = "combine";

        public static void Open(LocalPlayerUI _ui, StationTE _te)
        {
            if (_ui == null || _te == null) { return; }
            GUIWindow window;
            XUiWindowGroup group;
            XUiC_CombineWindowGroup combine;
            // The window must exist and be a group whose controller is a combine window group;
            // otherwise nothing opens.
            if (_ui.windowManager.TryGetWindow(Window, out window) && (group = window as XUiWindowGroup) != null
                && (combine = group.Controller as XUiC_CombineWindowGroup) != null)
            {
                TEFeatureCombine feature = Feature(_te);
                if (feature == null)
                {
                    Log.Warning("[MobileWorkstations] the " + _te.BlockName + " has no combine feature");
                    // Every path that fails to open calls Stations.Closed, just as a closing
                    // window does through CombineWindowClose.
                    Stations.Closed(_te);
                    return;
                }
                combine.SetTileEntity(feature);
                _ui.windowManager.Open(Window, true);
                Play(feature.openSound);
            }
            else
            {
                Log.Warning("[MobileWorkstations] no window '" + Window + "' for the " + _te.BlockName);
                Stations.Closed(_te);
            }
        }

        //Made on first use.
        static TEFeatureCombine Feature(StationTE _te)
        {
            // Built on first use and kept on the station, so later opens reuse the same feature.
            if (_te.Combine == null) { _te.Combine = new CombineTE(_te); }
            return _te.Combine.GetFeature<TEFeatureCombine>();
        }

        public static StationTE OpenOn(LocalPlayerUI _ui)
        {
            GUIWindow window;
            XUiWindowGroup group;
            XUiC_CombineWindowGroup combine;
            // Null unless the combine window is open and its tile entity's Parent is a CombineTE,
            // so the game's own combine windows give null.
            return _ui != null && _ui.windowManager.IsWindowOpen(Window) && _ui.windowManager.TryGetWindow(Window, out window) && (group = window as XUiWindowGroup) != null
                && (combine = group.Controller as XUiC_CombineWindowGroup) != null ? (((combine.te as TEFeatureCombine)?.Parent as CombineTE)?.Station) : null;
        }

        internal static void Play(string _sound)
        {
            if (!string.IsNullOrEmpty(_sound))
            {
                Audio.Manager.PlayInsidePlayerHead(_sound, -1, 0f, false, false);
            }
        }
    }

    //The composite behind a station's combine window: it neither ticks
    //nor marks itself modified.
    public class CombineTE : TileEntityComposite
    {
        public readonly StationTE Station;

        /// <summary>
        /// Built on StationTE.PrivateChunk and the station's FakeBlock, not on a chunk of the
        /// world.
        /// </summary>
        public CombineTE(StationTE _station) : base(StationTE.PrivateChunk(_station.BlockName), _station.FakeBlock)
        {
            Station = _station;
        }

        public override void UpdateTick(World world) { }

        public override void setModified() { }
    }

    //On closing the window for one of these: its close sound, and the
    //station is told it is closed.
    [HarmonyPatch(typeof(XUiC_CombineWindowGroup), "OnClose")]
    static class CombineWindowClose
    {
        static void Prefix(XUiC_CombineWindowGroup __instance, out CombineTE __state)
        {
            // Captured before the original OnClose runs, so the postfix acts on the CombineTE that
            // was open whatever OnClose does to te.
            __state = (__instance.te as TEFeatureCombine)?.Parent as CombineTE;
        }

        static void Postfix(CombineTE __state)
        {
            if (__state == null) { return; }
            try
            {
                CombineStation.Play(__state.GetFeature<TEFeatureCombine>()?.closeSound);
                Stations.Closed(__state.Station);
            }
            catch (Exception e)
            {
                Log.Warning("[MobileWorkstations] combine window close: " + e.Message);
            }
        }
    }

    //For one of these, only the completion sound is played.
    [HarmonyPatch(typeof(TEFeatureCombine), "HandlePlayComplete")]
    static class CombineComplete
    {
        static bool Prefix(TEFeatureCombine __instance)
        {
            if (!(__instance.Parent is CombineTE)) { return true; }
            CombineStation.Play(__instance.combineCompleteSound);
            // Returning false skips the game's HandlePlayComplete; for any other parent, returning
            // true above lets it run as usual.
            return false;
        }
    }
}
