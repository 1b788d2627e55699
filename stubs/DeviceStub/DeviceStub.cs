// Stand-in for the serial-to-network device servers that NetConfigUDP configures, not their
// firmware: it keeps each device's settings in memory and answers the program's UDP requests on
// 127.0.0.1 only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DeviceStub
{
    public static class Stub
    {
        public static async Task Main(string[] args)
        {
            var port = int.Parse(Environment.GetEnvironmentVariable("NETCONFIG_PORT") ?? "50000");
            await RunAsync(args.Select(file => JObject.Parse(File.ReadAllText(file))).ToList(), port, Console.Out, CancellationToken.None);
        }

        /// <summary>
        /// Handles requests on 127.0.0.1:port until the token is cancelled, writing one line per
        /// request to log. Answering devices send their settings back to the sender.
        /// </summary>
        public static async Task RunAsync(List<JObject> devices, int port, TextWriter log, CancellationToken token)
        {
            using (var udpClient = new UdpClient(new IPEndPoint(IPAddress.Loopback, port)))
            {
                while (!token.IsCancellationRequested)
                {
                    UdpReceiveResult request;
                    try
                    {
                        request = await udpClient.ReceiveAsync(token);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }

                    var text = Encoding.UTF8.GetString(request.Buffer);
                    JObject json;
                    try
                    {
                        json = JObject.Parse(text);
                    }
                    catch (JsonReaderException)
                    {
                        log.WriteLine("ignored: " + text);
                        continue;
                    }

                    var command = (string)json["Command"];
                    IEnumerable<JObject> answering = Enumerable.Empty<JObject>();
                    if (command == "search")
                    {
                        answering = devices;
                        log.WriteLine($"search: {devices.Count} devices answer");
                    }
                    else if (command == "write")
                    {
                        answering = devices.Where(d => (string)d["MACAddr"] == (string)json["MACAddr"]).ToList();
                        foreach (var device in answering)
                        {
                            foreach (var field in json.Properties().Where(p => p.Name != "Command" && p.Name != "Ver"))
                            {
                                device[field.Name] = field.Value;
                            }
                            log.WriteLine($"write {device["DevID"]}: {text}");
                        }
                    }
                    else if (command == "reboot" || command == "update")
                    {
                        foreach (var device in devices.Where(d => (string)d["DevID"] == (string)json["DevId"]))
                        {
                            if (command == "update")
                            {
                                device["SoftVer"] = $"{json["MajorVersion"]}.{json["MinorVersion"]}";
                            }
                            log.WriteLine(command == "reboot" ? $"reboot {device["DevID"]}" : $"update {device["DevID"]} to SoftVer {device["SoftVer"]}");
                        }
                    }
                    else
                    {
                        log.WriteLine("ignored: " + text);
                    }

                    foreach (var device in answering)
                    {
                        var reply = Encoding.UTF8.GetBytes(device.ToString(Formatting.None));
                        await udpClient.SendAsync(reply, reply.Length, request.RemoteEndPoint);
                    }
                }
            }
        }
    }
}
