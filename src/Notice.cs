/*
 * Runs a once-per-world client-side check that logs which loaded vehicles declare station spots,
 * and shows a tooltip when none do. Each Update call first checks that the primary player is
 * spawned, alive and has no modal window open. It then stamps a start time and waits until that
 * state has held for DelayAfterSpawn seconds. Afterward checkedWorld holds the world, so later
 * calls return at once until the world changes or goes away.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MobileWorkstations
{
    public static class Notice
    {
        const float DelayAfterSpawn = 6f;
        static World checkedWorld = null;
        static float spawnedAt = -1f;

        public static void Update()
        {
            // A dedicated server has no primary player to notify.
            if (GameManager.IsDedicatedServer) return;

            var world = GameManager.Instance != null ? GameManager.Instance.World : null;
            // Clearing both fields lets the next world loaded be checked again.
            if (world == null) { checkedWorld = null; spawnedAt = -1f; return; }
            if (world == checkedWorld) return;

            var player = world.GetPrimaryPlayer();
            // A missing UI or window manager counts as a modal window being open (the `?? true`).
            // Any of these conditions resets the wait.
            if (player == null || !player.IsSpawned() || player.IsDead() ||
                (LocalPlayerUI.GetUIForPlayer(player)?.windowManager?.IsModalWindowOpen() ?? true))
            { spawnedAt = -1f; return; }
            // The first eligible call only records the time. For example, a stamp at 100 s means
            // the check runs on the first call at 106 s or later.
            if (spawnedAt < 0f) { spawnedAt = Time.time; return; }
            if (Time.time - spawnedAt < DelayAfterSpawn) return;

            // checkedWorld is set before the lookup, so a null result below also ends checking for
            // this world.
            checkedWorld = world;
            var vehicles = VehiclesWithSpots();
            if (vehicles == null) return;
            if (vehicles.Count > 0)
            {
                Log.Out("[MobileWorkstations] station spots on: " + string.Join(", ", vehicles));
                return;
            }
            Log.Out("[MobileWorkstations] no loaded vehicle has station spots - this mod does nothing on its own (install Boats for the houseboat).");
            GameManager.ShowTooltip(player, Localization.Get("mwsNoVehicles", false), false, false, 0f);
        }

        // Every loaded vehicle that declares station spots in a 'workstations'
        // class. Null while the registry is still empty.
        public static List<string> VehiclesWithSpots()
        {
            var map = Vehicle.PropertyMap;
            // Null means the registry is not filled yet, which is kept apart from an empty list
            // meaning no vehicle has spots.
            if (map == null || map.Count == 0) return null;
            var names = new List<string>();
            foreach (var kv in map)
            {
                var p = kv.Value;
                // A vehicle counts only if its 'workstations' class holds at least one value.
                if (p != null && p.Classes != null && p.Classes.TryGetValue("workstations", out var dp)
                    && dp != null && dp.Values != null && dp.Values.Count > 0)
                    names.Add(kv.Key);
            }
            return names;
        }
    }
}
