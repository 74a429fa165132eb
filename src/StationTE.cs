/*
 * A station's workstation tile entity lives on a vehicle rather than in the world. Each StationTE
 * is built over a chunk of its own holding only the station's block, kept per block name, so the
 * base workstation finds its block there, and where it stands is answered from the vehicle slot.
 * It burns and crafts on UpdateTick as the game's workstation does, reports each change to
 * Stations.Modified, and writes and reads its record through StreamCompat for the vehicle's save
 * and the network. A combining station keeps the CombineTE its combine window shows.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace MobileWorkstations
{
    // A station carried in a vehicle slot, kept in a private chunk of its own.
    public class StationTE : TileEntityWorkstation
    {
        /// <summary>
        /// False while the base constructor runs, so any setModified call made before the fields
        /// are set is ignored.
        /// </summary>
        readonly bool ready;

        // Where the private chunk holds the station's block.
        static readonly Vector3i At = new Vector3i(8, 240, 8);
        static readonly Dictionary<string, Chunk> chunks = new Dictionary<string, Chunk>();

        public readonly Host Owner;
        public readonly int Slot;
        public readonly string BlockName;
        /// <summary>The station's block value, for the workstation window and CombineTE.</summary>
        public readonly BlockValue FakeBlock;
        /// <summary>Made by CombineStation on the first open of a combining station.</summary>
        public CombineTE Combine;

        public StationTE(Host _owner, int _slot, string _block) : base(PrivateChunk(_block))
        {
            Owner = _owner;
            Slot = _slot;
            BlockName = _block;
            FakeBlock = Block.GetBlockValue(_block, false);
            localChunkPos = At;
            ready = true;
        }

        /// <summary>A chunk of its own holding the block at <see cref="At"/>, one per block name.</summary>
        public static Chunk PrivateChunk(string _block)
        {
            if (!chunks.TryGetValue(_block, out Chunk _c))
            {
                _c = new Chunk();
                _c.SetBlockRaw(At.x, At.y, At.z, Block.GetBlockValue(_block, false));
                chunks[_block] = _c;
            }
            return _c;
        }

        // The world is gone: the next one builds its chunks afresh.
        public static void ForgetChunks() => chunks.Clear();

        public bool Combiner => SlotSpec.IsCombiner(BlockName);

        // Module 3 is the fuel.
        public bool UsesFuel => isModuleUsed != null && isModuleUsed.Length > 3 && isModuleUsed[3];

        /// <summary>Nothing in any slot and nothing queued.</summary>
        public bool IsEmpty
        {
            get
            {
                foreach (ItemStack[] _a in new[] { Tools, Fuel, Input, Output })
                    if (_a != null)
                        foreach (ItemStack _s in _a)
                            if (_s != null && !_s.IsEmpty())
                                return false;
                if (Queue != null)
                    foreach (RecipeQueueItem _q in Queue)
                        if (_q != null && _q.Recipe != null && _q.Multiplier > 0)
                            return false;
                return true;
            }
        }

        /// <summary>Copies of every stack it holds: tools, fuel, input, output, and the
        /// ingredients of what is still queued, as cancelling the queue gives them back.</summary>
        public List<ItemStack> DropList()
        {
            List<ItemStack> _out = new List<ItemStack>();
            foreach (ItemStack[] _a in new[] { Tools, Fuel, Input, Output })
                if (_a != null)
                    foreach (ItemStack _s in _a)
                        if (_s != null && !_s.IsEmpty())
                            _out.Add(_s.Clone());
            if (Queue != null)
                foreach (RecipeQueueItem _q in Queue)
                    if (_q != null && _q.Recipe != null && _q.Multiplier > 0)
                        foreach (ItemStack _i in _q.Recipe.ingredients)
                            _out.Add(new ItemStack(_i.itemValue.Clone(), _i.count * _q.Multiplier));
            return _out;
        }

        /// <summary>The block the station stands at, from its vehicle slot; zero without one.</summary>
        public Vector3i Where
        {
            get
            {
                SlotSpec.Slot _s = Owner?.SlotAt(Slot);
                if (Owner?.V == null || _s == null)
                    return Vector3i.zero;
                Transform _model = Owner.V.ModelTransform != null ? Owner.V.ModelTransform : Owner.V.transform;
                return World.worldToBlockPos(_model.TransformPoint(_s.At) + Vector3.up * 0.5f + Origin.position);
            }
        }

        public override void setModified()
        {
            if (!ready || bDisableModifiedCheck)
                return;                                   // during construction, and while loading
            Stations.Modified(this);
            NotifyListeners();
        }

        // The station's record in the given mode.
        public byte[] Bytes(TEWrite _mode = TEWrite.Persistency)
        {
            using (MemoryStream _ms = new MemoryStream())
            {
                using (PooledBinaryWriter _w = MemoryPools.poolBinaryWriter.AllocSync(false))
                {
                    _w.SetBaseStream(_ms);
                    StreamCompat.Write.Invoke(this, _w, (int)_mode);
                }
                return _ms.ToArray();
            }
        }

        // Reads a record WITHOUT setModified: what was read must not be sent back.
        public bool Load(byte[] _bytes, TERead _mode = TERead.Persistency)
        {
            if (_bytes == null || _bytes.Length == 0)
                return false;
            bool _was = bDisableModifiedCheck;
            bDisableModifiedCheck = true;
            try
            {
                using (MemoryStream _ms = new MemoryStream(_bytes))
                using (PooledBinaryReader _r = MemoryPools.poolBinaryReader.AllocSync(false))
                {
                    _r.SetBaseStream(_ms);
                    StreamCompat.Read.Invoke(this, _r, (int)_mode);
                }
                return true;
            }
            catch (System.Exception _e)
            {
                Log.Warning("[MobileWorkstations] could not read the " + BlockName + " on " + Owner?.V + ": " + _e.Message);
                return false;
            }
            finally
            {
                bDisableModifiedCheck = _was;
                localChunkPos = At;                       // whatever the record held
            }
        }
    }
}
