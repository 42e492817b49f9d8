using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using common_agent;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Microsoft.Extensions.Logging;
using Xunit;

namespace PTLConnector.Tests
{
    /// <summary>
    /// The PTL gateway device of the tests: a TcpListener on 127.0.0.1, port 0, that an Agent is
    /// started against with labels 00000001 and 00000002; InitFrame is the first frame it got.
    /// </summary>
    public sealed class Device : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly TcpClient _client;

        public Device()
        {
            _listener.Start();
            int port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            Task<Errors> start = Agent.Start(Config(port), LogLevel.Warning);
            _client = _listener.AcceptTcpClient();
            _client.ReceiveTimeout = 10000;
            Assert.Null(start.Result);
            InitFrame = ReadFrame();
        }

        public Agent Agent { get; } = new Agent();

        public byte[] InitFrame { get; }

        public static Gateway.Config Config(int port)
        {
            return Config("{\"address\": \"127.0.0.1\", \"port\": " + port + ", \"labels\": [\"00000001\", \"00000002\"]}");
        }

        public static Gateway.Config Config(string json)
        {
            return new Gateway.Config { Value = JsonParser.Default.Parse<Struct>(json) };
        }

        /// <summary>
        /// Reads one frame: HEAD, the two length bytes, then the rest that the length gives.
        /// </summary>
        public byte[] ReadFrame()
        {
            byte[] head = new byte[3];
            _client.GetStream().ReadExactly(head);
            byte[] frame = new byte[(head[1] << 8) + head[2] + 2];
            head.CopyTo(frame, 0);
            _client.GetStream().ReadExactly(frame, 3, frame.Length - 3);
            return frame;
        }

        public void Send(params byte[] data)
        {
            _client.GetStream().Write(data);
        }

        /// <summary>
        /// A JIT frame for label 00000001: origin 0x02, one unit, the info code and its data.
        /// </summary>
        public static byte[] Jit(byte infoCode, params byte[] data)
        {
            List<byte> frame = new List<byte> { 0xAA, 0, 0, 127, 0, 0, 1, 0x02, 0x02, 1, 0, 0, 0, 1, (byte)(data.Length + 2), infoCode };
            frame.AddRange(data);
            frame.Add(0x55);
            frame[2] = (byte)(frame.Count - 2);
            return frame.ToArray();
        }

        public void Dispose()
        {
            Agent.Connector.Disconnect();
            _client.Close();
            _listener.Stop();
        }
    }
}
