/*
 * Builds the display rows for the crafting stations on a vehicle or a group of joined vehicles. Of
 * walks a host's module slots twice: first to find the front-to-back span of slot positions, then
 * to turn each station module into a row with a name, icon, position label and status. OfGroup
 * merges the rows of every joined vehicle. Status reads the tile entity's queue, fuel and output
 * only on the server, and otherwise falls back to the module's crafting and burning flags.
 */
using System.Collections.Generic;

namespace MobileWorkstations
{
	public static class StationRows
	{
		/// <summary>
		/// A module counts as a station only if it has a non-empty block name and a tile entity. A
		/// null module gives false.
		/// </summary>
		public static bool IsStation(Module _m)
		{
			if (_m != null && _m.Block != "")
				return _m.TE != null;
			return false;
		}

		public static List<StationRow> Of(Host _h)
		{
			List<StationRow> result = new List<StationRow>();
			if (_h == null)
				return result;
			// The bounds start inverted so that the first non-null slot sets both of them.
			float zMin = float.MaxValue;
			float zMax = float.MinValue;
			for (int s=0; s<_h.Modules.Length; s++)
			{
				SlotSpec.Slot slot = _h.SlotAt(s);
				if (slot != null)
				{
					zMin = UnityEngine.Mathf.Min(zMin, slot.At.z);
					zMax = UnityEngine.Mathf.Max(zMax, slot.At.z);
				}
			}
			for (int s=0; s<_h.Modules.Length; s++)
			{
				Module m = _h.Get(s);
				if (!IsStation(m))
					continue;
				// If the block lookup fails, the raw block name is used for both the name and the
				// icon.
				Block b = Block.GetBlockByName(m.Block, false);
				StationRow row = new StationRow {
					Host = _h, Slot = s, Block = m.Block, Name = b != null ? b.GetLocalizedBlockName() : m.Block, Icon = b != null ? b.GetIconName() : m.Block,
					Where = Where(_h.SlotAt(s), zMin, zMax)
				};
				// Status also fills row.Working through its out parameter.
				row.Status = Status(m, out row.Working);
				result.Add(row);
			}
			return result;
		}

		public static List<StationRow> OfGroup(EntityVehicle _v)
		{
			List<StationRow> result = new List<StationRow>();
			int carrying = 0;
			List<List<StationRow>> rowsByVehicle = new List<List<StationRow>>();
			foreach (EntityVehicle vehicle in new List<EntityVehicle>(Stations.Joined(_v)))
			{
				List<StationRow> part = Of(Stations.Of(vehicle));
				if (part.Count > 0)
					carrying++;
				rowsByVehicle.Add(part);
			}
			foreach (List<StationRow> part in rowsByVehicle)
			{
				foreach (StationRow row in part)
				{
					// The vehicle name is added only when two or more vehicles carry stations, so
					// a single carrier keeps plain labels such as "Left, Front".
					if (carrying > 1)
					{
						string name = StationList.VehicleName(row.Host.V);
						row.Where = ((row.Where != "") ? (name + " · " + row.Where) : name);
					}
					result.Add(row);
				}
			}
			return result;
		}

		private static string Where(SlotSpec.Slot _s, float _zMin, float _zMax)
		{
			if (_s == null)
				return "";
			// A slot with x between -0.4 and 0.4 gets no side label.
			string lateral = ((_s.At.x > 0.4f) ? Localization.Get("mwsWhereRight", false, null) : ((_s.At.x < -0.4f) ? Localization.Get("mwsWhereLeft", false, null) : ""));
			string depth = "";
			// Depth is labelled only when the slot span is over 1.5. For example, with zMin -2 and
			// zMax 2, a slot at z 1.5 gives q = 3.5/4 = 0.875, which is Front; z 0 gives 0.5,
			// which is Middle.
			float span = _zMax - _zMin;
			if (span > 1.5f)
			{
				float q = (_s.At.z - _zMin) / span;
				depth = ((q > 0.66f) ? Localization.Get("mwsWhereFront", false, null) : ((q < 0.34f) ? Localization.Get("mwsWhereBack", false, null) : Localization.Get("mwsWhereMiddle", false, null)));
			}
			if (lateral != "" && depth != "")
				return lateral + ", " + depth;
			if (lateral == "")
				return depth;
			return lateral;
		}

