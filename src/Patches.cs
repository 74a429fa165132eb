/*
 * Harmony patches attach the mod's stations, crates, deck blocks and yard spots to the game's
 * vehicle interaction paths: activation commands, prompt text, radial menu, tool use, workstation
 * window, fuel use, spawn points and unload. Every patch first asks Stations, Yard or Decks which
 * spot the local player aims at, then sends the press to the matching install, use, remove, crate
 * or yard call. Commands are registered in InitLocalActivationCommands, enabled per aim in
 * UpdateActivationCommands and handled in OnEntityActivated, so all three must use the same
 * command ids. Each patch catches its own exceptions and logs them, and most then fall back to
 * vanilla behaviour.
 */
using System;
using HarmonyLib;
using Platform;
using UnityEngine;

namespace MobileWorkstations;

public static class Patches
{
    // The local player may use a vehicle that is unlocked, owned, lockless or shared with them.
    public static bool MayUseVehicle(EntityVehicle _v) => MayUse(_v);

    /// <summary>
    /// The tests short-circuit, so an unlocked vehicle never reaches the owner or user checks. Only
    /// a vehicle that is locked, has a lock, is not owned by the local player and does not list
    /// them gives false.
    /// </summary>
    private static bool MayUse(EntityVehicle _v) =>
        !_v.isLocked || _v.LocalPlayerIsOwner() || !_v.hasLock() ||
        _v.isAllowedUser(PlatformManager.InternalLocalUserIdentifier);

    // The activation prompt for the station, crate, deck or yard spot under
    // the aim; null where the player aims at none of them.
    public static string Text(EntityVehicle _v)
    {
        // With no game manager or world, p stays null and on stays -1, so no station or yard aim
        // is tested.
        var p = GameManager.Instance != null && GameManager.Instance.World != null
            ? GameManager.Instance.World.GetPrimaryPlayer()
            : null;
        var h = Stations.Of(_v);
        // Aimed gives the index of the aimed spot, or -1 where no station or crate spot is aimed
        // at.
        var on = h != null && p != null ? h.Aimed(p) : -1;
        // A deck placement aimed at this host wins when no spot is aimed, so the placement keys
        // show instead of the vanilla prompt.
        if (on < 0 && h != null && Decks.AimHost == h && Decks.AimBlock != null)
            return DeckText(p, Decks.AimBlock, Decks.AimWhy);

        if (on < 0)
        {
            // The yard is only looked up with a player, because its Aimed needs one.
            var vy = p != null ? Yard.Of(_v) : null;
            var oy = vy != null ? vy.Aimed(p) : -1;
            if (oy < 0) return null;
            // The label joins the activate binding and the permanent-action activate binding, so
            // either key shows in the prompt.
            var clab = XUiUtils.GetBindingXuiMarkupString(p.playerInput.Activate)
                + XUiUtils.GetBindingXuiMarkupString(p.playerInput.PermanentActions.Activate);
            var ptxt = vy.Text(p, oy, clab);
            // A locked vehicle still shows the yard prompt, with the lock notice above it.
            if (!_v.IsLockedForLocalPlayer(p)) return ptxt;
            return Localization.Get("ttLocked") + "\n" + ptxt;
        }
        // The deck tip is only added when the deck aim falls on this same host and spot; it ends
        // in a newline so the spot prompt starts on its own line.
        var deckTip = (Decks.AimHost == h && Decks.AimOn == on && Decks.AimBlock != null)
            ? DeckText(p, Decks.AimBlock, Decks.AimWhy) + "\n"
            : "";

        // m is the module at the aimed spot and slot is the spot's slot spec. Both are read for
        // every branch below.
        var m = h.Get(on);
        var slot = h.SlotAt(on);
        var label = XUiUtils.GetBindingXuiMarkupString(p.playerInput.Activate)
                    + XUiUtils.GetBindingXuiMarkupString(p.playerInput.PermanentActions.Activate);
        var name = Localization.Get(_v.LocalizedEntityName);
        string t;
        // Crate is tested before station, and both before the empty case, so an occupied spot
        // never shows an install prompt.
        if (h.HasCrate(on))
            // Crate in place: press opens it.
            t = string.Format(Localization.Get("mwsTapPrompt"), label,
                              m.Crate.Prompt(p, Name(m.Block)), name);
        else if (h.HasStation(on))
            t = string.Format(Localization.Get("mwsTapPrompt"), label,
                string.Format(Localization.Get("mwsTapUse"), Name(m.Block)), name);
        else
        {
            // Spot free: press with the item installs it.
            var held = Stations.StationFor(p, slot);
            // held is the station or crate in the player's hands that fits this slot, or null when
            // nothing held fits.
            if (held != null)
                t = string.Format(Localization.Get("mwsTapPrompt"), label,
                              string.Format(Localization.Get("mwsTapInstall"), Name(held)), name);
            else
            {
                // Nothing held that fits: list the stations and crates that fit this spot.
                var fits = new System.Collections.Generic.List<string>();
                // Every station and crate kind is checked against the slot, so the list names all
                // that could go here, in the order of SlotSpec.Stations and then Crates.Kinds.
                foreach (var s in SlotSpec.Stations)
                    if (SlotSpec.Fits(s, slot)) fits.Add(Name(s));
                foreach (var c in Crates.Kinds)
                    if (SlotSpec.Fits(c, slot)) fits.Add(Name(c));
                var what = string.Format(Localization.Get("mwsTapEmpty"), string.Join(", ", fits.ToArray()));
                // A held item that is only refused for its size gets its own line above the list
                // of what fits.
                var tooBig = Stations.TooBigFor(p, slot);
                if (tooBig != null)
                    what = string.Format(Localization.Get("mwsTapTooBig"), Name(tooBig)) + "\n" + what;
                t = string.Format(Localization.Get("mwsTapInfo"), label, what, name);
            }
        }
        // The deck tip goes first so it stays above the spot text.
        t = deckTip + t;
        if (!_v.IsLockedForLocalPlayer(p)) return t;
        return Localization.Get("ttLocked") + "\n" + t;
    }

