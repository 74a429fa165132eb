/*
 * Reads the yard spots a vehicle declares under its "workstations" properties and saves and loads
 * each spot's state. YardSpec.For parses those properties once per vehicle name and returns the
 * cached result afterwards, including null for vehicles that declare no spots. Each YardSpot
 * carries its kind, position, yaw and kind-dependent extras. YardModule holds one spot's live
 * state: Save writes only the item, crop, ready time, cells, owner and two flags, and Load reads
 * the same back without touching the anchor, model, solid or other runtime fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace MobileWorkstations
{
    // One spot on a vehicle where a yard workstation stands.
    public sealed class YardSpot
    {
        public YardKind Kind;
        public Vector3 At;
        public Vector3 Spawn;
        public float Yaw;
        public float SpawnYaw;
        /// <summary>
        /// The box keeps this default unless the spot's line has enough numbers: six for a bed,
        /// seven for a dew spot, eight for the other kinds.
        /// </summary>
        public Vector3 Box = new Vector3(0.5f, 0.5f, 1f);
        /// <summary>
        /// Scale is read only for plot and solar spots, so beds and dew spots always keep 1.
        /// </summary>
        public float Scale = 1f;
        public string Show = "";
    }

    // What stands on a yard spot.
    public enum YardKind { Plot, Solar, Bed, Dew }

    // The yard spots a vehicle declares in its "workstations" properties, cached by vehicle name.
    public sealed class YardSpec
    {
        public YardSpot[] Spots = new YardSpot[0];
        public float SolarNeed = 150f;

        /// <summary>
        /// The cache is keyed by vehicle name, so every vehicle with one name shares the spec
        /// parsed first, and a null entry records that the name declared no spots.
        /// </summary>
        private static readonly Dictionary<string, YardSpec> cache = new Dictionary<string, YardSpec>();

        public static YardSpec For(EntityVehicle _v)
        {
            Vehicle vehicle = _v != null ? _v.GetVehicle() : null;
            if (vehicle == null)
            {
                return null;
            }
            string name = vehicle.GetName();
            if (cache.TryGetValue(name, out YardSpec spec))
            {
                return spec;
            }
            DynamicProperties props = vehicle.Properties;
            List<YardSpot> spots = new List<YardSpot>();
            (string, YardKind)[] kinds =
            {
                ("plot", YardKind.Plot),
                ("solar", YardKind.Solar),
                ("bed", YardKind.Bed),
                ("dew", YardKind.Dew)
            };
            // Spots are listed kind by kind, with all plots before solar, bed and dew spots, and
            // by index within each kind.
            foreach ((string prefix, YardKind kind) in kinds)
            {
                // Indexes run from 0 up to 63 and stop at the first missing key, so keys plot0,
                // plot1 and plot3 give only two plots; a line with fewer than three numbers is
                // skipped without ending the series.
                for (int n = 0; n < 64 && props != null; n++)
                {
                    if (!props.TryGetValue("workstations", prefix + n.ToString(), out string value))
                    {
                        break;
                    }
                    string options = "";
                    // Anything after the first '|' is a list of options split on spaces or tabs,
                    // and only show= is read.
                    int bar = value.IndexOf('|');
                    if (bar >= 0)
                    {
                        options = value.Substring(bar + 1);
                        value = value.Substring(0, bar);
                    }
                    // For "1,0.5,-2,90,0.8|show=crop" on a plot, the spot is at (1,0.5,-2) with
                    // yaw 90, scale 0.8, the default box and Show "crop".
                    float[] f = Floats(value);
                    if (f.Length < 3)
                    {
                        continue;
                    }
                    YardSpot spot = new YardSpot { Kind = kind, At = new Vector3(f[0], f[1], f[2]) };
                    if (kind == YardKind.Bed)
                    {
                        // x,y,z, box, spawn point, spawn yaw
                        if (f.Length >= 6)
                        {
                            spot.Box = new Vector3(f[3], f[4], f[5]);
                        }
                        if (f.Length >= 9)
                        {
                            spot.Spawn = new Vector3(f[6], f[7], f[8]);
                        }
                        if (f.Length >= 10)
                        {
                            spot.SpawnYaw = f[9];
                        }
                    }
                    else if (kind == YardKind.Dew)
                    {
                        // x,y,z, yaw, box
                        if (f.Length >= 4)
                        {
                            spot.Yaw = f[3];
                        }
                        if (f.Length >= 7)
                        {
                            spot.Box = new Vector3(f[4], f[5], f[6]);
                        }
                    }
                    else
                    {
                        // x,y,z, yaw, scale, box
                        if (f.Length >= 4)
                        {
                            spot.Yaw = f[3];
                        }
                        if (f.Length >= 5)
                        {
                            spot.Scale = f[4];
                        }
                        if (f.Length >= 8)
                        {
                            spot.Box = new Vector3(f[5], f[6], f[7]);
                        }
                    }
                    foreach (string option in options.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (option.StartsWith("show="))
                        {
                            spot.Show = option.Substring(5);
                        }
                    }
                    spots.Add(spot);
                }
            }
            spec = null;
            // props cannot be null here, since spots are only found when it exists; the solar need
            // stays at 150 unless a positive number is given.
            if (spots.Count > 0)
            {
                spec = new YardSpec { Spots = spots.ToArray() };
                if (props.TryGetValue("workstations", "solarNeed", out string need)
                    && float.TryParse(need, NumberStyles.Float, CultureInfo.InvariantCulture, out float solarNeed)
                    && solarNeed > 0f)
                {
                    spec.SolarNeed = solarNeed;
                }
                Log.Out("[MobileWorkstations] " + name + ": " + spots.Count.ToString() + " plot, solar and bed spots");
            }
            // Null is cached too, so later calls for a vehicle without spots return at once.
            cache[name] = spec;
            return spec;
        }

        private static float[] Floats(string _s)
        {
            List<float> values = new List<float>();
            foreach (string part in _s.Split(','))
            {
                // Parts that don't parse as invariant-culture floats are dropped rather than kept
                // as zero, so "1,x,2,3" gives [1,2,3] and later numbers move up a place.
                if (float.TryParse(part.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                {
                    values.Add(v);
                }
            }
            return values.ToArray();
        }
    }

    // The state of one yard spot, saved as a '|'-separated line.
    public sealed class YardModule
    {
        public ulong ReadyAt;
        public bool Spawn;
        public DewTE Dew;
        public bool DewFull;
        public bool DewHostOpen;
        public bool DewOpenHere;
        public float NextSave;
        public Transform Anchor;
        public Transform Model;
        public GameObject Solid;
        public string Item = "";
        public string Crop = "";
        public List<int> Cells = new List<int>();
        public string Owner = "";
        public Vector3i LastSet = new Vector3i(0, int.MaxValue, 0);
        public Vector3i LastSent = new Vector3i(0, int.MaxValue, 0);
        public int DewBy = -1;
        public string Drawn = "\u0001";

        public string Save()
        {
            List<string> cells = new List<string>();
            foreach (int c in Cells)
            {
                cells.Add(c.ToString(CultureInfo.InvariantCulture));
            }
            // Writes seven fields: item, crop, ready time, comma-joined cells, owner, dew-full
            // flag and spawn flag, with the flags as "1" or empty; Item "x", ReadyAt 1200, Cells
            // [3,5] and DewFull set, with the rest empty, gives "x||1200|3,5||1|".
            return Item + "|" + Crop + "|" + ReadyAt.ToString(CultureInfo.InvariantCulture) + "|" + string.Join(",", cells.ToArray()) + "|" + Owner + "|" + (DewFull ? "1" : "") + "|" + (Spawn ? "1" : "");
        }

        public void Load(string _s)
        {
            // Missing trailing fields fall back to empty, zero or false, so a shorter line or a
            // null still loads.
            string[] parts = (_s ?? "").Split('|');
            Item = parts.Length != 0 ? parts[0] : "";
            Crop = parts.Length > 1 ? parts[1] : "";
            ReadyAt = parts.Length > 2 && ulong.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out ulong ready) ? ready : 0UL;
            Cells.Clear();
            if (parts.Length > 3)
            {
                // An empty cells field splits into one empty string, which fails to parse and
                // leaves Cells empty; any other entry that doesn't parse is skipped as well.
                foreach (string cell in parts[3].Split(','))
                {
                    if (int.TryParse(cell, NumberStyles.Integer, CultureInfo.InvariantCulture, out int c))
                    {
                        Cells.Add(c);
                    }
                }
            }
            Owner = parts.Length > 4 ? parts[4] : "";
            // Only an exact "1" sets a flag, which matches what Save writes.
            DewFull = parts.Length > 5 && parts[5] == "1";
            Spawn = parts.Length > 6 && parts[6] == "1";
        }
    }
}