		private static string Flags(Module _m)
		{
			// Crafting wins over burning.
			if (!_m.Crafting)
			{
				if (!_m.Burning)
					return Localization.Get("mwsStIdle", false, null);
				return Localization.Get("mwsStBurning", false, null);
			}
			return Localization.Get("mwsStCraftingAny", false, null);
		}

		private static string Status(Module _m, out bool _working)
		{
			StationTE te = _m.TE;
			_working = _m.Burning || _m.Crafting;
			bool server = SingletonMonoBehaviour<ConnectionManager>.Instance.IsServer;
			// A station that someone is using reports only that user, with "?" when the entity
			// cannot be resolved.
			if (server && _m.AccessedBy >= 0)
			{
				string who = (GameManager.Instance?.World?.GetEntity(_m.AccessedBy) as EntityAlive)?.EntityName ?? "?";
				_working = true;
				return string.Format(Localization.Get("mwsStInUse", false, null), who);
			}
			if (!server || te == null)
				return Flags(_m);
			List<string> parts = new List<string>();
			try
			{
				// Only the last queue entry is shown.
				RecipeQueueItem tail = ((te.Queue == null || te.Queue.Length == 0) ? null : te.Queue[te.Queue.Length - 1]);
				if (tail?.Recipe != null && tail.Multiplier > 0)
				{
					ItemClass cls = ItemClass.GetItemClass(tail.Recipe.GetName(), false);
					string item = ((cls != null) ? cls.GetLocalizedItemName() : tail.Recipe.GetName()) + ((tail.Multiplier > 1) ? (" x" + tail.Multiplier) : "");
					// The time is what remains on the current item plus a full item time for each
					// of the others. For example, 10s left with multiplier 3 and 30s per item
					// gives 10 + 60 = 70, shown as "1:10".
					float seconds = UnityEngine.Mathf.Max(0f, tail.CraftingTimeLeft) + ((tail.Multiplier > 1) ? (UnityEngine.Mathf.Max(0f, tail.OneItemCraftTime) * (float)(tail.Multiplier - 1)) : 0f);
					parts.Add(string.Format(Localization.Get("mwsStCrafting", false, null), item) + " · " + Clock(seconds));
					_working = true;
				}
				// Fuel is considered only when module flag 3 is set.
				bool fuelled = te.isModuleUsed != null && te.isModuleUsed.Length > 3 && te.isModuleUsed[3];
				if (fuelled && te.IsBurning)
				{
					// The smelting or burning label appears only when nothing is being crafted.
					if (parts.Count == 0)
						parts.Add(Smelting(te) ? Localization.Get("mwsStSmelting", false, null) : Localization.Get("mwsStBurning", false, null));
					parts.Add(string.Format(Localization.Get("mwsStFuel", false, null), Clock(te.BurnTotalTimeLeft)));
					_working = true;
				}
				int waiting = 0;
				if (te.Output != null)
				{
					foreach (ItemStack stack in te.Output)
					{
						if (stack != null && !stack.IsEmpty())
							waiting += ItemCompat.Count(stack);
					}
				}
				if (waiting > 0)
					parts.Add(string.Format(Localization.Get("mwsStReady", false, null), waiting));
				if (parts.Count == 0 && fuelled && te.BurnTotalTimeLeft <= 0f)
					parts.Add(Localization.Get("mwsStIdle", false, null) + " · " + Localization.Get("mwsStNoFuel", false, null));
			}
			catch (System.Exception)
			{
				// Any failure while reading the tile entity falls back to the simple flags.
				return Flags(_m);
			}
			if (parts.Count <= 0)
				return Localization.Get("mwsStIdle", false, null);
			return string.Join(" · ", parts.ToArray());
		}

		private static bool Smelting(StationTE _te)
		{
			ItemStack[] input = _te.Input;
			// Only the first three input slots are checked.
			int limit = ((input == null) ? 0 : UnityEngine.Mathf.Min(3, input.Length));
			for (int s = 0; s < limit; s++)
			{
				if (input[s] != null && !input[s].IsEmpty())
					return true;
			}
			return false;
		}

		private static string Clock(float _seconds)
		{
			// Negative values become 0, and the result is m:ss below an hour, otherwise h:mm:ss.
			// For example, 3725 gives "1:02:05".
			int total = UnityEngine.Mathf.Max(0, UnityEngine.Mathf.RoundToInt(_seconds));
			if (total < 3600)
				return (total / 60) + ":" + (total % 60).ToString("00");
			return (total / 3600) + ":" + ((total / 60) % 60).ToString("00") + ":" + (total % 60).ToString("00");
		}
	}
}
