// Stand-in for the maker's TCP library, which is not served: a real TCP client on
// System.Net.Sockets with the members that this connector calls.
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace TcpHelper
{
    public delegate void RecData(byte[] data);

    public class TcpClientHelper
    {
        private readonly string _ip;
        private readonly int _port;
        private readonly string _name;
        private TcpClient _client;

        /// <summary>
        /// Raised on the receive thread with each chunk read from the link.
        /// </summary>
        public event RecData RecDataEvent;

        public TcpClientHelper(string ip, int port, string name)
        {
            _ip = ip;
            _port = port;
            _name = name;
        }

        /// <summary>
        /// Connects and starts the receive loop; returns null, or the Exception of a failed connect.
        /// </summary>
        public Exception Start()
        {
            try
            {
                _client = new TcpClient();
                _client.Connect(_ip, _port);
            }
            catch (Exception e)
            {
                return e;
            }
            Thread receiver = new Thread(Receive);
            receiver.IsBackground = true;
            receiver.Name = _name;
            receiver.Start(_client.GetStream());
            return null;
        }

        private void Receive(object stream)
        {
            byte[] buffer = new byte[4096];
            try
            {
                int count;
                while ((count = ((NetworkStream)stream).Read(buffer, 0, buffer.Length)) > 0)
                {
                    RecDataEvent?.Invoke(buffer[..count]);
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                // The link was closed by Stop or by the other side.
            }
        }

        public void SendMessage(byte[] data)
        {
            _client.GetStream().Write(data, 0, data.Length);
        }

        public void Stop()
        {
            _client?.Close();
        }
    }
}
