/*
 * Exercises the channels and SepTimer against live endpoints. A loopback TCP listener or a serial
 * port pair plays the terminal and checks the exact bytes sent: STX, a two-byte big-endian length,
 * the packed message, ETX and an XOR check byte. Each test closes what it opens.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DALLEVO.PcPos.Infrastructure;
using MessageEngine;
using Xunit;

namespace DALLEVO.PcPos.Tests
{
    public class ChannelTests
    {
        private static PcPosMsg Message(string code)
        {
            PcPosMsg msg = new PcPosMsg(Common.ALDEFENMti);
            msg.set(new ISOField(3, code));
            // Farsi text in field 48 checks that multibyte UTF-8 survives the round trip.
            msg.set(new ISOField(48, "سطر"));
            msg.setPackager(new HypercomPackager());
            return msg;
        }

        private static SepTimer Timer()
        {
            SepTimer timer = new SepTimer();
            timer.InitTimer();
            return timer;
        }

        [Fact]
        public void NetworkChannelFramesWhatItSendsAndReadsFramesBack()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Port 0 let the listener pick a free port, which is read back here for the channel.
            NetworkChannel channel = new NetworkChannel(true, "127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, new HypercomPackager(), Timer());
            PcPosMsg received = null;
            ManualResetEventSlim arrived = new ManualResetEventSlim();
            // Records the message and signals the waiting test.
            channel.ALDEFENSerialDataReceived += m => { received = m; arrived.Set(); return null; };
            Assert.True(channel.connect());
            NetworkStream other = listener.AcceptTcpClient().GetStream();

            PcPosMsg msg = Message(Common.ALDEFENBalance);
            channel.send(msg);
            byte[] packed = msg.pack();
            // The frame is 5 bytes longer than the packed message: 1 STX byte, 2 length bytes, 1
            // ETX byte and 1 check byte.
            byte[] frame = new byte[packed.Length + 5];
            other.ReadExactly(frame);
            // The check byte XORs everything after STX up to and including ETX.
            byte lrc = frame.Skip(1).Take(frame.Length - 2).Aggregate((byte)0, (a, b) => (byte)(a ^ b));
            Assert.Equal(new byte[] { 0x02, (byte)(packed.Length >> 8), (byte)packed.Length }.Concat(packed).Concat(new byte[] { 0x03, lrc }), frame);

            // PosMsg stays null until a reply arrives.
            Assert.Null(channel.PosMsg);
            // Echoing the same frame back acts as the terminal's reply.
            other.Write(frame);
            Assert.True(arrived.Wait(5000));
            Assert.Equal(Common.ALDEFENBalance, received.getString(3));
            Assert.Equal("سطر", channel.PosMsg.getString(48));
            channel.disconnect();
            listener.Stop();
        }

        [Fact]
        public void SerialChannelReopensItsPortOnSendAfterDisconnect()
        {
            // The two names are connected ends: one is opened here as the terminal, the other is
            // given to the channel.
            string[] ends = StandIn.SerialPair();
            SerialPort other = new SerialPort(ends[0], 19200);
            other.Open();
            SerialChannel channel = new SerialChannel(true, ends[1], 19200, new HypercomPackager(), Timer());
            PcPosMsg msg = Message(Common.ALDEFENConnection);
            channel.send(msg);
            Assert.Equal(msg.pack(), BaseChannel.ReadFrame(other.BaseStream));
            channel.disconnect();
            Assert.False(channel.isConnected());
            // send after disconnect reopens the port, as the next assertion shows.
            channel.send(msg);
            Assert.True(channel.isConnected());
            Assert.Equal(msg.pack(), BaseChannel.ReadFrame(other.BaseStream));
            channel.disconnect();
            other.Close();
        }

        [Fact]
        public void SepTimerRaisesOnceAfterTheIntervalAndNotAfterUnSetTimer()
        {
            SepTimer timer = Timer();
            int raised = 0;
            timer.ALDEFENPosTimeout += () => Interlocked.Increment(ref raised);
            // A 300 ms timer with a 900 ms wait shows it fires once and does not repeat.
            timer.SetTimer(300);
            Thread.Sleep(900);
            Assert.Equal(1, raised);
            Assert.True(timer.EndofTimer);

            // Restarting the timer clears EndofTimer, and UnSetTimer then stops a second raise.
            timer.SetTimer(0);
            Assert.False(timer.EndofTimer);
            timer.UnSetTimer();
            Thread.Sleep(600);
            Assert.Equal(1, raised);
            Assert.False(timer.EndofTimer);
        }
    }
}
