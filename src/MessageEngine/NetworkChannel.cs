/*
 * Opens a TcpClient to the configured host and port and passes its stream to the base class
 * through startReading. connect, isConnected and disconnect keep at most one client: a reconnect
 * always closes the previous one first.
 */
namespace MessageEngine
{
    using System;
    using System.Net.Sockets;
    using DALLEVO.PcPos.Infrastructure;

    /// <summary>
    /// The channel over TCP to the terminal's ip and port.
    /// </summary>
    internal class NetworkChannel : BaseChannel
    {
        private readonly string host;
        private readonly int port;
        private TcpClient client;

        internal NetworkChannel(bool reInitialization, string host, int port, ISOPackager packager, SepTimer sepTimer)
            : base(reInitialization, packager, sepTimer)
        {
            this.host = host;
            this.port = port;
        }

        /// <summary>
        /// Keeps a live connection unless ReInitialization asks for a fresh one.
        /// </summary>
        internal override bool connect()
        {
            if (isConnected() && !ReInitialization)
            {
                return true;
            }
            // Closes any existing client before a new one replaces it.
            disconnect();
            try
            {
                client = new TcpClient();
                client.Connect(host, port);
                startReading(client.GetStream());
                return true;
            }
            catch (Exception)
            {
                // A failed connect leaves client null, so isConnected returns false.
                client = null;
                return false;
            }
        }

        internal override bool isConnected()
        {
            // TcpClient.Connected reports the state as of the last socket operation.
            return client != null && client.Connected;
        }

        internal override void disconnect()
        {
            if (client != null)
            {
                client.Close();
                client = null;
            }
        }
    }
}
