/*
 * Plain data holding Command and Ver plus a subset of DeviceConfiguration's settings, using the
 * same property names and types. Unlike DeviceConfiguration, it has no LocalIP, NetMask, Gateway,
 * heartbeat content or registration-package fields.
 */
namespace NetConfigUDP.Command
{
    public class writeCmd
    {
        public string Command { get; set; }
        public int Ver { get; set; }
        public string DevID { get; set; }
        public string MACAddr { get; set; }
        public string WorkMode { get; set; }
        public bool DHCP { get; set; }
        public int LocalPort { get; set; }
        public string DNS { get; set; }
        public string RemoteHost { get; set; }
        public int RemotePort { get; set; }
        public int Baud { get; set; }
        public int DataBit { get; set; }
        public int StopBit { get; set; }
        public string Parity { get; set; }
        public string Flowctrl { get; set; }
        public int ByteTimeout { get; set; }
        public bool SerialHeartBitEnable { get; set; }
        public int SerialIdleReboot { get; set; }
        public int NetIdleReboot { get; set; }
    }
}