    // Placing a deck: the prompt names the block and the keys to place it.
    // A reason keeps its colour, the placement text after it.
    private static string DeckText(EntityPlayerLocal _p, string _block, string _why)
    {
        // sec is the key shown in the placement text, and keys lists the ways to place the block.
        var sec = XUiUtils.GetBindingXuiMarkupString(_p.playerInput.Secondary);
        var rel = XUiUtils.GetBindingXuiMarkupString(_p.playerInput.Reload)
                  + XUiUtils.GetBindingXuiMarkupString(_p.playerInput.PermanentActions.Reload);
        var prim = XUiUtils.GetBindingXuiMarkupString(_p.playerInput.Primary);
        // The reload pair is always shown; the primary binding is added after a slash only when it
        // has a key. With no primary binding, keys is the reload pair alone.
        var keys = string.IsNullOrEmpty(prim) ? rel : rel + " / " + prim;
        var t = string.Format(Localization.Get("mwsDeckPlace"), sec, Name(_block), keys);
        // _why is a localization key; "[-]" ends the colour markup before the placement text.
        return _why != null ? "[ff8080]" + Localization.Get(_why) + "[-]\n" + t : t;
    }

    // The localized name of a block, or the given name where no such block exists.
    private static string Name(string _block)
    {
        // An unknown block name falls back to the raw name, so a prompt never comes out empty.
        var b = Block.GetBlockByName(_block, false);
        return b == null ? _block : b.GetLocalizedBlockName();
    }

    // Register the menu commands on the entity's activation-command table.
    [HarmonyPatch(typeof(EntityVehicle), nameof(EntityVehicle.InitLocalActivationCommands))]
    private static class Commands
    {
        /// <summary>
        /// __0 adds one command to the table. Commands are always added disabled-neutral here, and
        /// CommandState turns each one on or off per aim.
        /// </summary>
        static void Postfix(EntityVehicle __instance, Action<EntityActivationCommand> __0)
        {
            try
            {
                // SlotSpec.For is null for a vehicle with no station spots, so vanilla vehicles
                // gain no mod commands.
                if (SlotSpec.For(__instance) != null)
                {
                    __0(new EntityActivationCommand("mws_use", "forge", null));
                    __0(new EntityActivationCommand("mws_install", "wrench", null));
                    __0(new EntityActivationCommand("mws_remove", "wrench", null));
                }
                // Crate commands only where the vehicle takes crates.
                var spec = SlotSpec.For(__instance);
                if (spec != null && spec.TakesCrates())
                {
                    __0(new EntityActivationCommand("mws_lock", "lock", null));
                    __0(new EntityActivationCommand("mws_unlock", "unlock", null));
                    __0(new EntityActivationCommand("mws_code", "keypad", null));
                }
                // Yard commands depend only on the yard spec, so a vehicle can have yard commands
                // without station commands.
                if (YardSpec.For(__instance) != null)
                {
                    __0(new EntityActivationCommand("mws_yard", "hand", null));
                    __0(new EntityActivationCommand("mws_yard_take", "wrench", null));
                }
            }
            catch (Exception e) { Log.Warning("[MobileWorkstations] menu: " + e.Message); }
        }
    }

