// Stands in for the card reader device that CardReaderLoop reads (see the class comment below).
using System.Net;
using System.Net.Sockets;

namespace CardReaderStandIn
{
    /// <summary>
    /// Stands in for the card reader device: a TCP server on 127.0.0.1 to which CardReaderLoop
    /// connects. A card presented (Present, or a hex line on the control port) is sent as its raw
    /// bytes in one write to every connected reader client, as the device sends a card it reads.
    /// </summary>
    public class CardReaderDevice : IDisposable
    {
        private readonly TcpListener _listener;
        private TcpListener _control;
        private readonly List<TcpClient> _clients = new();

        public CardReaderDevice(int port = 0)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(AcceptReaders) { IsBackground = true }.Start();
        }

        public int Port { get; }
        public int ControlPort { get; private set; }

        public int ConnectedClients
        {
            get { lock (_clients) return _clients.Count; }
        }

        /// <summary>
        /// Sends the card's bytes to the connected clients; returns how many got them
        /// </summary>
        public int Present(byte[] card)
        {
            lock (_clients)
            {
                foreach (TcpClient client in _clients.ToList())
                {
                    try
                    {
                        client.GetStream().Write(card, 0, card.Length);
                    }
                    catch (IOException)
                    {
                        _clients.Remove(client);
                        client.Dispose();
                    }
                }
                return _clients.Count;
            }
        }

        /// <summary>
        /// Opens the control port: each line holds a card's bytes in hex
        /// </summary>
        public void StartControl(int port)
        {
            _control = new TcpListener(IPAddress.Loopback, port);
            _control.Start();
            ControlPort = ((IPEndPoint)_control.LocalEndpoint).Port;
            new Thread(AcceptControl) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Stop();
            _control?.Stop();
            lock (_clients)
                _clients.ForEach(c => c.Dispose());
        }

        private void AcceptReaders()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    lock (_clients)
                        _clients.Add(client);
                }
            }
            catch (SocketException)
            {
                // listener stopped
            }
        }

        private void AcceptControl()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _control.AcceptTcpClient();
                    new Thread(() => Control(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // listener stopped
            }
        }

        private void Control(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var reader = new StreamReader(client.GetStream());
                    var writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        try
                        {
                            writer.WriteLine("presented to " + Present(Convert.FromHexString(line.Trim())) + " reader(s)");
                        }
                        catch (FormatException)
                        {
                            writer.WriteLine("not hex: " + line);
                        }
                    }
                }
                catch (IOException)
                {
                }
            }
        }
    }
}
