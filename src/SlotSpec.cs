/*
 * Reads a vehicle's workstations property class into slots and decks, keeps one result per vehicle
 * name, and answers which blocks a slot accepts and whether they fit. The list of carriable
 * stations is built once from the block list: the five vanilla names first, then every other
 * workstation or combining block drawn as a model entity that also has an item. Callers get a
 * vehicle's layout from For, then call Takes, Fits or ShrinkScale for a block name and a slot.
 * Sizes come from the block's multiblock dimensions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace MobileWorkstations
{
    /// <summary>
    /// Vehicle properties, class "workstations": slot0..slot11 = x, y, z[, yaw[, fit-x, fit-y, fit-z]] | hidden gone shrink only=... burn=...;
    /// deck0..deck7; aimslack.
    /// </summary>
    public sealed class SlotSpec
    {
        public const string Node = "workstations";
        public const int MaxSlots = 12;
        public DeckSpec[] Decks;
        public const int MaxDecks = 8;
        public const int PieceBase = 100;
        public const int MaxPieces = 96;

        /// <summary>
        /// The vanilla stations, then every other workstation block with a model, sorted by name.
        /// </summary>
        public static string[] Stations
        {
            get
            {
                return All();
            }
        }

        private static string[] all;
        private static HashSet<string> combinerNames;

        /// <summary>
        /// Builds the list once and keeps it in all. While the block list is not loaded it returns
        /// Vanilla without keeping it, so the scan runs again on a later call.
        /// </summary>
        private static string[] All()
        {
            if (all != null)
                return all;

            var _blocks = Block.list;
            if (_blocks == null)
                return Vanilla;

            var _out = new List<string>(Vanilla);
            var _extra = new List<string>();

            var _combiners = new HashSet<string>();

            for (int _i = 0; _i < _blocks.Length; _i++)
            {
                var _b = _blocks[_i];
                var _combiner = IsCombinerBlock(_b);
                // Skipped unless the block is a workstation or a combiner and its shape is a model
                // entity. IsCombinerBlock returns false for null, so it can be called before the
                // null test.
                if (_b == null || !((_b is BlockWorkstation) || _combiner) || !(_b.shape is BlockShapeModelEntity))
                    continue;

                var _block = _b.GetBlockName();
                // The vanilla names already in _out and any repeated names are skipped, so each
                // name appears once.
                if (string.IsNullOrEmpty(_block) || _out.Contains(_block) || _extra.Contains(_block))
                    continue;

                // Blocks with no item of the same name are left out.
                var _item = ItemClass.GetItem(_block);
                if (_item == null || _item.IsEmpty())
                    continue;

                _extra.Add(_block);
                if (_combiner)
                    _combiners.Add(_block);
            }

            // Set even when the list below is not kept, so IsCombiner can answer without scanning
            // again.
            combinerNames = _combiners;

            // No extra stations and no forge block: hand back the vanilla five without keeping them.
            if (_extra.Count == 0 && _out.Count == Vanilla.Length && Block.GetBlockByName("forge") == null)
                return Vanilla;

            // An ordinal sort is culture-independent, so the extras come out in the same order
            // everywhere.
            _extra.Sort(StringComparer.Ordinal);
            _out.AddRange(_extra);
            all = _out.ToArray();
            Log.Out("[MobileWorkstations] " + all.Length + " workstations can go on a vehicle: " + string.Join(", ", all));
            return all;
        }

        /// <summary>
        /// A block that combines tile entities (so the stack you feed it comes out combined and
        /// wants the bigger slots).
        /// </summary>
        private static bool IsCombinerBlock(Block _b)
        {
            try
            {
                // Any exception while reading the composite data counts as not a combiner.
                var _composite = _b as BlockCompositeTileEntity;
                return _composite != null && _composite.CompositeData != null
                    && _composite.CompositeData.HasFeature<TEFeatureCombine>();
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool IsCombiner(string _block)
        {
            if (_block == null)
                return false;
            // Fills combinerNames on first use. If it is still null because blocks are not loaded,
            // the named block is inspected directly instead.
            if (combinerNames == null)
                All();
            return combinerNames != null ? combinerNames.Contains(_block) : IsCombinerBlock(Block.GetBlockByName(_block));
        }

        private static readonly string[] Vanilla = { "forge", "workbench", "chemistryStation", "cementMixer", "campfire" };

        public Slot[] Slots = new Slot[0];

        /// <summary>How far off a trigger click may be and still count (fraction of the size).</summary>
        public float AimSlack = 0.1f;

        private static readonly Dictionary<string, SlotSpec> cache = new Dictionary<string, SlotSpec>();

        public sealed class Slot
        {
            /// <summary>Relative to the vehicle's model.</summary>
            public Vector3 At;
            public float Yaw;
            public string[] Only;
            public bool Hidden;

            public bool Gone;

            /// <summary>
            /// Take the station whether or not it fits; it is scaled down to fit. Never up to more
            /// than 1.0: smaller only.
            /// </summary>
            public bool Shrink;
            /// <summary>
            /// Fit is read as x the width across, y the length along and z the height; ShrinkScale
            /// and FitsSize compare these with the block's x, z and y.
            /// </summary>
            public Vector3 Fit = new Vector3(2.1f, 1.1f, 2.4f);

            public string Burn = "";
        }

        /// <summary>
        /// Gives the parsed layout for the vehicle's name, or null when it has neither slots nor
        /// decks. Null results are cached too, so a vehicle without the property is parsed only
        /// once.
        /// </summary>
        public static SlotSpec For(EntityVehicle _v)
        {
            var _vehicle = _v != null ? _v.GetVehicle() : null;
            if (_vehicle == null)
                return null;

            var _key = _vehicle.GetName();
            SlotSpec _cached;
            if (cache.TryGetValue(_key, out _cached))
                return _cached;

            var _slots = new List<Slot>();
            string _raw;
            var _p = _vehicle.Properties;
            // Reads slot0, slot1 and so on, at most 12, and stops at the first missing index, so a
            // gap hides every later slot.
            for (int _i = 0; _i < MaxSlots && _p != null; _i++)
            {
                if (!_p.TryGetValue(Node, "slot" + _i, out _raw))
                    break;

                var _flags = "";
                // Everything after the first bar is flags separated by spaces or tabs, so an only=
                // list must not contain spaces.
                var _bar = _raw.IndexOf('|');
                if (_bar >= 0)
                {
                    _flags = _raw.Substring(_bar + 1);
                    _raw = _raw.Substring(0, _bar);
                }

                // Numbers that fail to parse are dropped, not kept as zero, which shifts later
                // values left; fewer than three numbers leaves At at the origin. Example: "0, 1.2,
                // -1.5, 90 | shrink only=forge,campfire" gives At (0, 1.2, -1.5), Yaw 90, the
                // default Fit, Shrink on and Only {forge, campfire}.
                var _parts = Floats(_raw);
                var _slot = new Slot();
                foreach (var _f in _flags.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (_f == "hidden")
                        _slot.Hidden = true;
                    else if (_f == "gone")
                        _slot.Gone = true;
                    else if (_f == "shrink")
                        _slot.Shrink = true;
                    else if (_f.StartsWith("only="))
                        _slot.Only = _f.Substring(5).Split(',');
                    else if (_f.StartsWith("burn="))
                        _slot.Burn = _f.Substring(5);
                }

                if (_parts.Length >= 3)
                    _slot.At = new Vector3(_parts[0], _parts[1], _parts[2]);
                if (_parts.Length >= 4)
                    _slot.Yaw = _parts[3];
                if (_parts.Length >= 7)
                    _slot.Fit = new Vector3(_parts[4], _parts[5], _parts[6]);
                _slots.Add(_slot);
            }

            var _decks = new List<DeckSpec>();
            for (int _i = 0; _i < MaxDecks && _p != null; _i++)
            {
                if (!_p.TryGetValue(Node, "deck" + _i, out _raw))
                    break;
                // DeckSpec.Parse returns null for a line it rejects. That deck is logged and
                // skipped, and the later decks are still read.
                var _d = DeckSpec.Parse(_raw);
                if (_d != null)
                    _decks.Add(_d);
                else
                    Log.Warning("[MobileWorkstations] " + _key + ": deck" + _i + " is not 'x, y, z, yaw, cells across, cells along[, height]': " + _raw);
            }

            // Decks stays null when none parsed. TakesCrates treats any deck as taking crates.
            var _result = _slots.Count > 0 || _decks.Count > 0
                ? new SlotSpec { Slots = _slots.ToArray(), Decks = _decks.Count > 0 ? _decks.ToArray() : null }
                : null;

            // aimslack is read only when there is a result, which also guarantees _p is not null
            // here. Values outside 0..1 are clamped, so 1.5 becomes 1.
            if (_result != null && _p.TryGetValue(Node, "aimslack", out _raw)
                && float.TryParse(_raw.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var _slack))
            {
                _result.AimSlack = Mathf.Clamp(_slack, 0f, 1f);
            }

            cache[_key] = _result;
            if (_result != null)
            {
                var _decksText = "";
                foreach (var _d in _decks)
                    _decksText += (_decksText == "" ? ", decks " : " + ") + _d.W + "x" + _d.D;
                Log.Out("[MobileWorkstations] " + _key + ": " + _result.Slots.Length + " station spots" + _decksText);
            }
            return _result;
        }

        /// <summary>Is it any of them.</summary>
        public static bool IsStation(string _block)
        {
            return _block != null && Array.IndexOf(Stations, _block) >= 0;
        }

        /// <summary>A station or a crate: the things a mount will take.</summary>
        public static bool IsThing(string _block)
        {
            return IsStation(_block) || Crates.IsCrate(_block);
        }

        /// <summary>
        /// With no only= list, a spot takes every station, and takes crates only when
        /// _cratesByDefault is set. With a list, an entry matches the exact block name or the words
        /// stations or crates. Entries are trimmed before comparing, and matching is
        /// case-sensitive.
        /// </summary>
        public static bool TakesKind(string _block, string[] _only, bool _cratesByDefault)
        {
            if (_block == null)
                return false;
            var _station = IsStation(_block);
            var _crate = Crates.IsCrate(_block);
            if (_only == null)
                return _station || (_cratesByDefault && _crate);
            foreach (var _k in _only)
            {
                var _kind = _k.Trim();
                if (_kind == _block || (_kind == "stations" && _station) || (_kind == "crates" && _crate))
                    return true;
            }
            return false;
        }

        /// <summary>Which kinds a spot takes. Crates only into a spot that says crates.</summary>
        public static bool Takes(string _block, Slot _slot)
        {
            return _slot != null && TakesKind(_block, _slot.Only, false);
        }

        /// <summary>Whether any spot takes crates at all.</summary>
        public bool TakesCrates()
        {
            // Any deck counts as taking crates. Otherwise slots marked gone are skipped and every
            // crate kind is tried against the rest.
            if (Decks != null)
                return true;
            foreach (var _s in Slots)
                if (_s != null && !_s.Gone)
                    foreach (var _k in Crates.Kinds)
                        if (Takes(_k, _s))
                            return true;
            return false;
        }

        /// <summary>Footprint of the block at scale 1, in blocks.</summary>
        public static Vector3 Size(string _block)
        {
            var _b = Block.GetBlockByName(_block);
            if (_b == null)
                return Vector3.one;

            // Multiblock dimensions are floored at 1 on each axis; any other or unknown block
            // counts as 1x1x1.
            if (_b.isMultiBlock && _b.multiBlockPos != null)
            {
                var _dim = _b.multiBlockPos.dim;
                return new Vector3(Mathf.Max(1, _dim.x), Mathf.Max(1, _dim.y), Mathf.Max(1, _dim.z));
            }
            return Vector3.one;
        }

        /// <summary>
        /// How much to shrink it to so it fits the slot. Never above 1.0: smaller only, or it
        /// would stop you driving under things.
        /// </summary>
        public static float ShrinkScale(string _block, Slot _slot)
        {
            // Starts at 1 and keeps the smallest ratio, so it can only shrink. Fit.x pairs with
            // width x, Fit.y with depth z and Fit.z with height y. Example: a 3x2x2 block (x, y,
            // z) in the default 2.1, 1.1, 2.4 slot gives min(1, 0.7, 0.55, 1.2) = 0.55. The 0.05
            // floor keeps a very large block from scaling to nothing.
            if (_slot == null || !_slot.Shrink)
                return 1f;
            var _size = Size(_block);
            var _scale = 1f;
            if (_size.x > 0.01f)
                _scale = Mathf.Min(_scale, _slot.Fit.x / _size.x);
            if (_size.z > 0.01f)
                _scale = Mathf.Min(_scale, _slot.Fit.y / _size.z);
            if (_size.y > 0.01f)
                _scale = Mathf.Min(_scale, _slot.Fit.z / _size.y);
            return Mathf.Max(0.05f, _scale);
        }

        /// <summary>
        /// Kind is tested first, then size. A block of the right kind that is too big fails unless
        /// the slot shrinks.
        /// </summary>
        public static bool Fits(string _block, Slot _slot)
        {
            return Allowed(_block, _slot) && FitsSize(_block, _slot);
        }

        public static bool Allowed(string _block, Slot _slot)
        {
            return Takes(_block, _slot);
        }

        public static bool FitsSize(string _block, Slot _slot)
        {
            // A shrink slot takes any size because ShrinkScale will make it fit. Height is not
            // checked here. Width and depth get 0.05 slack, so a 2x1 footprint passes the default
            // 2.1 by 1.1.
            if (_slot.Shrink)
                return true;
            var _size = Size(_block);
            return _size.x <= _slot.Fit.x + 0.05f && _size.z <= _slot.Fit.y + 0.05f;
        }

        /// <summary>
        /// Splits on commas and parses with the invariant culture, so the dot is the decimal mark
        /// whatever the player's locale.
        /// </summary>
        private static float[] Floats(string _s)
        {
            var _out = new List<float>();
            foreach (var _p in _s.Split(','))
                if (float.TryParse(_p.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var _f))
                    _out.Add(_f);
            return _out.ToArray();
        }
    }
}
