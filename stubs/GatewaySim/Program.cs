// Plain stand-in for the PTL gateway device (a device is not rebuilt): listens on 127.0.0.1,
// prints and confirms each frame it receives, and sends a JIT frame for each line
// "pick <label> <order> <count>" or "fault <label> <hex bytes>" on standard input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace GatewaySim
{
    public static class Program
    {
        private const byte HEAD = 0xAA;
        private const byte TAIL = 0x55;
        private static NetworkStream _stream;
        private static byte[] _gatewayAddress = new byte[4];
        private static readonly object _sendLock = new object();

        public static void Main(string[] args)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("gateway listening on 127.0.0.1:" + args[0]);
            Thread server = new Thread(() => Serve(listener));
            server.IsBackground = true;
            server.Start();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    bool pick = parts[0] == "pick";
                    if (_stream == null || (!pick && parts[0] != "fault"))
                    {
                        throw new InvalidOperationException("no connector, or an unknown command");
                    }
                    List<byte> body = new List<byte> { 0x02, 0x02, 1 };
                    body.AddRange(Convert.FromHexString(parts[1]));
                    byte[] data = pick
                        ? new[] { byte.Parse(parts[2]), (byte)(int.Parse(parts[3]) >> 8), (byte)int.Parse(parts[3]) }
                        : Convert.FromHexString(string.Concat(parts.Skip(2)));
                    body.Add((byte)(data.Length + 2));
                    body.Add(pick ? (byte)0x01 : (byte)0x0A);
                    body.AddRange(data);
                    Send(body);
                }
                catch (Exception e)
                {
                    Console.WriteLine($"error: {e.Message}; usage: pick <label> <order> <count> | fault <label> <hex bytes>");
                }
            }
        }

        /// <summary>
        /// Takes one connection at a time; prints each frame (command code at index 7) and confirms it.
        /// </summary>
        private static void Serve(TcpListener listener)
        {
            while (true)
            {
                using TcpClient client = listener.AcceptTcpClient();
                _stream = client.GetStream();
                Console.WriteLine("connector connected");
                try
                {
                    while (true)
                    {
                        byte[] frame = new byte[3];
                        _stream.ReadExactly(frame);
                        Array.Resize(ref frame, (frame[1] << 8) + frame[2] + 2);
                        _stream.ReadExactly(frame, 3, frame.Length - 3);
                        _gatewayAddress = frame[3..7];
                        Console.WriteLine($"received command {frame[7]:X2}: {BitConverter.ToString(frame).Replace('-', ' ')}");
                        Send(new List<byte> { 0x01, frame[7], 0x01, 0x00 });
                    }
                }
                catch (IOException)
                {
                    Console.WriteLine("connector disconnected");
                }
            }
        }

        /// <summary>
        /// Frames the body after the gateway address: HEAD, length, gateway address, body, TAIL.
        /// </summary>
        private static void Send(List<byte> body)
        {
            List<byte> frame = new List<byte> { HEAD, 0, 0 };
            frame.AddRange(_gatewayAddress);
            frame.AddRange(body);
            frame.Add(TAIL);
            frame[1] = (byte)((frame.Count - 2) >> 8);
            frame[2] = (byte)(frame.Count - 2);
            lock (_sendLock)
            {
                _stream.Write(frame.ToArray());
            }
        }
    }
}
