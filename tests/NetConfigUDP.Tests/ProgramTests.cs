/*
 * Tests Program.RunAsync and UdpBroadcast over loopback. Run starts the stub with the two sample
 * devices and runs the commands in turn, capturing each one's console output. It then stops the
 * stub and returns exit codes, outputs and the stub's log, so later commands in one Run see
 * changes made by earlier ones. Each test uses its own port. The last two tests do without the
 * stub: one answers the search by hand and one lets nobody answer.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DeviceStub;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NetConfigUDP.Tests
{
    /// <summary>
    /// The program's commands and the UDP rules they rest on, all on loopback: nothing is sent off
    /// this machine. One class, so that the tests that take over Console.Out never run side by side.
    /// </summary>
    public class ProgramTests
    {
        private const string Mac1 = "02:00:00:00:00:01";
        private static readonly UdpBroadcast Udp = new UdpBroadcast { BroadcastAddress = IPAddress.Loopback };

        /// <summary>
        /// Runs each command through Program.RunAsync against the two sample devices on port, and
        /// returns each exit code and console output, and the stand-in's log.
        /// </summary>
        private static async Task<(int[] Codes, string[] Outputs, string Log)> Run(int port, params string[] commands)
        {
            var log = new StringWriter();
            var devices = new[] { "device1.json", "device2.json" }
                .Select(file => JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, file)))).ToList();
            using (var cts = new CancellationTokenSource())
            {
                // This is not awaited, so the stub keeps listening while the commands run; it
                // binds its socket before its first await, so the port is taken by the time this
                // call returns.
                var stub = Stub.RunAsync(devices, port, log, cts.Token);
                var codes = new int[commands.Length];
                var outputs = new string[commands.Length];
                for (var i = 0; i < commands.Length; i++)
                {
                    var output = new StringWriter();
                    Console.SetOut(output);
                    // Splitting with RemoveEmptyEntries means a doubled space gives no empty
                    // argument.
                    codes[i] = await Program.RunAsync(Udp, port, commands[i].Split(' ', StringSplitOptions.RemoveEmptyEntries));
                    outputs[i] = output.ToString();
                }
                // Cancelling ends the stub's pending ReceiveAsync, which the stub catches and
                // returns from; awaiting it closes the socket and completes the log before it is
                // read.
                cts.Cancel();
                await stub;
                return (codes, outputs, log.ToString());
            }
        }

        [Fact]
        public async Task SearchListsBothSampleDevices()
        {
            var run = await Run(50101, "search");
            Assert.Equal(0, run.Codes[0]);
            Assert.Contains("DEV0001 " + Mac1, run.Outputs[0]);
            Assert.Contains("DEV0002 02:00:00:00:00:02", run.Outputs[0]);
        }

        [Fact]
        public async Task WriteIsAnsweredAndSeenInTheNextSearch()
        {
            // Both commands share one stub, so the search shows the LocalPort 4100 written by the
            // first command.
            var run = await Run(50102, $"write {Mac1} LocalPort=4100", "search");
            Assert.Equal(0, run.Codes[0]);
            Assert.Contains("DEV0001 " + Mac1 + " SerialServer-1 1.0 127.0.0.1:4100", run.Outputs[1]);
        }

        [Fact]
        public async Task RebootReachesTheDeviceWithItsDevID()
        {
            // The search after it is handled after the reboot, so the log holds the reboot by then.
            var run = await Run(50103, $"reboot {Mac1}", "search");
            Assert.Equal(0, run.Codes[0]);
            Assert.Contains("reboot DEV0001", run.Log);
        }

        [Fact]
        public async Task UpdateSetsTheSoftVerSeenInTheNextSearch()
        {
            // The stub stores versions 2 and 1 as SoftVer "2.1".
            var run = await Run(50104, $"update {Mac1} 2 1", "search");
            Assert.Equal(0, run.Codes[0]);
            Assert.Contains("DEV0001 " + Mac1 + " SerialServer-1 2.1", run.Outputs[1]);
        }

        [Theory]
        [InlineData("write 02:00:00:00:00:09 LocalPort=4100")]
        [InlineData("write " + Mac1 + " NoSuchSetting=1")]
        [InlineData("update " + Mac1 + " 2")]
        public async Task FaultyCommandEndsWithExitCode1AndSendsNothing(string command)
        {
            // The cases fail on an unknown MACAddr, an unknown setting name and a short update;
            // the log may hold search lines but no write, reboot or update.
            var run = await Run(50105, command, "search");
            Assert.Equal(1, run.Codes[0]);
            Assert.DoesNotMatch("write|reboot|update", run.Log);
        }

        [Fact]
        public async Task SearchSkipsNullNonJsonAndRepeatedMacReplies()
        {
            using (var responder = new UdpClient(new IPEndPoint(IPAddress.Loopback, 50106)))
            {
                // This is not awaited yet, so the search is in flight and the responder can
                // receive it and learn which endpoint to answer.
                var search = Udp.SendBroadcastAndReceiveAsync("{\"Command\":\"search\"}", 50106);
                var request = await responder.ReceiveAsync();
                foreach (var reply in new[] { "null", "not json", "{\"MACAddr\":\"A\",\"DevID\":\"1\"}", "{\"MACAddr\":\"A\",\"DevID\":\"2\"}", "{\"MACAddr\":\"B\",\"DevID\":\"3\"}" })
                {
                    var bytes = Encoding.UTF8.GetBytes(reply);
                    await responder.SendAsync(bytes, bytes.Length, request.RemoteEndPoint);
                }
                // "null" and "not json" are dropped, and of the two replies with MACAddr A only
                // the first (DevID 1) is kept, in arrival order.
                Assert.Equal(new[] { "1", "3" }, (await search).Select(d => d.DevID));
            }
        }

        [Fact]
        public async Task NobodyAnsweringGivesAnEmptySearchAndAnUnansweredConfig()
        {
            // No socket is bound on 50107, so nothing answers: the search should give an empty
            // list and the config send should give false.
            Assert.Empty(await Udp.SendBroadcastAndReceiveAsync("{\"Command\":\"search\"}", 50107, 200));
            Assert.False(await Udp.SendConfigToDevice("{\"Command\":\"write\"}", "127.0.0.1", 50107, 200));
        }
    }
}