    // Enables each mod command for the spot under the aim; the vanilla take
    // stays off while a station or yard item is aboard.
    [HarmonyPatch(typeof(Entity), nameof(Entity.UpdateActivationCommands))]
    private static class CommandState
    {
        /// <summary>
        /// The loop recomputes __result from every command, vanilla ones included, so the menu
        /// opens only when at least one entry is enabled.
        /// </summary>
        static void Postfix(Entity __instance, EntityPlayerLocal __0, ref bool __result)
        {
            try
            {
                if (!(__instance is EntityVehicle v)) return;
                var h = Stations.Of(v);
                var y = Yard.Of(v);
                // Entities without stations or a yard keep the vanilla result untouched.
                var cmds = h != null || y != null ? v.GetActivationCommands() : null;
                if (cmds == null) return;

                var on = __0 != null && h != null ? h.Aimed(__0) : -1;
                var m = h?.Get(on);
                // The yard aim is only tested when no station spot is aimed, so a station spot
                // takes precedence over a yard spot at the same point.
                var oy = on < 0 && __0 != null && y != null ? y.Aimed(__0) : -1;
                var yardHasItems = y != null && y.Any;
                // ok gates every mod command: a player, a living vehicle, permission to use it,
                // and the player not sitting in anything.
                bool ok = __0 != null && !v.IsDead() && Patches.MayUse(v)
                          && __0.AttachedToEntity == null;

                bool any = false;
                for (var i = 0; i < cmds.Length; i++)
                {
                    var c = cmds[i];
                    if (c.commandId == "mws_use")
                        c.enabled = ok && m != null && (h.HasStation(on) || h.HasCrate(on));
                    else if (c.commandId == "mws_install")
                    {
                        // Install needs an empty module (Block is "") that is not a deck piece;
                        // otherwise slot stays null and install stays off.
                        var slot = ok && m != null && !Host.IsPiece(on) && m.Block == ""
                            ? h.SlotAt(on) : null;
                        // Install is only offered when the held item fits the slot.
                        c.enabled = slot != null && Stations.StationFor(__0, slot) != null;
                    }
                    else if (c.commandId == "mws_remove")
                        c.enabled = ok && m != null && ((h.HasStation(on) && m.TE.IsEmpty)
                            || (h.HasCrate(on) && m.Crate.IsEmptyNow && m.Crate.MayTakeOff(PlatformManager.InternalLocalUserIdentifier)));
                    else if (c.commandId == "mws_lock")
                        c.enabled = ok && m != null && h.HasCrate(on) && m.Crate.CanLock(__0);
                    else if (c.commandId == "mws_unlock")
                        c.enabled = ok && m != null && h.HasCrate(on) && m.Crate.CanUnlock(__0);
                    else if (c.commandId == "mws_code")
                        c.enabled = ok && m != null && h.HasCrate(on) && m.Crate.CanCode(__0);
                    else if (c.commandId == "mws_yard")
                        c.enabled = ok && oy >= 0 && y.Action(__0, oy, out _) != null;
                    else if (c.commandId == "mws_yard_take")
                        c.enabled = ok && oy >= 0 && y.TakeAction(__0, oy) != null;
                    // With any station or yard item aboard, "take" hides.
                    else if (c.commandId == "take" && ((h != null && h.AnyStation) || yardHasItems))
                        c.enabled = false;
                    // Each entry is written back into the array after its flag is set.
                    cmds[i] = c;
                    // any also picks up vanilla commands left enabled.
                    any |= c.enabled;
                }
                __result = any;
            }
            catch (Exception e) { Log.Warning("[MobileWorkstations] menu state: " + e.Message); }
        }
    }

