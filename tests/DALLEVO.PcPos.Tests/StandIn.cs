using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using DALLEVO.PcPos;
using DALLEVO.PcPos.Infrastructure;
using PosTerminal;
using Xunit;

// The tests share Common.AldeFenPort and the stand-in: they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DALLEVO.PcPos.Tests
{
    /// <summary>
    /// The stand-in terminal on a free port, and a host's steps to reach it.
    /// </summary>
    internal static class StandIn
    {
        internal static readonly Terminal Terminal = new Terminal();
        internal static readonly int Port = Terminal.ListenTcp(0);

        /// <summary>
        /// What a host does before each call: SetLan, then Initialization. To the shared stand-in,
        /// or to another terminal's port.
        /// </summary>
        internal static PcPosFactory Lan(AsyncType asyncType = AsyncType.Sync, int timeout = 5000, PcPosFactory factory = null, int port = 0)
        {
            Common.AldeFenPort = port == 0 ? Port : port;
            factory = factory ?? new PcPosFactory();
            factory.SetLan("127.0.0.1");
            factory.Initialization(ResponseLanguage.English, timeout, asyncType);
            return factory;
        }

        /// <summary>
        /// A socat pty pair: returns the two ends; the process ends with the test run.
        /// </summary>
        internal static string[] SerialPair()
        {
            string dir = Directory.CreateTempSubdirectory("pty").FullName;
            string[] ends = { Path.Combine(dir, "pos"), Path.Combine(dir, "pc") };
            Process socat = Process.Start("socat", "pty,raw,echo=0,link=" + ends[0] + " pty,raw,echo=0,link=" + ends[1]);
            AppDomain.CurrentDomain.ProcessExit += (s, e) => socat.Kill();
            for (int i = 0; i < 50 && !File.Exists(ends[1]); i++)
            {
                Thread.Sleep(100);
            }
            return ends;
        }
    }
}
