namespace MessageEngine
{
    using System;
    using System.IO.Ports;
    using DALLEVO.PcPos.Infrastructure;

    /// <summary>
    /// The channel over a serial port. send opens the port again when it was closed.
    /// </summary>
    internal class SerialChannel : BaseChannel
    {
        private readonly SerialPort port;

        internal SerialChannel(bool reInitialization, string portName, int baudRate, ISOPackager packager, SepTimer sepTimer)
            : base(reInitialization, packager, sepTimer)
        {
            port = new SerialPort(portName, baudRate);
        }

        /// <summary>
        /// Keeps an open port unless ReInitialization asks for a fresh one.
        /// </summary>
        internal override bool connect()
        {
            if (port.IsOpen && !ReInitialization)
            {
                return true;
            }
            disconnect();
            try
            {
                port.Open();
                startReading(port.BaseStream);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal override bool isConnected()
        {
            return port.IsOpen;
        }

        internal override void disconnect()
        {
            if (port.IsOpen)
            {
                port.Close();
            }
        }

        internal override void send(PcPosMsg m)
        {
            if (!port.IsOpen)
            {
                connect();
            }
            base.send(m);
        }
    }
}
