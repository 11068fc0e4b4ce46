// Starts the stand-in terminal (Terminal.cs): on TCP at 127.0.0.1 (port 1197 unless --port says
// otherwise) or on a serial port (--serial PATH, one end of a socat pty pair).
using System;
using System.Threading;
using DALLEVO.PcPos.Infrastructure;

namespace PosTerminal
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            Terminal terminal = new Terminal();
            int port = Common.AldeFenPort;
            string serial = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--serial": serial = args[i + 1]; break;
                    case "--terminal-id": terminal.TerminalId = args[i + 1]; break;
                    case "--pan": terminal.Pan = args[i + 1]; break;
                }
            }
            if (serial != null)
            {
                terminal.ServeSerial(serial);
                Console.WriteLine("stand-in terminal on " + serial);
            }
            else
            {
                Console.WriteLine("stand-in terminal on 127.0.0.1:" + terminal.ListenTcp(port));
            }
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
