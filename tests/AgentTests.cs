/*
 * Drives one Agent, started by the shared Device fixture against a loopback listener. The tests
 * check the exact bytes the Agent sends and the events its Connector raises for frames the device
 * writes back. The fixture lives for the whole class, so the socket stream and every handler added
 * by earlier tests stay attached. Each test therefore reads only the frame it caused and completes
 * its TaskCompletionSource with TrySetResult, which ignores later raises.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Microsoft.Extensions.Logging;
using Xunit;

namespace PTLConnector.Tests
{
    /// <summary>
    /// Runs against one started Agent; every command costs 3.1 s, so each test sends at most one.
    /// </summary>
    public class AgentTests : IClassFixture<Device>
    {
        private readonly Device _device;

        public AgentTests(Device device)
        {
            _device = device;
        }

        private static byte[] Hex(string bytes)
        {
            return Convert.FromHexString(bytes.Replace(" ", ""));
        }

        [Fact]
        public void StartSendsTheInitFrameWithTheLabelAddresses()
        {
            Assert.Equal(Hex("AA 00 10 7F 00 00 01 01 02 00 00 00 01 00 00 00 02 55"), _device.InitFrame);
        }

        /// <summary>
        /// In the expected frames, job 2 with count 300 shows as 02 01 2C. The text "12AB" shows as
        /// 01 02 0A 0B, padded with two 13 bytes to six. Blinking shows as status 02 after light 01
        /// of label 00000002.
        /// </summary>
        [Theory]
        [InlineData("add_job", "{\"label\": \"00000001\", \"jobs\": [{\"job\": 2, \"count\": 300}]}", "AA 00 11 7F 00 00 01 03 01 00 00 00 01 03 01 02 01 2C 55")]
        [InlineData("add_display", "{\"label\": \"00000001\", \"displays\": [{\"page\": 1, \"text\": \"12AB\"}]}", "AA 00 15 7F 00 00 01 03 01 00 00 00 01 07 03 01 01 02 0A 0B 13 13 55")]
        [InlineData("turn_on_alarm", "{\"label\": \"00000001\"}", "AA 00 10 7F 00 00 01 09 01 00 00 00 01 02 00 00 01 55")]
        [InlineData("blink_leds", "{\"label\": \"00000002\", \"leds\": [1]}", "AA 00 10 7F 00 00 01 08 01 00 00 00 02 02 00 01 02 55")]
        public void ActionSendsItsFrame(string action, string parameters, string frame)
        {
            Assert.Null(_device.Agent.Execute(action, JsonParser.Default.Parse<Struct>(parameters)));

            Assert.Equal(Hex(frame), _device.ReadFrame());
        }

        [Fact]
        public void UnknownActionGivesAnError()
        {
            Struct parameters = JsonParser.Default.Parse<Struct>("{\"label\": \"00000001\"}");

            // A never-started Agent works here because the unknown-action branch never touches
            // Connector. The returned message names the action.
            Assert.Contains("dance", new Agent().Execute("dance", parameters).Message);
        }

        [Fact]
        public async Task StartStopsAtValidatorAndAtConnect()
        {
            Assert.Same(Defaults.ErrPortKeyNotFound, await new Agent().Start(Device.Config("{\"address\": \"127.0.0.1\", \"labels\": []}"), LogLevel.Warning));

            // Starting and then stopping a listener on port 0 yields a port with nothing
            // listening, so Start passes the validator and fails at Connect.
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            Assert.NotNull(await new Agent().Start(Device.Config(port), LogLevel.Warning));
        }

        [Fact]
        public async Task MaterialFrameRaisesJobCompleted()
        {
            TaskCompletionSource<List<Job>> completed = new TaskCompletionSource<List<Job>>();
            _device.Agent.Connector.JobCompletedEvent += jobs => completed.TrySetResult(jobs);

            // Info code 01 carries order 02 and count bytes 01 2C, high byte first, which means
            // order 2 and count 300 for label 00000001.
            _device.Send(Device.Jit(0x01, 0x02, 0x01, 0x2C));

            Job job = Assert.Single(await completed.Task.WaitAsync(TimeSpan.FromSeconds(5)));
            Assert.Equal(("00000001", 2, 300), (job.BaseLabelAddressStr, job.JobOrder, job.MaterialCount));
        }

        [Fact]
        public async Task ErrorFrameRaisesLabelError()
        {
            TaskCompletionSource<List<PtlLabel>> failed = new TaskCompletionSource<List<PtlLabel>>();
            _device.Agent.Connector.LabelErrorEvent += labels => failed.TrySetResult(labels);

            _device.Send(Device.Jit(0x0A, 0x05, 0x07));

            PtlLabel label = Assert.Single(await failed.Task.WaitAsync(TimeSpan.FromSeconds(5)));
            Assert.Equal("00000001", label.Name);
            Assert.Equal(new byte[] { 0x05, 0x07 }, label.ErrorCode);
        }

        [Fact]
        public async Task OnlyTheGoodFrameSurvivesJunkZeroLengthWrongTailAndSplit()
        {
            TaskCompletionSource<List<Job>> completed = new TaskCompletionSource<List<Job>>();
            _device.Agent.Connector.JobCompletedEvent += jobs => completed.TrySetResult(jobs);
            // The wrong-tail frame carries order 9, so if the connector accepted it, the first
            // event would not have order 3.
            byte[] wrongTail = Device.Jit(0x01, 9, 0, 1);
            wrongTail[wrongTail.Length - 1] = 0x00;
            byte[] good = Device.Jit(0x01, 3, 0, 1);

            _device.Send(0x01, 0x02, 0x03, 0xAA, 0x00, 0x00);
            _device.Send(wrongTail);
            // The good frame arrives in two writes 200 ms apart, so the test passes only if the
            // connector joins a frame split across reads.
            _device.Send(good[..6]);
            Thread.Sleep(200);
            _device.Send(good[6..]);

            Assert.Equal(3, Assert.Single(await completed.Task.WaitAsync(TimeSpan.FromSeconds(5))).JobOrder);
        }
    }
}
