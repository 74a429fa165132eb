/*
 * Starts the mod and drives it every frame. On load it applies every Harmony patch in the
 * assembly, then creates a persistent object whose Driver calls the stations, notice, decks,
 * placement and key handlers in that order each frame. Each handler runs under its own guard, so
 * one failing handler neither stops the others nor floods the log. The key handler opens or closes
 * the station list on Alt+F, and a patch keeps the same keys from toggling the headlight of the
 * vehicle the player rides.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MobileWorkstations
{

  //  Entry point; supports the game versions below.
  public class MobileWorkstationsMod : IModApi
  {
    public const string SupportedGameVersions = "V3.2.0-V3.5.0";
    public void InitMod(Mod _modInstance)
    {
      try {
        // Patches are applied before the Driver exists, so they are in place by its first frame.
        new Harmony("com.lorviria.mobileworkstations").PatchAll(Assembly.GetExecutingAssembly());
        //  A persistent object runs the Driver once per frame across scene loads.
        GameObject go = new GameObject("LorviRiaMobileWorkstations");
        UnityEngine.Object.DontDestroyOnLoad(go);
        go.AddComponent<Driver>();
        // StreamCompat.Missing is empty when every member it needs was found.
        Log.Out("[MobileWorkstations] v" + Version() + " for game " + SupportedGameVersions
          + " loaded on " + (Constants.cVersionInformation != null ? Constants.cVersionInformation.LongString : "an unknown build")
          + (StreamCompat.Missing == "" ? "." : ". MISSING on this build: " + StreamCompat.Missing + " - stations cannot be saved."));
      }
      catch (Exception _e) {
        // A failure during start is logged rather than thrown to the game.
        LorviRia.Compat.GameLog.Error("[MobileWorkstations] failed to start: " + _e);
      }
    }
    public static string Version()
    {
      try {
        Version v = Assembly.GetExecutingAssembly().GetName().Version;
        // Build is the third version number; the revision is left out.
        return v.Major + "." + v.Minor + "." + v.Build;
      }
      catch { return "?"; }
    }
  }


  //  Reports an error only once per key, so a failure repeated every frame is not logged
  //  every frame.
  public static class Once
  {
    private static readonly System.Collections.Generic.HashSet<string> said =
      new System.Collections.Generic.HashSet<string>();
    public static void Error(string _key, string _message)
    {
      // HashSet.Add returns false for a key already seen, so the repeat is dropped.
      if (said.Add(_key)) LorviRia.Compat.GameLog.Error(_message);
    }
    //  Forgets what was said, so the next occurrence is reported again.
    public static void Clear()
    {
      if (said.Count > 0) said.Clear();
    }
  }


  //  Runs each part once per frame, each under its own guard.
  public class Driver : MonoBehaviour
  {
    /// <summary>
    /// The delegates are made once rather than every frame.
    /// </summary>
    private static readonly System.Action stations = Stations.Update;
    private static readonly System.Action notice = Notice.Update;
    private static readonly System.Action decks = Decks.Update;
    private static readonly System.Action place = PlaceRelease.Tick;
    private static readonly System.Action keys = Keys;
    private void Update()
    {
      Part("stations", stations);
      Part("notice", notice);
      Part("decks", decks);
      Part("place", place);
      Part("keys", keys);
    }
    private static void Part(string _name, System.Action _run)
    {
      try { _run(); }
      catch (Exception _e) {
        // The key joins part name, exception type and throwing method, so a different failure in
        // the same part is still reported.
        Once.Error(_name + "|" + _e.GetType().FullName + "|" + _e.TargetSite, "[MobileWorkstations] update: " + _name + " failed; said once, it keeps trying: " + _e);
      }
    }
    //  Alt+F while riding a vehicle with stations aboard toggles the station list.
    private static void Keys()
    {
      if (GameManager.IsDedicatedServer ||
        !(Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) || !Input.GetKeyDown(KeyCode.F))
        return;
      EntityPlayerLocal p = GameManager.Instance?.World?.GetPrimaryPlayer();
      EntityVehicle v;
      // Only a rider of a vehicle for which Stations.AnyJoinedHasStations is true reacts.
      if (p == null || !((v = p.AttachedToEntity as EntityVehicle) != null && Stations.AnyJoinedHasStations(v))) return;
      LocalPlayerUI ui = LocalPlayerUI.GetUIForPlayer(p);
      Log.Out("[MobileWorkstations] Alt+F on " + v + ": station window " + (ui != null ? (Stations.OpenStationWindow(ui) ?? "none") : "?") + ", list " + StationList.IsOpen(ui) + ", input active " + (ui != null && ui.windowManager.IsInputActive()) + ", modal " + (ui != null && ui.windowManager.IsModalWindowOpen()));
      AltF(p);
    }
    public static void AltF(EntityPlayerLocal _p)
    {
      LocalPlayerUI ui = LocalPlayerUI.GetUIForPlayer(_p);
      // A second Alt+F closes the list again.
      if (StationList.IsOpen(ui)) { ui.windowManager.Close("mwsStationList"); return; }
      //  An open station window is closed and the list shown once it has gone.
      if (ui != null) {
        string openSt = Stations.OpenStationWindow(ui, out _);
        if (openSt != null) {
          ui.windowManager.Close(openSt);
          StationList.ShowSoon(_p);
          return;
        }
      }
      //  Any other window holding input leaves the list closed.
      if (ui != null && (ui.windowManager.IsInputActive() || ui.windowManager.IsModalWindowOpen())) return;
      StationList.Show(_p, false);
    }
  }


  //  Alt+F must not also toggle the headlight of the vehicle the player rides when it carries
  //  stations.
  [HarmonyPatch(typeof(EntityVehicle), "ToggleHeadlight")]
  internal static class AltFKeepsLight
  {
    private static bool Prefix(EntityVehicle __instance)
    {
      try {
        if (GameManager.IsDedicatedServer ||
          (!Input.GetKey(KeyCode.LeftAlt) && !Input.GetKey(KeyCode.RightAlt))) return true;
        EntityPlayerLocal p = GameManager.Instance?.World?.GetPrimaryPlayer();
        return p == null || p.AttachedToEntity != __instance || !Stations.AnyJoinedHasStations(__instance);
      }
      catch (Exception) { return true; }
    }
  }
}