    /// <summary>
    /// Returning false skips vanilla OnEntityActivated for mod commands; true passes other commands
    /// through. The aim is read again at press time, so the action hits the spot aimed at now.
    /// </summary>
    [HarmonyPatch(typeof(EntityVehicle), nameof(EntityVehicle.OnEntityActivated))]
    private static class Activated
    {
        static bool Prefix(EntityVehicle __instance, EntityActivationCommand __0, EntityPlayerLocal __1)
        {
            var cmd = __0.commandId;
            if (cmd == "mws_yard" || cmd == "mws_yard_take")
            {
                // A yard command with no yard spot aimed at does nothing.
                try { var y = Yard.Of(__instance); var oy = y != null ? y.Aimed(__1) : -1;
                      if (oy >= 0) { if (cmd == "mws_yard") y.Do(__1, oy); else y.Take(__1, oy); } }
                catch (Exception e) { Log.Warning("[MobileWorkstations] " + cmd + ": " + e.Message); }
                // Yard commands are never passed on to vanilla, even after an exception.
                return false;
            }
            // Every other command goes on to the vanilla handler.
            if (cmd != "mws_use" && cmd != "mws_install" && cmd != "mws_remove" &&
                cmd != "mws_lock" && cmd != "mws_unlock" && cmd != "mws_code")
                return true;
            try
            {
                var h = Stations.Of(__instance);
                var i = h != null ? h.Aimed(__1) : -1;
                // A mod command with no spot aimed at is swallowed, not passed to vanilla.
                if (i < 0) return false;
                // mws_use opens a crate where one is present, otherwise the station. The lock,
                // unlock and code commands all go to Crates.Command.
                if (cmd == "mws_use" && h.HasCrate(i)) Crates.Open(h, i, __1);
                else if (cmd == "mws_use") Stations.Open(h, i);
                else if (cmd == "mws_install") Stations.RequestInstall(h, i, __1);
                else if (cmd == "mws_remove") Stations.RequestRemove(h, i);
                else Crates.Command(h, i, cmd, __1);
            }
            catch (Exception e) { Log.Warning("[MobileWorkstations] " + cmd + ": " + e.Message); }
            return false;
        }
    }

    /// <summary>
    /// Vanilla text is kept whenever Text returns null, so vehicles with no aimed mod spot show
    /// their normal prompt.
    /// </summary>
    [HarmonyPatch(typeof(EntityVehicle), nameof(EntityVehicle.GetActivationText))]
    private static class Prompt
    {
        static void Postfix(EntityVehicle __instance, ref string __result)
        {
            try { var t = Patches.Text(__instance); if (t != null) __result = t; }
            catch (Exception e) { Log.Warning("[MobileWorkstations] prompt: " + e.Message); }
        }
    }

    // The radial menu preselects the command for the point under the aim:
    // a module's use or install, or the yard's action.
    [HarmonyPatch(typeof(XUiC_Radial), nameof(XUiC_Radial.SetCurrentEntityData))]
    [HarmonyPriority(Priority.Low)]
    private static class Tap
    {
        /// <summary>
        /// With low priority, this postfix runs after normal-priority postfixes, so its selection
        /// is the one that stays.
        /// </summary>
        static void Postfix(XUiC_Radial __instance, Entity __0, EntityAlive __1)
        {
            try
            {
                if (!(__0 is EntityVehicle v) || !(__1 is EntityPlayerLocal p)) return;
                // The selection only changes when the radial is open on this same vehicle.
                if (!(__instance.context is XUiC_Radial.RadialContextEntity ctx) || ctx.EntityFocused != v) return;
                var h = Stations.Of(v);
                if (h == null || h.Aimed(p) < 0)
                {
                    var y = Yard.Of(v);
                    var oy = y != null ? y.Aimed(p) : -1;
                    if (oy < 0) return;
                    // yardPick stays -1 when the yard action is not available, so the search below
                    // is skipped.
                    int yardPick = -1;
                    bool avail = y.Action(p, oy, out _) != null;
                    // Finds the radial item whose state flag is set and whose CommandIndex points
                    // at the mws_yard command.
                    for (int k = 0; k < ctx.Commands.Length && yardPick < 0 && avail; k++)
                        if (ctx.Commands[k].commandId == "mws_yard")
                            for (int j = 0; j < __instance.menuItem.Length; j++)
                                if (__instance.menuItemState[j] && __instance.menuItem[j].CommandIndex == k) { yardPick = j; break; }
                    // Fallback: the first item whose state flag is false.
                    if (yardPick < 0)
                        for (int j = 0; j < __instance.menuItemState.Length; j++)
                            if (!__instance.menuItemState[j]) { yardPick = j; break; }
                    if (yardPick >= 0) __instance.selectedIndex = yardPick;
                    return;
                }
                // Use before install: an occupied spot taps to its use.
                int spotPick = -1;
                // Both preferences share spotPick, so once mws_use is found the mws_install pass
                // ends at once.
                foreach (var pref in new[] { "mws_use", "mws_install" })
                    for (int k = 0; k < ctx.Commands.Length && spotPick < 0; k++)
                        if (ctx.Commands[k].commandId == pref)
                            for (int j = 0; j < __instance.menuItem.Length; j++)
                                if (__instance.menuItemState[j] && __instance.menuItem[j].CommandIndex == k) { spotPick = j; break; }
                if (spotPick < 0)
                    for (int j = 0; j < __instance.menuItemState.Length; j++)
                        if (!__instance.menuItemState[j]) { spotPick = j; break; }
                if (spotPick >= 0) __instance.selectedIndex = spotPick;
            }
            catch (Exception e) { Log.Warning("[MobileWorkstations] tap: " + e.Message); }
        }
    }

