/*
 * Holds one list entry: its host and slot, the texts shown, and whether it is working.
 */
namespace MobileWorkstations
{
    public sealed class StationRow
    {
        public Host Host;
        public int Slot;
        public string Block = "";
        public string Name = "";
        public string Icon = "";
        public string Where = "";
        public string Status = "";
        public bool Working;
    }
}
