/*
 * Keeps the mod's item metadata keys, which share the "mws." prefix, together as one group: they
 * can be copied from one item value to another or stripped in one call. It also turns a vehicle's
 * stations, crates and yard items, and a saved block's data string, into item stacks, and holds
 * the vehicle whose items are being dropped.
 */
using System;
using System.Collections.Generic;

namespace MobileWorkstations;

// Keys kept in the vehicle item's metadata under a prefix, and the items a
// vehicle carries aboard.
internal static class Safety
{
    /// <summary>
    /// Keys are matched with an ordinal, case-sensitive prefix test.
    /// </summary>
    private const string Prefix = "mws.";

    // The vehicle whose items are being dropped.
    internal static EntityVehicle Dying;

    // Copies the prefixed keys from one item value to another, replacing the target's own.
    internal static void CarryKeys(ItemValue _from, ItemValue _to)
    {
        // The target is stripped first, so keys it had that the source lacks do not survive the
        // copy.
        StripKeys(_to);
        if (_from?.Metadata == null || _to == null) return;
        // A missing dictionary on the target is created so the copy has somewhere to go.
        if (_to.Metadata == null) _to.Metadata = new Dictionary<string, TypedMetadataValue>();
        foreach (var e in _from.Metadata)
            if (e.Key.StartsWith(Prefix, StringComparison.Ordinal)) _to.Metadata[e.Key] = e.Value;
    }

    // Removes the prefixed keys.
    internal static void StripKeys(ItemValue _iv)
    {
        if (_iv?.Metadata == null) return;
        // Keys are collected first and then removed, because a dictionary cannot change while its
        // keys are being enumerated.
        var keys = new List<string>();
        foreach (var k in _iv.Metadata.Keys)
            if (k.StartsWith(Prefix, StringComparison.Ordinal)) keys.Add(k);
        foreach (var k in keys) _iv.Metadata.Remove(k);
    }

    // Every station, crate and yard item aboard, with their contents;
    // an unknown item is simply left out.
    internal static void Aboard(EntityVehicle _v, List<ItemStack> _into)
    {
        // Stacks are appended to _into, which is never cleared here.
        var h = Stations.Of(_v);
        if (h != null)
            foreach (var m in h.Modules)
            {
                // An empty module has Block "" and adds nothing.
                if (m.Block == "") continue;
                Add(_into, m.Block, 1);
                if (m.TE != null) _into.AddRange(m.TE.DropList());
                if (m.Crate != null) AddAll(_into, Crates.Items(m.Crate.Storage));
            }
        var y = Yard.Of(_v);
        if (y != null)
            foreach (var m in y.M)
            {
                if (m == null || m.Item == "") continue;
                Add(_into, m.Item, 1);
                // One solar cell per cell, at its quality.
                foreach (var q in m.Cells) AddQ(_into, "solarCell", q);
                if (m.Dew != null)
                {
                    AddAll(_into, m.Dew.Items);
                    AddAll(_into, m.Dew.ModSlots);
                }
            }
    }

    // A block as an ItemStack plus the contents saved in its station or
    // crate data string.
    internal static void Contents(Host _h, int _slot, string _block, string _data, List<ItemStack> _into)
    {
        // The block itself is always added, even when it has no saved data.
        Add(_into, _block, 1);
        if (string.IsNullOrEmpty(_data)) return;
        if (Crates.IsCrate(_block))
        {
            // The data string is base64: crates read it through LoadBase64, and stations decode it
            // as persisted tile entity data.
            var c = Crates.Make(_h, _slot, _block);
            c.LoadBase64(_data);
            AddAll(_into, Crates.Items(c.Storage));
        }
        else
        {
            var t = new StationTE(_h, _slot, _block);
            t.Load(Convert.FromBase64String(_data), TERead.Persistency);
            _into.AddRange(t.DropList());
        }
    }

    private static void Add(List<ItemStack> _into, string _item, int _count)
    {
        var iv = ItemClass.GetItem(_item, false);
        // Unknown or empty items and counts of zero or less add nothing.
        if (iv != null && !iv.IsEmpty() && _count > 0) _into.Add(new ItemStack(iv, _count));
    }

    // One item of the given quality; a quality of 0 gives the default item.
    private static void AddQ(List<ItemStack> _into, string _item, int _quality)
    {
        var ic = ItemClass.GetItemClass(_item, false);
        if (ic != null) _into.Add(new ItemStack(_quality > 0
            ? new ItemValue(ic.Id, _quality, _quality, false) : new ItemValue(ic.Id, false), 1));
    }

    // Clones of every non-empty stack.
    private static void AddAll(List<ItemStack> _into, ItemStack[] _s)
    {
        if (_s == null) return;
        foreach (var s in _s)
            if (s != null && !s.IsEmpty()) _into.Add(s.Clone());
    }
}
