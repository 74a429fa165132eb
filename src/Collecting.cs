/*
 * A dew collector tile entity lives on a vehicle rather than in the world. Each DewTE is built
 * over a fresh chunk that holds only a dew collector block at a fixed spot, so the base collector
 * finds its block there. It ticks through HandleUpdate, writes and reads its record through
 * StreamCompat, and reports each change to Yard.DewModified. Harmony prefixes send its heat events
 * to the block where the vehicle carries it and skip its mod meshes, and a postfix tells Yard when
 * its window closes.
 */
using HarmonyLib;
using System.IO;
using UnityEngine;

namespace MobileWorkstations
{

    // A dew collector carried on a vehicle, kept in a private chunk of its own.
    public class DewTE : TileEntityCollector
    {
        public readonly Yard Owner;
        /// <summary>
        /// Index passed to Owner.SpotBlock to find the world block carrying this collector.
        /// </summary>
        public readonly int Spot;
        public bool Dirty;
        public const string BlockName = "cntDewCollector";
        /// <summary>
        /// Fixed position inside the private chunk; the constructor and Load both set localChunkPos
        /// to it.
        /// </summary>
        static readonly Vector3i At = new Vector3i(8, 240, 8);

        /// <summary>
        /// PrivateChunk runs before the base constructor, so the base gets a chunk that already
        /// holds the collector block.
        /// </summary>
        public DewTE(Yard _owner, int _spot) : base(PrivateChunk())
        {
            Owner = _owner;
            Spot = _spot;
            base.localChunkPos = At;
            base.SetWorldTime();
        }

        static Chunk PrivateChunk()
        {
            Chunk c = new Chunk();
            c.SetBlockRaw(At.x, At.y, At.z, Block.GetBlockValue(BlockName, false));
            return c;
        }

        // The work is in HandleUpdate, run on every tick.
        public override void UpdateTick(World world) { base.HandleUpdate(world); }

        static bool heatSaid;

        // Tells the AI director about the collector's activity at the block where the vehicle carries it.
        internal void Heat(World _world, EnumAIDirectorChunkEvent _type)
        {
            if (_world == null || _world.aiDirector == null || !ConnectionManager.Instance.IsServer) return;
            // When world time has gone backwards past the last event, the throttle is reset so
            // events are not held off.
            if (_world.worldTime < heapMapLastTime) heapMapUpdateTime = 0UL;
            Vector3i? spot = Owner?.SpotBlock(Spot);
            Block block = Block.GetBlockByName(BlockName, false);
            // Events are throttled until heapMapUpdateTime, and are skipped when the carrying
            // block or the heat strength is missing.
            if (_world.worldTime < heapMapUpdateTime || spot == null || block == null || block.HeatMapStrength <= 0f) return;
            _world.aiDirector.NotifyActivity(_type, spot.Value, block.HeatMapStrength, 12f * 60f);
            // heatSaid is static, so this log line appears once for all collectors in the process.
            if (!heatSaid)
            {
                heatSaid = true;
                Log.Out("[MobileWorkstations] a dew collector on " + (Owner?.V != null ? Owner.V.EntityName : "a vehicle")
                    + " gives its heat (" + block.HeatMapStrength + ") at " + spot.Value + ", where the vehicle is");
            }
            heapMapLastTime = _world.worldTime;
            // The next event may come after the director's activity delay.
            heapMapUpdateTime = _world.worldTime + AIDirector.GetActivityWorldTimeDelay();
        }

        // Marks the collector dirty and lets the yard know, then tells the listeners.
        public override void setModified()
        {
            // While bDisableModifiedCheck is set, changes neither mark Dirty nor reach the yard or
            // listeners.
            if (bDisableModifiedCheck) return;
            Dirty = true;
            Yard.DewModified(this);
            NotifyListeners();
        }

        // The collector's whole record, written out.
        public byte[] Bytes(TEWrite _mode = TEWrite.Persistency)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (PooledBinaryWriter w = MemoryPools.poolBinaryWriter.AllocSync(false))
                {
                    w.SetBaseStream(ms);
                    StreamCompat.Write.Invoke(this, w, (int)_mode);
                }
                // The writer is disposed first, so its data has reached the stream before ToArray.
                return ms.ToArray();
            }
        }

        public bool Load(byte[] _bytes, TERead _mode = TERead.Persistency)
        {
            if (_bytes == null || _bytes.Length == 0) return false;
            try
            {
                using (MemoryStream ms = new MemoryStream(_bytes))
                using (PooledBinaryReader r = MemoryPools.poolBinaryReader.AllocSync(false))
                {
                    r.SetBaseStream(ms);
                    StreamCompat.Read.Invoke(this, r, (int)_mode);
                }
                // Whatever position the record held, the collector stays at its fixed spot in the
                // private chunk.
                base.localChunkPos = At;
                return true;
            }
            catch (System.Exception e)
            {
                Log.Warning("[MobileWorkstations] could not read the dew collector on " + (Owner?.V != null ? Owner.V.ToString() : "?") + ": " + e.Message);
                return false;
            }
        }
    }

    // The dew collector gives its heat itself, at the block where the vehicle carries it; vanilla's
    // method is skipped for it.
    [HarmonyPatch(typeof(TileEntity), "emitHeatMapEvent")]
    internal static class DewHeat
    {
        static bool Prefix(TileEntity __instance, World __0, EnumAIDirectorChunkEvent __1)
        {
            // Returning false skips the game's method, for DewTE only.
            if (!(__instance is DewTE dew)) return true;
            dew.Heat(__0, __1);
            return false;
        }
    }

    // A dew collector on a vehicle sets up no mod meshes of its own.
    [HarmonyPatch(typeof(TileEntityCollector), "SetupModMeshes")]
    internal static class DewMeshes
    {
        static bool Prefix(TileEntityCollector __instance)
        {
            return !(__instance is DewTE);
        }
    }

    // Tells the yard when the window of a vehicle's dew collector closes.
    [HarmonyPatch(typeof(XUiC_DewCollectorWindowGroup), "OnClose")]
    internal static class DewWindowClose
    {
        static void Postfix(XUiC_DewCollectorWindowGroup __instance)
        {
            if (__instance.te is DewTE dew) Yard.DewClosed(dew);
        }
    }
}
