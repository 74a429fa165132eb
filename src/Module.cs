/*
 * A Module holds what one fitted station or crate needs: its block, with an empty name for an
 * empty slot, its tile entity and access state, its drawn model and save timing, and, when OnDeck
 * is set, its Piece, its Slot and its crate place.
 */
using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace MobileWorkstations
{

    public sealed class Module
    {
        public string Block = "";
        public StationTE TE;
        public bool HostOpen;
        public int AccessedBy = -1;

        public string Drawn = "";
        public Transform[] Tools = new Transform[0];
        public bool Dirty;
        public float NextSave;
        public int ToolMask = -1;
        public Transform Model, Craft, Fire;
        public GameObject Solid;
        public bool Burning, Crafting;
        public bool OnDeck;   // fitted on a vehicle deck rather than in its slot
        public Piece At;      // valid when OnDeck
        public SlotSpec.Slot Slot;  // the slot the module stands in, valid when OnDeck
        public CrateTE Crate;       // valid for a crate module, the place it holds
        public bool Stranded;
    }
}