    // Press with an item held: a deck block is placed where aimed, a yard
    // block goes on the yard, a station or crate installs on the aimed spot.
    [HarmonyPatch(typeof(BlockToolSelection), nameof(BlockToolSelection.ExecuteUseAction))]
    private static class Place
    {
        /// <summary>
        /// next is one shared cooldown for every branch of this patch: a handled press sets it 0.6
        /// seconds ahead. A press at 10.0 sets 10.6, so a press at 10.3 is swallowed.
        /// </summary>
        private static float next;

        /// <summary>
        /// Returning false skips vanilla ExecuteUseAction, with __result true to report the press
        /// as handled. Returning true lets the held block place normally.
        /// </summary>
        static bool Prefix(ItemInventoryData _data, bool _bReleased, ref bool __result)
        {
            try
            {
                // Only presses act; a release or a missing item leaves p null and goes to vanilla.
                var p = _bReleased || _data == null ? null : GameManager.Instance?.World?.GetPrimaryPlayer();
          // A player sitting in a vehicle uses the vanilla action.
          if (p == null || p.AttachedToEntity != null) return true;
        var hl = p.inventory?.holdingItemItemValue?.ItemClass?.GetItemName();
        // The deck branch needs the held item to be the exact block the deck aim expects.
        if (hl != null && Decks.AimHost != null && hl == Decks.AimBlock)
        {
            __result = true;
            // A press during the cooldown still returns false, so vanilla cannot place the block
            // in between.
            if (Time.time < next) return false;
            next = Time.time + 0.6f;
            // AimWhy holds the localization key of the reason placement is refused, or null when
            // it may go ahead.
            if (Decks.AimWhy != null)
            {
                GameManager.ShowTooltip(p, Localization.Get(Decks.AimWhy), string.Empty, "ui_denied");
                return false;
            }
            Stations.RequestPlace(Decks.AimHost, Decks.AimDeck, Decks.AimX, Decks.AimZ, Decks.AimRot, Decks.AimY, hl, p);
            return false;
        }
                // A held crate aimed at a deck piece, an occupied module or a slot that will not
                // take it is refused here. A crate that fits falls through to the install path at
                // the end.
                if (hl != null && Crates.IsCrate(hl))
                {
                    var ci = Stations.AimedAny(p, out var cv);
                    var cm = ci >= 0 && !Host.IsPiece(ci) ? cv.Get(ci) : null;
                    var cs = cm != null && cm.Block == "" ? cv.SlotAt(ci) : null;
                    if (ci >= 0 && (cs == null || !SlotSpec.Takes(hl, cs)))
                    {
                        __result = true;
                        if (Time.time >= next)
                        {
                            next = Time.time + 0.6f;
                            var cn = Host.IsPiece(ci) ? null : cv.Get(ci);
                            // The tooltip names the cause: a deck piece, an occupied spot, or a
                            // spot that will not take this crate.
                            GameManager.ShowTooltip(p, Localization.Get(
                                Host.IsPiece(ci) ? "mwsDeckTaken" :
                                cn != null && cn.Block != "" ? "mwsSpotTaken" : "mwsCrateNotOnSpot"), string.Empty, "ui_denied");
                        }
                        return false;
                    }
                }
                // Items that are not stations or crates can only go to a yard. With no yard spot
                // aimed, or an item the yard cannot place, vanilla handles the press.
                if (hl != null && !SlotSpec.IsThing(hl))
                {
                    // A yard block installs on the aimed yard mount.
                    var oy = Yard.AimedAny(p, out var yard);
                    if (oy < 0 || !Yard.Placeable(hl)) return true;
                    __result = true;
                    if (Time.time < next) return false;
                    next = Time.time + 0.6f;
                    // Action gives null when the yard cannot take the item here, and a denied
                    // tooltip is shown instead.
                    if (yard.Action(p, oy, out _) != null) yard.Do(p, oy);
                    else GameManager.ShowTooltip(p, Localization.Get("mwsCannotInstall"), string.Empty, "ui_denied");
                    return false;
                }
                if (hl == null) return true;
                // With no station spot aimed, the held item is placed the vanilla way.
                var i = Stations.AimedAny(p, out var v);
                if (i < 0) return true;
                __result = true;
                if (Time.time < next) return false;
                next = Time.time + .6f;
                var m = v.Get(i);
                string why = null;
                // The checks run in order: vehicle permission, an empty module, a real slot rather
                // than a deck piece, an allowed kind, then size. The first failure sets the
                // tooltip.
                if (!Patches.MayUse(v.V)) why = Localization.Get("ttLocked");
                else if (m == null || m.Block != "") why = Localization.Get("mwsSpotTaken");
                else
                {
                    var slot = Host.IsPiece(i) ? null : v.SlotAt(i);
                    if (slot == null) why = Localization.Get("mwsSpotTaken");
                    else if (!SlotSpec.Allowed(hl, slot)) why = Localization.Get("mwsCannotInstall");
                    else if (!SlotSpec.FitsSize(hl, slot))
                        why = string.Format(Localization.Get("mwsTapTooBig"), Patches.Name(hl));
                }
                if (why != null) GameManager.ShowTooltip(p, why, string.Empty, "ui_denied");
                else Stations.RequestInstall(v, i, p);
                return false;
            }
            catch (Exception e)
            {
                Log.Warning("[MobileWorkstations] place: " + e.Message);
                // On an exception the press goes to vanilla, so the held item still works.
                return true;
            }
        }
    }

