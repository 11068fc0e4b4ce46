namespace MessageEngine
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using DALLEVO.PcPos.Infrastructure;

    /// <summary>
    /// A channel to the terminal. Each message travels framed as STX, its length in two bytes,
    /// the packed message, ETX and the LRC of what follows STX. Once connected, the channel reads
    /// frames in the background: it keeps the last message in PosMsg, restarts the timer it was
    /// given and raises ALDEFENSerialDataReceived on that thread.
    /// </summary>
    internal abstract class BaseChannel
    {
        internal const byte STX = 0x02;
        internal const byte ETX = 0x03;

        protected readonly bool ReInitialization;
        private readonly ISOPackager packager;
        private readonly SepTimer sepTimer;
        private Stream stream;

        protected BaseChannel(bool reInitialization, ISOPackager packager, SepTimer sepTimer)
        {
            ReInitialization = reInitialization;
            this.packager = packager;
            this.sepTimer = sepTimer;
        }

        /// <summary>
        /// The last message received since the channel was connected; null before the first.
        /// </summary>
        internal PcPosMsg PosMsg { get; private set; }

        internal MsgState MsgStatePcStart { get; set; }

        internal event ALDEFENSerialDataReceivedDelegate ALDEFENSerialDataReceived;

        internal abstract bool connect();

        internal abstract bool isConnected();

        internal abstract void disconnect();

        internal void closeSocket()
        {
            disconnect();
        }

        internal virtual void send(PcPosMsg m)
        {
            byte[] frame = Frame(m.pack());
            lock (this)
            {
                stream.Write(frame, 0, frame.Length);
                stream.Flush();
            }
        }

        protected void startReading(Stream s)
        {
            stream = s;
            PosMsg = null;
            new Thread(() => read(s)) { IsBackground = true }.Start();
        }

        private void read(Stream s)
        {
            try
            {
                byte[] data;
                while ((data = ReadFrame(s)) != null && s == stream)
                {
                    PcPosMsg m = packager.createISOMsg();
                    m.setPackager(packager);
                    m.unpack(data);
                    PosMsg = m;
                    sepTimer.SetTimer(0);
                    ALDEFENSerialDataReceivedDelegate handler = ALDEFENSerialDataReceived;
                    if (handler != null)
                    {
                        handler(m);
                    }
                }
            }
            catch (Exception)
            {
                // The stream was closed: the reading ends with it.
            }
        }

        internal static byte[] Frame(byte[] data)
        {
            byte[] body = new byte[] { (byte)(data.Length >> 8), (byte)data.Length }.Concat(data).Concat(new byte[] { ETX }).ToArray();
            return new byte[] { STX }.Concat(body).Concat(new byte[] { Utility.GetLRC(body) }).ToArray();
        }

        /// <summary>
        /// Reads the next whole frame and returns the message in it; null at the end of the stream.
        /// A frame whose ETX or LRC is wrong is skipped.
        /// </summary>
        internal static byte[] ReadFrame(Stream s)
        {
            while (true)
            {
                int b = s.ReadByte();
                if (b < 0)
                {
                    return null;
                }
                if (b != STX)
                {
                    continue;
                }
                byte[] length = new byte[2];
                s.ReadExactly(length);
                byte[] body = new byte[((length[0] << 8) | length[1]) + 3];
                length.CopyTo(body, 0);
                s.ReadExactly(body, 2, body.Length - 2);
                int lrc = s.ReadByte();
                if (body[body.Length - 1] == ETX && lrc == Utility.GetLRC(body))
                {
                    return body.Skip(2).Take(body.Length - 3).ToArray();
                }
            }
        }
    }
}
