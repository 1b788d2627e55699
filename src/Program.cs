/*
 * Finds devices with a UDP search and sends one of them a request. Main reads the broadcast
 * address and port from the environment and passes them to RunAsync. RunAsync checks the arguments
 * and always broadcasts a search first. For search it prints every reply; otherwise it picks the
 * reply with the given MACAddr, whose DevID, LocalIP and settings the reboot, update and write
 * requests are built from. A device that does not answer the search therefore cannot be addressed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using NetConfigUDP.Command;
using Newtonsoft.Json;

namespace NetConfigUDP
{
    public static class Program
    {
        private const string Usage = "用法: NetConfigUDP search | write <MACAddr> <Name>=<Value> ... | reboot <MACAddr> | update <MACAddr> <MajorVersion> <MinorVersion>";

        // 每个命令至少需要的参数个数（含命令本身）
        private static readonly Dictionary<string, int> MinArgs = new Dictionary<string, int>
        {
            { "search", 1 }, { "write", 3 }, { "reboot", 2 }, { "update", 4 }
        };

        public static async Task<int> Main(string[] args)
        {
            var udpBroadcast = new UdpBroadcast
            {
                BroadcastAddress = IPAddress.Parse(Environment.GetEnvironmentVariable("NETCONFIG_BROADCAST") ?? "255.255.255.255")
            };
            // The same port serves both the search and the later request; a non-numeric
            // NETCONFIG_PORT makes int.Parse throw.
            var port = int.Parse(Environment.GetEnvironmentVariable("NETCONFIG_PORT") ?? "50000");
            return await RunAsync(udpBroadcast, port, args);
        }

        /// <summary>
        /// Runs one typed command: search lists the devices that answer; write, reboot and update
        /// first search and then send their request to the device with the given MACAddr. Returns
        /// the exit code.
        /// </summary>
        public static async Task<int> RunAsync(UdpBroadcast udpBroadcast, int port, string[] args)
        {
            int minArgs;
            // Unknown commands and short argument lists stop here, before anything is sent; for
            // example "update <MACAddr> 2" has 3 of the 4 arguments. Reboot and update ignore
            // extra arguments, while write treats each one as a setting.
            if (args.Length == 0 || !MinArgs.TryGetValue(args[0], out minArgs) || args.Length < minArgs)
            {
                Console.WriteLine(Usage);
                return 1;
            }

            var devices = await udpBroadcast.SendBroadcastAndReceiveAsync(JsonConvert.SerializeObject(new SearchCmd { Command = "search" }), port);
            if (args[0] == "search")
            {
                foreach (var d in devices)
                {
                    Console.WriteLine($"{d.DevID} {d.MACAddr} {d.DevType} {d.SoftVer} {d.LocalIP}:{d.LocalPort} {d.WorkMode}");
                }
                Console.WriteLine($"共找到 {devices.Count} 台设备");
                return 0;
            }

            // The match is exact and case-sensitive on the reply's MACAddr text, and the first
            // matching reply wins.
            var device = devices.FirstOrDefault(d => d.MACAddr == args[1]);
            if (device == null)
            {
                Console.WriteLine("未找到设备: " + args[1]);
                return 1;
            }

            if (args[0] == "reboot")
            {
                // This goes to the device's own LocalIP, not to the broadcast address, and the
                // exit code is 0 whether or not the device answers.
                await udpBroadcast.SendCommandToDevice(JsonConvert.SerializeObject(new rebootCmd { Command = "reboot", Ver = 1, DevId = device.DevID }), device.LocalIP, port);
                return 0;
            }

            if (args[0] == "update")
            {
                int major, minor;
                // Both versions must parse before anything is sent; TryParse also accepts negative
                // values such as -1.
                if (!int.TryParse(args[2], out major) || !int.TryParse(args[3], out minor))
                {
                    Console.WriteLine("版本号必须是整数");
                    return 1;
                }
                await udpBroadcast.SendCommandToDevice(JsonConvert.SerializeObject(new updateCmd { Command = "update", Ver = 1, DevId = device.DevID, MajorVersion = major, MinorVersion = minor }), device.LocalIP, port);
                return 0;
            }

            // 以设备当前配置为基础，再改写命令行给出的设置
            var write = JsonConvert.DeserializeObject<writeCmd>(JsonConvert.SerializeObject(device));
            foreach (var setting in args.Skip(2))
            {
                // The limit of 2 splits only at the first '=', so "Name=a=b" gives the value
                // "a=b"; a setting without '=' has one part and counts as unknown.
                var parts = setting.Split(new[] { '=' }, 2);
                // The lookup is case-sensitive, so "localport=4100" is unknown while
                // "LocalPort=4100" matches.
                var property = parts.Length == 2 ? typeof(writeCmd).GetProperty(parts[0]) : null;
                if (property == null)
                {
                    Console.WriteLine("未知的设置: " + setting);
                    return 1;
                }
                try
                {
                    // The text is converted to the property's type, so "LocalPort=abc" is a format
                    // error. Settings apply in order, a repeated name keeps its last value, and
                    // the first bad setting ends the run before the write is sent.
                    property.SetValue(write, Convert.ChangeType(parts[1], property.PropertyType));
                }
                catch (Exception ex) when (ex is FormatException || ex is OverflowException)
                {
                    Console.WriteLine("设置值格式错误: " + setting);
                    return 1;
                }
            }
            // These are set after the loop, so a Command or Ver given as a setting is overwritten.
            write.Command = "write";
            write.Ver = 1;

            var answered = await udpBroadcast.SendConfigToDevice(JsonConvert.SerializeObject(write), device.LocalIP, port);
            Console.WriteLine(answered ? "设备已响应" : "设备未响应");
            return answered ? 0 : 1;
        }
    }
}