    // A mod-owned station shows through the vanilla workstation window.
    [HarmonyPatch(typeof(XUiC_WorkstationWindowGroup), nameof(XUiC_WorkstationWindowGroup.SetTileEntity))]
    private static class Window
    {
        /// <summary>
        /// Only a StationTE skips the vanilla setup; its data, fake block and block name are set
        /// directly. Other tile entities pass through untouched.
        /// </summary>
        static bool Prefix(XUiC_WorkstationWindowGroup __instance, TileEntityWorkstation __0)
        {
            if (!(__0 is StationTE te)) return true;
            __instance.WorkstationData = new XUiM_Workstation(te);
            __instance.workstationBlock = te.FakeBlock;
            __instance.Workstation = te.BlockName;
            return false;
        }
    }

    // Closing the window hands a mod-owned station back to the mod.
    [HarmonyPatch(typeof(XUiC_WorkstationWindowGroup), nameof(XUiC_WorkstationWindowGroup.OnClose))]
    private static class WindowClose
    {
        /// <summary>
        /// Only mod stations are handed back on close; vanilla stations are left alone.
        /// </summary>
        static void Postfix(XUiC_WorkstationWindowGroup __instance)
        {
            if (__instance.WorkstationData?.TileEntity is StationTE te) Stations.Closed(te);
        }
    }

