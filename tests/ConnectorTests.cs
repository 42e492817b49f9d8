using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Xunit;

namespace PTLConnector.Tests
{
    public class ConnectorTests
    {
        /// <summary>
        /// Connects to the device and sets up label 00000001 through InitLabel.
        /// </summary>
        private static async Task<Connector> Start(Device device)
        {
            Connector connector = new Connector(new PtlGateway("127.0.0.1", device.Port), LogLevel.Warning);
            Assert.Null(await connector.Connect());
            device.Accept();
            Assert.Null(connector.InitLabel(new List<PtlLabel> { new PtlLabel { Address = new byte[] { 0, 0, 0, 1 } } }));
            return connector;
        }

        [Fact]
        public async Task MaterialFrameRaisesJobCompleted()
        {
            using Device device = new Device();
            Connector connector = await Start(device);
            TaskCompletionSource<List<Job>> completed = new TaskCompletionSource<List<Job>>();
            connector.JobCompletedEvent += jobs => completed.TrySetResult(jobs);

            device.Send(Device.Jit(0x01, 0x02, 0x01, 0x2C));

            Job job = Assert.Single(await completed.Task.WaitAsync(TimeSpan.FromSeconds(5)));
            Assert.Equal(("00000001", 2, 300), (job.BaseLabelAddressStr, job.JobOrder, job.MaterialCount));
        }

        [Fact]
        public async Task ErrorFrameRaisesLabelError()
        {
            using Device device = new Device();
            Connector connector = await Start(device);
            TaskCompletionSource<List<PtlLabel>> failed = new TaskCompletionSource<List<PtlLabel>>();
            connector.LabelErrorEvent += labels => failed.TrySetResult(labels);

            device.Send(Device.Jit(0x0A, 0x05, 0x07));

            PtlLabel label = Assert.Single(await failed.Task.WaitAsync(TimeSpan.FromSeconds(5)));
            Assert.Equal("00000001", label.Name);
            Assert.Equal(new byte[] { 0x05, 0x07 }, label.ErrorCode);
        }

        [Fact]
        public async Task OnlyTheGoodFrameSurvivesJunkWrongTailAndSplit()
        {
            using Device device = new Device();
            Connector connector = await Start(device);
            TaskCompletionSource<List<Job>> completed = new TaskCompletionSource<List<Job>>();
            connector.JobCompletedEvent += jobs => completed.TrySetResult(jobs);
            byte[] wrongTail = Device.Jit(0x01, 9, 0, 1);
            wrongTail[wrongTail.Length - 1] = 0x00;
            byte[] good = Device.Jit(0x01, 3, 0, 1);

            device.Send(0x01, 0x02, 0x03);
            device.Send(wrongTail);
            device.Send(good[..6]);
            Thread.Sleep(200);
            device.Send(good[6..]);

            Assert.Equal(3, Assert.Single(await completed.Task.WaitAsync(TimeSpan.FromSeconds(5))).JobOrder);
        }
    }
}
