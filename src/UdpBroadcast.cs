/*
 * Finds and configures devices over UDP broadcast, with every request going to BroadcastAddress.
 * SendBroadcastAndReceiveAsync sends one JSON request and then gathers JSON replies into
 * DeviceConfiguration objects until a timeout, using WithCancellation to stop waiting on a pending
 * receive. SendConfigToDevice broadcasts a payload and waits for a single reply, while
 * SendCommandToDevice only sends. Each call opens and disposes its own UdpClient, so the methods
 * share no socket state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace NetConfigUDP
{
    public class UdpBroadcast
    {
        private const int BufferSize = 1024;

        /// <summary>
        /// Where every request is sent. The devices listen on the broadcast address by default.
        /// </summary>
        public IPAddress BroadcastAddress { get; set; } = IPAddress.Broadcast;

        /// <summary>
        /// Replies are read only within receiveTimeout milliseconds after the send, so with the
        /// default 1000 a reply arriving at 1200 ms is missed. Devices are returned in arrival
        /// order.
        /// </summary>
        public async Task<List<DeviceConfiguration>> SendBroadcastAndReceiveAsync(string jsonData, int broadcastPort, int receiveTimeout = 1000)
        {
            var devices = new List<DeviceConfiguration>();

            using (var udpClient = new UdpClient())
            {
                try
                {
                    // Options are set before the Bind below so that they apply to it. Broadcast is
                    // what permits sending to a broadcast address.
                    udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);

                    var localIPs = GetLocalIPAddresses();
                    // Binding to the first local IPv4 address picks the interface the broadcast
                    // leaves through. Port 0 lets the system choose a free port, and replies come
                    // back to that port.
                    if (localIPs.Any())
                    {
                        udpClient.Client.Bind(new IPEndPoint(localIPs.First(), 0));
                    }
                    else
                    {
                        udpClient.Client.Bind(new IPEndPoint(IPAddress.Any, 0));
                    }

                    udpClient.EnableBroadcast = true;

                    Console.WriteLine($"本地IP: {(localIPs.Any() ? localIPs.First() : IPAddress.Any)}, 发送的Json数据: {jsonData}");

                    var sendBytes = Encoding.UTF8.GetBytes(jsonData);
                    var broadcastEndpoint = new IPEndPoint(BroadcastAddress, broadcastPort);

                    await udpClient.SendAsync(sendBytes, sendBytes.Length, broadcastEndpoint);

                    // The timer starts only after the send, so the whole listening window is
                    // receiveTimeout milliseconds.
                    var cts = new CancellationTokenSource(receiveTimeout);
                    try
                    {
                        while (!cts.Token.IsCancellationRequested)
                        {
                            try
                            {
                                // When the token fires, WithCancellation throws
                                // OperationCanceledException and the loop ends. The receive itself
                                // stays pending until the using block disposes the client.
                                var receiveResult = await udpClient.ReceiveAsync().WithCancellation(cts.Token);
                                var receivedData = Encoding.UTF8.GetString(receiveResult.Buffer);
                                var deviceConfig = JsonConvert.DeserializeObject<DeviceConfiguration>(receivedData);
                                Console.WriteLine("接收到的Json数据: " + receivedData);

                                // A reply that deserializes to null, or that repeats an earlier
                                // MACAddr, is dropped, so a device that answers twice appears
                                // once.
                                if (deviceConfig != null && !devices.Any(d => d.MACAddr == deviceConfig.MACAddr))
                                {
                                    devices.Add(deviceConfig);
                                }
                            }
                            catch (OperationCanceledException)
                            {
                                // 操作被取消，退出循环
                                break;
                            }
                            catch (Exception ex)
                            {
                                // Malformed JSON is logged and skipped, and listening continues
                                // until the timeout.
                                Console.WriteLine("接收数据出错: " + ex.Message);
                            }
                        }
                    }
                    finally
                    {
                        cts.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("广播搜索设备出错: " + ex.Message);
                    throw;
                }
            }

            return devices;
        }

        /// <summary>
        /// Returns IPv4 non-loopback unicast addresses of interfaces that are up and are Ethernet
        /// or Wi-Fi, in the order the system lists them. The list may be empty.
        /// </summary>
        private List<IPAddress> GetLocalIPAddresses()
        {
            var localIPs = new List<IPAddress>();
            var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (var networkInterface in networkInterfaces)
            {
                if (networkInterface.OperationalStatus == OperationalStatus.Up &&
                    (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
                     networkInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211))
                {
                    var ipProperties = networkInterface.GetIPProperties();
                    foreach (var address in ipProperties.UnicastAddresses)
                    {
                        if (address.Address.AddressFamily == AddressFamily.InterNetwork &&
                            !IPAddress.IsLoopback(address.Address))
                        {
                            localIPs.Add(address.Address);
                        }
                    }
                }
            }
            return localIPs;
        }

        /// <summary>
        /// Returns true when the first datagram from any sender arrives within receiveTimeout
        /// milliseconds and parses to a non-null DeviceConfiguration.
        /// </summary>
        public async Task<bool> SendConfigToDevice(string jsonData, string deviceIP, int port, int receiveTimeout = 2000)
        {
            using (var udpClient = new UdpClient())
            {
                try
                {
                    // 启用广播
                    udpClient.EnableBroadcast = true;
                    Console.WriteLine("发送的Json数据: " + jsonData);

                    // 广播发送配置数据
                    var sendBytes = Encoding.UTF8.GetBytes(jsonData);
                    var broadcastEndpoint = new IPEndPoint(BroadcastAddress, port);
                    // The client was not bound beforehand, so this send binds it to a
                    // system-chosen port, which is where Receive below listens.
                    await udpClient.SendAsync(sendBytes, sendBytes.Length, broadcastEndpoint);

                    // 设置接收超时
                    udpClient.Client.ReceiveTimeout = receiveTimeout;

                    // 接收设备的响应
                    var remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
                    // This blocks the thread rather than awaiting, and throws SocketException with
                    // TimedOut once ReceiveTimeout passes without data.
                    var receiveBytes = udpClient.Receive(ref remoteEndPoint);
                    var receivedData = Encoding.UTF8.GetString(receiveBytes);

                    // 尝试将接收到的数据反序列化为设备配置
                    var response = JsonConvert.DeserializeObject<DeviceConfiguration>(receivedData);
                    Console.WriteLine("接收到的Json数据: " + receivedData);

                    // 根据设备的响应返回结果
                    return response != null;
                }
                catch (SocketException ex)
                {
                    // 检查错误是否是接收超时，并返回相应的结果
                    if (ex.SocketErrorCode == SocketError.TimedOut)
                    {
                        return false;
                    }
                    // Other socket errors propagate, and JSON parse errors, which are not caught
                    // here, reach the caller too.
                    throw;
                }
            }
        }

        /// <summary>
        /// Completes as soon as the send does, without waiting for any reply.
        /// </summary>
        public async Task SendCommandToDevice(string jsonData, string deviceIP, int port)
        {
            using (var udpClient = new UdpClient())
            {
                // 启用广播
                udpClient.EnableBroadcast = true;
                Console.WriteLine("发送的Json数据: " + jsonData);

                // 广播发送命令数据
                var sendBytes = Encoding.UTF8.GetBytes(jsonData);
                var broadcastEndpoint = new IPEndPoint(BroadcastAddress, port);
                await udpClient.SendAsync(sendBytes, sendBytes.Length, broadcastEndpoint);
            }
        }
    }

    public static class TaskExtensions
    {
        /// <summary>
        /// Stops the caller's wait when cancellationToken fires, while the task itself keeps
        /// running.
        /// </summary>
        public static async Task<T> WithCancellation<T>(this Task<T> task, CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<bool>();
            // Cancelling the token completes tcs. Disposing the registration on leaving the block
            // keeps the callback from running afterward.
            using (cancellationToken.Register(s => ((TaskCompletionSource<bool>)s).TrySetResult(true), tcs))
            {
                if (task != await Task.WhenAny(task, tcs.Task))
                    throw new OperationCanceledException(cancellationToken);
            }
            // Awaiting the finished task returns its result or rethrows its own exception.
            return await task;
        }
    }
}