    // A loaded vehicle draws its stations and yard; a failure is logged and
    // never breaks the load itself.
    [HarmonyPatch(typeof(EntityVehicle), nameof(EntityVehicle.PostInit))]
    private static class Loaded
    {
        /// <summary>
        /// Every module index is drawn, empty ones included, and then the whole yard.
        /// </summary>
        static void Postfix(EntityVehicle __instance)
        {
            try
            {
                var h = Stations.Of(__instance);
                if (h != null)
                    for (var i = 0; i < h.Modules.Length; i++) h.Draw(i);
                Yard.Of(__instance)?.DrawAll();
            }
            catch (Exception e)
            {
                LorviRia.Compat.GameLog.Error("[MobileWorkstations] " + __instance + ": its stations could not be loaded: " + e);
            }
        }
    }

    // Sun on the yard's working cells saves fuel: the amount drawn shrinks
    // by the solar share.
    [HarmonyPatch(typeof(VPFuelTank), nameof(VPFuelTank.HandleEvent))]
    private static class Sun
    {
        /// <summary>
        /// Only FuelRemove events change. With a share of 0.25, an amount of 2.0 drops to 1.5. A
        /// share of 1 or more leaves nothing to draw, so the vanilla handler is skipped and no fuel
        /// is removed.
        /// </summary>
        static bool Prefix(VPFuelTank __instance, VehiclePart.Event _event, ref float _amount)
        {
            if (_event != VehiclePart.Event.FuelRemove) return true;
            try
            {
                var f = Yard.SolarShare(__instance.vehicle?.entity);
                if (f <= 0f) return true;
                _amount *= 1f - f;
                return _amount > 0f;
            }
            catch (Exception) { return true; }
        }
    }

    // A spawn point the player owns on a yard still counts as there.
    [HarmonyPatch(typeof(EntityPlayerLocal), nameof(EntityPlayerLocal.CheckSpawnPointStillThere))]
    private static class BedStillThere
    {
        static void Postfix(EntityPlayerLocal __instance, ref bool __result)
        {
            // Only a spawn point vanilla has already rejected is checked again; one it accepts
            // stays as it is.
            if (__result) return;
            try
            {
                var sp = __instance.GetSpawnPoint();
                if (!sp.IsUndef() && Yard.OwnSpawn(__instance, sp.position, out _, out _)) __result = true;
            }
            catch (Exception) { }
        }
    }

    // A spawn point on a yard moves to the position and heading the yard reports.
    [HarmonyPatch(typeof(EntityPlayerLocal), nameof(EntityPlayerLocal.GetSpawnPoint))]
    private static class BedSpawn
    {
        static void Postfix(EntityPlayerLocal __instance, ref SpawnPosition __result)
        {
            try
            {
                // OwnSpawn supplies the new position and heading; an undefined spawn point is
                // never replaced.
                if (!__result.IsUndef() && Yard.OwnSpawn(__instance, __result.position, out var pos, out var heading))
                    __result = new SpawnPosition(pos, heading);
            }
            catch (Exception) { }
        }
    }

    // Respawn: once the player has spawned again, the yard settles the bed spawn.
    [HarmonyPatch(typeof(PlayerMoveController), nameof(PlayerMoveController.updateRespawn))]
    private static class BedRespawn
    {
        /// <summary>
        /// __state records that the player had not spawned before updateRespawn. The Postfix then
        /// only acts on the step from not spawned to spawned, so AfterRespawn runs once per
        /// respawn.
        /// </summary>
        static void Prefix(PlayerMoveController __instance, out bool __state)
        {
            __state = false;
            try
            {
                var p = GameManager.Instance?.World?.GetPrimaryPlayer();
                __state = p != null && !p.Spawned;
            }
            catch (Exception) { }
        }
        static void Postfix(bool __state)
        {
            if (!__state) return;
            try
            {
                var p = GameManager.Instance?.World?.GetPrimaryPlayer();
                if (p != null && p.Spawned) Yard.AfterRespawn(p);
            }
            catch (Exception e) { Log.Warning("[MobileWorkstations] bed respawn: " + e.Message); }
        }
    }

    // Drop entries pointing at a vehicle that left with this unload.
    [HarmonyPatch(typeof(EntityVehicle), nameof(EntityVehicle.OnEntityUnload))]
    private static class Unloaded
    {
        static void Postfix(EntityVehicle __instance)
        {
            // Both lookups drop the vehicle, so no cached host or yard outlives its entity.
            try { Stations.Forget(__instance); Yard.Forget(__instance); }
            catch (Exception e) { Log.Warning("[MobileWorkstations] unload: " + e.Message); }
        }
    }
}
