/*
 * Two Harmony prefixes that run on the server. One adds the stacks held aboard a destroyed vehicle
 * to the loot it drops; the other flushes pending station contents before vehicles are saved. Both
 * turn any exception into a warning, so the game's own drop and save still run.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace MobileWorkstations
{
    /// <summary>Whatever sat on the deck goes where the deck went.</summary>
    [HarmonyPatch(typeof(EntityVehicle), "dropLoot")]
    internal static class DropAboardLoot
    {
        private static void Prefix(EntityVehicle __instance, ref ItemStack[] __0)
        {
            try
            {
                // Only the vehicle Safety has marked as dying gets extra loot; every other
                // dropLoot call passes through unchanged.
                if (Safety.Dying != __instance)
                    return;
                if (!ConnectionManager.Instance.IsServer)
                    return;

                // __0 is the array dropLoot is about to drop. A null one becomes empty,
                // Safety.Aboard may append to the list, and the new array replaces the argument.
                var _list = new List<ItemStack>(__0 ?? new ItemStack[0]);
                var _before = _list.Count;
                Safety.Aboard(__instance, _list);
                __0 = _list.ToArray();

                if (_list.Count > _before)
                    Log.Out("[MobileWorkstations] " + __instance + " destroyed: " + (_list.Count - _before) + " stacks from its stations, crates and yard dropped with it");
            }
            catch (Exception e)
            {
                Log.Warning("[MobileWorkstations] vehicle drop: " + e.Message);
            }
        }
    }

    /// <summary>The save about to be written should not be missing what was put down but hasn't been saved yet.</summary>
    [HarmonyPatch(typeof(VehicleManager), "Save")]
    internal static class FlushBeforeVehicleSave
    {
        private static void Prefix()
        {
            try
            {
                if (ConnectionManager.Instance.IsServer)
                    Stations.FlushAll();
            }
            catch (Exception e)
            {
                Log.Warning("[MobileWorkstations] flush before save: " + e.Message);
            }
        }
    }
}
