/*
 * Drives the numbered station window. It gathers its Row children once, pulls the rows for the
 * vehicle in StationList.Riding, and shows nine per page numbered 1 to 9. It refreshes every
 * second, closes itself when the player leaves or the vehicle dies, and picks a station from a
 * click or a number key. Hovering a row moves the Pinpoint box onto that station's spot, and
 * closing hides it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MobileWorkstations
{
    public class XUiC_MwsStationList : XUiController
    {
        public IList<StationRow> Data
        {
            get
            {
                return this.data;
            }
        }

        public IList<Row> Rows
        {
            get
            {
                return this.rows;
            }
        }

        public override void Init()
        {
            base.Init();
            // Rows are found depth first, so their order in the layout is their numbering order.
            Collect(this);
            var _body = GetChildById("rows");
            if (_body != null)
                _body.OnScroll += (_s, _d) => Page(_d > 0 ? -1 : 1);
        }

        private void Collect(XUiController _c)
        {
            foreach (var _child in _c.Children)
            {
                var _row = _child as Row;
                if (_row != null)
                    rows.Add(_row);
                else
                    Collect(_child);
            }
        }

        public override void OnOpen()
        {
            base.OnOpen();
            Current = this;
            // Each opening starts on the first page and drops hover flags left from the last time,
            // so no stale highlight shows.
            page = 0;
            foreach (var _row in rows)
                _row.ForgetHover();
            Refresh();
        }

        public override void OnClose()
        {
            Pinpoint.Hide();
            // Cleared only when it still points at this window, so a different window's value is
            // not wiped.
            if (Current == this)
                Current = null;
            base.OnClose();
        }

        /// <summary>Rows on one page.</summary>
        private const int PerPage = 9;

        private void Page(int _step)
        {
            // The page count rounds up and is at least 1. Twenty rows give (20 + 8) / 9 = 3 pages,
            // 0 to 2; no rows give one empty page.
            var _pages = Mathf.Max(1, (data.Count + PerPage - 1) / PerPage);
            var _was = page;
            page = Mathf.Clamp(page + _step, 0, _pages - 1);
            if (page != _was)
                Fill();
        }

        public void Refresh()
        {
            data = StationRows.OfGroup(StationList.Riding);
            // If the list shrank and left the current page empty, go back to the first page.
            if (page * PerPage >= data.Count)
                page = 0;
            Fill();
            nextRefresh = Time.time + 1f;
        }

        private void Fill()
        {
            for (var _i = 0; _i < rows.Count; _i++)
            {
                var _index = page * PerPage + _i;
                // The number is the position on the page, 1 to 9, matching the number keys. Rows
                // beyond nine are always cleared.
                if (_index < data.Count && _i < PerPage)
                    rows[_i].Set(data[_index], _i + 1);
                else
                    rows[_i].Clear();
            }

            // A hovered row may now hold a different station, so the box is moved or hidden to
            // match.
            var _hovered = rows.Find(r => r.IsHovered);
            if (_hovered?.Item != null)
                Pinpoint.Show(_hovered.Item.Host, _hovered.Item.Slot);
            else
                Pinpoint.Hide();
            IsDirty = true;
        }

        public override void Update(float _dt)
        {
            base.Update(_dt);
            var _p = xui?.playerUI?.entityPlayer;
            var _v = StationList.Riding;
            // Closes when the player is gone, the vehicle is gone or dead, or the player has got
            // off it.
            if (_p == null || _v == null || _v.IsDead() || _p.AttachedToEntity != _v)
            {
                xui?.playerUI?.windowManager.Close(StationList.ID);
                return;
            }

            for (var _i = 0; _i < PerPage; _i++)
                if (Input.GetKeyDown((KeyCode)((int)KeyCode.Alpha1 + _i)) || Input.GetKeyDown((KeyCode)((int)KeyCode.Keypad1 + _i)))
                {
                    var _index = page * PerPage + _i;
                    if (_index < data.Count)
                        StationList.Pick(data[_index].Host, data[_index].Slot);
                    return;
                }

            // Refreshes once a second so status and contents stay current while the window is
            // open.
            if (Time.time >= nextRefresh)
                Refresh();
            if (IsDirty)
            {
                IsDirty = false;
                RefreshBindings();
            }
        }

        public override bool GetBindingValueInternal(ref string _value, string _bindingName)
        {
            switch (_bindingName)
            {
                case "title":
                    // The localized title is a format string that takes the vehicle name as {0}.
                    _value = string.Format(Localization.Get("mwsListTitle"), StationList.VehicleName(StationList.Riding));
                    return true;
                case "hint":
                    _value = Localization.Get("mwsListHint");
                    return true;
            }
            return base.GetBindingValueInternal(ref _value, _bindingName);
        }

        /// <summary>One numbered line.</summary>
        public class Row : XUiController
        {
            public StationRow Item;
            private int number;
            private bool hovered;

            [XuiXmlBinding("hasentry")]
            private bool BindingHasEntry()
            {
                return this.Item != null;
            }

            [XuiXmlBinding("isselected")]
            private bool BindingSelected()
            {
                // Never selected; rows show hover only.
                return false;
            }

            [XuiXmlBinding("hovered")]
            private bool BindingHovered()
            {
                return this.hovered;
            }

            [XuiXmlBinding("num")]
            private string BindingNum()
            {
                return this.Item == null ? "" : this.number.ToString();
            }

            [XuiXmlBinding("icon")]
            private string BindingIcon()
            {
                return this.Item?.Icon ?? "";
            }

            [XuiXmlBinding("name")]
            private string BindingName()
            {
                return this.Item?.Name ?? "";
            }

            [XuiXmlBinding("where")]
            private string BindingWhere()
            {
                return this.Item?.Where ?? "";
            }

            [XuiXmlBinding("status")]
            private string BindingStatus()
            {
                return this.Item?.Status ?? "";
            }

            /// <summary>Amber while working, grey otherwise.</summary>
            [XuiXmlBinding("statuscolor")]
            private string BindingStatusColor()
            {
                // Colours are R,G,B,A strings with values from 0 to 255.
                return this.Item == null || !this.Item.Working ? "170,170,170,255" : "240,165,60,255";
            }

            public void Set(StationRow _item, int _number)
            {
                this.Item = _item;
                this.number = _number;
                // Set shows the row and Clear hides it, so only rows with an entry are visible.
                if (this.ViewComponent != null)
                    this.ViewComponent.Enabled = true;
                IsDirty = true;
            }

            public void Clear()
            {
                this.Item = null;
                // Hover is dropped along with the entry, so Fill never treats an empty row as
                // hovered.
                this.hovered = false;
                if (this.ViewComponent != null)
                    this.ViewComponent.Enabled = false;
                IsDirty = true;
            }

            public override void Init()
            {
                base.Init();
                if (this.ViewComponent != null)
                    this.ViewComponent.Enabled = this.Item != null;
            }

            public bool IsHovered
            {
                get
                {
                    return this.hovered;
                }
            }

            public void ForgetHover()
            {
                this.hovered = false;
                IsDirty = true;
            }

            public override void OnHovered(bool _isOver)
            {
                this.hovered = _isOver;
                IsDirty = true;
                // Entering an empty row hides the box as well.
                if (_isOver && this.Item != null)
                    Pinpoint.Show(this.Item.Host, this.Item.Slot);
                else
                    Pinpoint.Hide();
                base.OnHovered(_isOver);
            }

            public override void Update(float _dt)
            {
                base.Update(_dt);
                // Bindings are refreshed only after something has changed.
                if (!IsDirty)
                    return;
                IsDirty = false;
                RefreshBindings();
            }

            [XuiBindEvent("OnPress")]
            private void Event_OnPress(XUiController _sender, int _mouseButton)
            {
                // Presses on an empty row are ignored.
                if (this.Item != null)
                    StationList.Pick(this.Item.Host, this.Item.Slot);
            }
        }

        private readonly List<Row> rows = new List<Row>();
        private List<StationRow> data = new List<StationRow>();
        private int page;
        private float nextRefresh;

        /// <summary>
        /// Set by OnOpen and cleared by OnClose of the same window.
        /// </summary>
        public static XUiC_MwsStationList Current;
    }
}
