/*
 * Keeps the mod's metadata keys on the server when a client's vehicle data sync replaces the
 * vehicle item. The sync package sets FromClient while it runs, and the LoadItems prefix copies
 * the server's keys onto the incoming item only while that flag is set. A client that collects a
 * vehicle has its keys stripped, and a vehicle dropping its items is marked in Safety.Dying.
 */
using System;
using HarmonyLib;

namespace MobileWorkstations;

// Vehicle data synced from a client replaces the server's item: the server
// carries its own keys over onto it.
[HarmonyPatch(typeof(Vehicle), nameof(Vehicle.LoadItems))]
internal static class KeepServerState
{
    /// <summary>
    /// True only while a sync package is being processed on the server.
    /// </summary>
    internal static bool FromClient;

    private static void Prefix(Vehicle __instance, ItemStack[] __0)
    {
        try
        {
            // The first incoming stack is taken as the vehicle item.
            if (!FromClient || !SingletonMonoBehaviour<ConnectionManager>.Instance.IsServer ||
                __0 == null || __0.Length == 0 || __0[0] == null) return;
            var src = __instance.itemValue;
            var dst = ItemCompat.Value(__0[0]);
            // CarryKeys strips the target before copying, so copying an item onto itself would
            // wipe its keys.
            if (src == null || dst == null || ReferenceEquals(src, dst)) return;
            Safety.CarryKeys(src, dst);
        }
        catch (Exception e) { Log.Warning("[MobileWorkstations] vehicle sync: " + e.Message); }
    }
}

// Flags a sync from a client while the package runs and clears it again, finalizer too.
[HarmonyPatch(typeof(NetPackageVehicleDataSync), nameof(NetPackageVehicleDataSync.ProcessPackage))]
internal static class VehicleSyncFromClient
{
    static void Prefix() => KeepServerState.FromClient =
        SingletonMonoBehaviour<ConnectionManager>.Instance.IsServer;

    /// <summary>
    /// The finalizer runs whether the package succeeds or throws, and returns the original
    /// exception so it still propagates.
    /// </summary>
    static Exception Finalizer(Exception __exception)
    {
        KeepServerState.FromClient = false;
        return __exception;
    }
}

// A vehicle collected on a client loses its keys.
[HarmonyPatch(typeof(EntityVehicle), nameof(EntityVehicle.OnCollectLocal))]
internal static class CollectClean
{
    private static void Prefix(EntityVehicle __instance)
    {
        try
        {
            // The server keeps them.
            if (SingletonMonoBehaviour<ConnectionManager>.Instance.IsServer) return;
            Safety.StripKeys(__instance.GetVehicle()?.itemValue);
        }
        catch (Exception) { }
    }
}

// Marks the vehicle whose items are being dropped.
[HarmonyPatch(typeof(EntityVehicle), "DropItemsAsBackpack")]
internal static class DropAboardBegin
{
    /// <summary>
    /// The finalizer clears the mark on success and on exception alike, so no later drop sees a
    /// stale vehicle.
    /// </summary>
    private static void Prefix(EntityVehicle __instance) => Safety.Dying = __instance;
    static Exception Finalizer(Exception __exception) { Safety.Dying = null; return __exception; }
}
