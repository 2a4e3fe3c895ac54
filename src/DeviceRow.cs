/*
 * Holds one listed USB device: its name and identity, its bus id and status, the host and TCP port
 * serving it, and its attach flag.
 */
namespace UsbFriends
{
    internal sealed class DeviceRow
    {
        public string Name { get; set; }
        public string BusId { get; set; }
        public string Identity { get; set; }
        public string Detail { get; set; }
        public string Status { get; set; }
        public string Host { get; set; }
        public int TcpPort { get; set; }
        public string UsbId { get; set; }
        public bool CanAttach { get; set; }
    }
}
