// Stand-in for the card-payment terminal, a device that these machines lack. It is not the
// device: it holds the terminal's side of the conversation that PcPos expects (see
// ../shared/TERMINAL.md), over TCP or a serial port, packing with the library's own MessageEngine
// and HypercomPackager. Its answers are computed from the requests: a fixed test card and terminal
// id, numbers counted per transaction, and a journal of the transactions it approved.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using DALLEVO.PcPos.Infrastructure;
using MessageEngine;

namespace PosTerminal
{
    public class Terminal
    {
        public string TerminalId = "10000001";
        public string Pan = "6037991234567890";
        /// <summary>For tests: ACK every request, then stay silent.</summary>
        public bool SilentAfterAck;
        /// <summary>For tests: send a NACK where the ACK goes.</summary>
        public bool Nack;
        /// <summary>For tests: answer nothing at all.</summary>
        public bool Mute;
        /// <summary>Messages received, the library's own ACKs included.</summary>
        public int Requests;

        private readonly HypercomPackager pack = new HypercomPackager();
        private readonly List<string[]> journal = new List<string[]>();
        private readonly Dictionary<string, string> qrAmounts = new Dictionary<string, string>();
        private long number = DateTime.Now.Ticks / TimeSpan.TicksPerSecond % 1000000;
        private TcpListener listener;

        /// <summary>Listens on 127.0.0.1 at port (0: a free one) and returns the port.</summary>
        public int ListenTcp(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        new Thread(() => { using (client) Serve(client.GetStream(), "tcp", true); }) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException)
                {
                    // Stop() ended the listening.
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        public void Stop()
        {
            listener.Stop();
        }

        public void ServeSerial(string path)
        {
            SerialPort port = new SerialPort(path, 19200);
            port.Open();
            new Thread(() => Serve(port.BaseStream, path, false)) { IsBackground = true }.Start();
        }

        private void Serve(Stream s, string where, bool endOnDispose)
        {
            try
            {
                byte[] data;
                while ((data = BaseChannel.ReadFrame(s)) != null)
                {
                    PcPosMsg req = pack.createISOMsg();
                    req.setPackager(pack);
                    req.unpack(data);
                    Interlocked.Increment(ref Requests);
                    string code = req.getString(3);
                    if (code == Common.ALDEFENAck || code == Common.ALDEFENNack)
                    {
                        continue;
                    }
                    if (code == Common.ALDEFENCancle || code == Common.ALDEFENTimeout)
                    {
                        Console.WriteLine(where + " " + code + ": session ends");
                        if (endOnDispose)
                        {
                            return;
                        }
                        continue;
                    }
                    List<PcPosMsg> answers = Answer(req);
                    Console.WriteLine(where + " " + code + " (" + req.getString(46) + ") -> " +
                        string.Join(" ", answers.Select(a => a.getString(3) + "/" + a.getString(39) + (a.hasField(37) ? " RRN " + a.getString(37) : ""))));
                    foreach (PcPosMsg answer in answers)
                    {
                        answer.setPackager(pack);
                        byte[] frame = BaseChannel.Frame(answer.pack());
                        s.Write(frame, 0, frame.Length);
                        s.Flush();
                    }
                }
            }
            catch (Exception)
            {
                // The other side closed the connection.
            }
        }

        private List<PcPosMsg> Answer(PcPosMsg req)
        {
            List<PcPosMsg> answers = new List<PcPosMsg>();
            if (Mute)
            {
                return answers;
            }
            byte[] mac = req.hasField(64) ? (byte[])req.getComponent(64).getValue() : new byte[0];
            req.unset(64);
            if (!mac.SequenceEqual(ISOUtil.CalculateMAC(Common.SSPkey, req.mac_pack())))
            {
                answers.Add(Msg(null, Common.ALDEFENInvalidRes));
                return answers;
            }
            answers.Add(Msg(null, Nack ? Common.ALDEFENNackRes : Common.ALDEFENAckRes));
            if (SilentAfterAck)
            {
                return answers;
            }
            string code = req.getString(3);
            string step = req.getString(46);
            string amount = req.hasField(4) ? long.Parse(req.getString(4)).ToString() : null;
            PcPosMsg eot = Msg(null, Common.SSPEOTRes);
            PcPosMsg notice = Msg(code.Substring(0, 2) + "0001", "01");
            notice.set(new ISOField(62, Utility.GetMasked(Pan)));
            lock (journal)
            {
                switch (code)
                {
                    case "000000":
                        if (step == Common.ALDEFENStep1 || step == "101")
                        {
                            PcPosMsg types = Msg(Common.ALDEFENPurchaseSwiped, "00");
                            types.set(new ISOField(57, "1*Goods*2*Services"));
                            answers.Add(types);
                            return answers;
                        }
                        answers.Add(Result(Common.ALDEFENPurchaseSwiped, amount, "0"));
                        break;
                    case "000008":
                        answers.Add(Result(Common.SSPQR, amount, "0"));
                        break;
                    case "000009":
                        answers.Add(Result(Common.SSPQRInqueryRes, null, null));
                        return answers;
                    case "310000":
                        answers.Add(notice);
                        PcPosMsg balance = Result(Common.ALDEFENBalanceResult, null, null);
                        balance.set(new ISOField(6, "100000000"));
                        answers.Add(balance);
                        break;
                    case "395000":
                        string[] txn = journal.FirstOrDefault(t => t[5] == req.getString(48));
                        if (txn == null)
                        {
                            answers.Add(Msg(Common.ALDEFENTransactionInqueryResponse, Common.ALDEFENNoTransactionRes));
                            return answers;
                        }
                        PcPosMsg found = Msg(Common.ALDEFENTransactionInqueryResponse, "00");
                        found.set(new ISOField(11, txn[3]));
                        found.set(new ISOField(37, txn[5]));
                        found.set(new ISOField(38, txn[3]));
                        found.set(new ISOField(41, txn[9]));
                        found.set(new ISOField(54, txn[4]));
                        found.set(new ISOField(62, Utility.GetMasked(Pan)));
                        answers.Add(found);
                        break;
                    case "700000":
                        answers.Add(Msg(Common.ALDEFENPrintLastRecieptResponse, journal.Count > 0 ? "00" : Common.ALDEFENNoTransactionRes));
                        return answers;
                    case "910000":
                        answers.Add(notice);
                        PcPosMsg qr = Result(Common.SSPQRPurchaseIDResult, amount, null);
                        string qrId = "724" + number.ToString("D9");
                        qrAmounts[qrId] = amount;
                        qr.set(new ISOField(57, qrId));
                        answers.Add(qr);
                        break;
                    case "920000":
                        answers.Add(Result(Common.SSPQR724StartPaymentResult, qrAmounts.GetValueOrDefault(req.getString(48)), "0"));
                        break;
                    case "930000":
                        answers.Add(Result("930003", qrAmounts.GetValueOrDefault(req.getString(48)), null));
                        break;
                    case "600000":
                        if (step == Common.ALDEFENStep1)
                        {
                            answers.Add(Result(Common.ALDEFENPaymentServiceResult, null, null));
                            return answers;
                        }
                        answers.Add(Result(Common.ALDEFENPaymentServiceResult, amount, "6", "=" + req.getString(62)));
                        break;
                    case "400000":
                        answers.Add(notice);
                        if (step == Common.ALDEFENStep2)
                        {
                            string billAmount = Common.GetBillAmount(req.getString(61).TrimStart('0'));
                            answers.Add(Result(Common.ALDEFENBillResult, billAmount, "1", "=" + req.getString(60) + "=" + req.getString(61)));
                        }
                        else
                        {
                            answers.Add(Result(Common.ALDEFENBillResult, null, null));
                        }
                        break;
                    case "170000":
                    case "180000":
                        answers.Add(notice);
                        answers.Add(Result(code.Substring(0, 2) + "0003", null, null));
                        break;
                    case "300000":
                        answers.Add(notice);
                        PcPosMsg pin = Result(Common.ALDEFENPinChargeResult, null, "2");
                        pin.set(new ISOField(58, "PIN" + number.ToString("D9")));
                        pin.set(new ISOField(59, "SER" + number.ToString("D9")));
                        answers.Add(pin);
                        break;
                    case "370000":
                        answers.Add(notice);
                        answers.Add(Result(Common.ALDEFENTopupResult, null, "3"));
                        break;
                    case "380000":
                        return Report(answers, req.getString(48) == "200");
                    case "390000":
                        PcPosMsg operations = Msg(Common.ALDEFENAuthOpResult, "00");
                        operations.set(new ISOField(48, "1*1*1*1*1*1*1*1*1"));
                        operations.set(new ISOField(57, "1.0.0"));
                        answers.Add(operations);
                        return answers;
                    case "410000":
                        answers.Add(Result(Common.ALDEFENConnectionResult, null, null));
                        break;
                    case "810000":
                        answers.Add(Result(Common.ALDEFENGetTerminalIDResult, null, null));
                        break;
                    default:
                        answers.Add(Msg(code, Common.ALDEFENInvalidRes));
                        return answers;
                }
            }
            answers.Add(eot);
            return answers;
        }

        private PcPosMsg Msg(string code, string responseCode)
        {
            PcPosMsg m = new PcPosMsg(Common.ALDEFENMti);
            if (code != null)
            {
                m.set(new ISOField(3, code));
            }
            m.set(new ISOField(39, responseCode));
            m.setHeader(new byte[0]);
            return m;
        }

        /// <summary>
        /// An approved result with the next serial, trace and RRN and the test card; with a report
        /// type, it goes into the journal.
        /// </summary>
        private PcPosMsg Result(string code, string amount, string reportType, string hashSuffix = "")
        {
            number++;
            string serial = (number % 1000000).ToString("D6");
            string rrn = DateTime.Now.ToString("yyMMdd") + serial;
            string date = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
            string hash = Common.GetHashString(Pan);
            PcPosMsg m = Msg(code, "00");
            m.set(new ISOField(11, serial));
            m.set(new ISOField(37, rrn));
            m.set(new ISOField(38, serial));
            m.set(new ISOField(41, TerminalId));
            m.set(new ISOField(46, date));
            if (amount != null)
            {
                m.set(new ISOField(54, amount));
            }
            m.set(new ISOField(60, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Pan)))));
            m.set(new ISOField(62, Utility.GetMasked(Pan)));
            m.set(new ISOField(63, hash));
            if (reportType != null)
            {
                // '*' separates the items of a report line: the masked card shows '#' there.
                journal.Add(new[] { reportType, date, "1", serial, amount ?? "0", rrn, "Bank", Utility.GetMasked(Pan).Replace('*', '#'), hash + hashSuffix, TerminalId });
            }
            return m;
        }

        /// <summary>
        /// The sum line, or the journal's transactions, up to three a line, a payment service last; the last line with 60 = 100.
        /// </summary>
        private List<PcPosMsg> Report(List<PcPosMsg> answers, bool sum)
        {
            List<string> lines = new List<string>();
            if (sum)
            {
                Func<string, string> count = type => journal.Count(t => t[0] == type).ToString();
                Func<string, string> total = type => journal.Where(t => t[0] == type).Sum(t => long.Parse(t[4])).ToString();
                lines.Add(string.Join("*", "4", count("1"), total("1"), count("2"), total("2"), count("3"), total("3"),
                    count("0"), total("0"), "0", "0", count("6"), total("6")));
            }
            else
            {
                // Up to three transactions a line, ten items each; the first line takes what is
                // left over, so the latest three share the last line. A payment service (6) ends its
                // line: the library reads the items after its ten as its own.
                int start;
                for (int end = journal.Count; end > 0; end = start)
                {
                    start = end - 1;
                    while (start > 0 && end - start < 3 && journal[start - 1][0] != "6")
                    {
                        start--;
                    }
                    lines.Insert(0, string.Join("*", journal.GetRange(start, end - start).SelectMany(t => t)));
                }
            }
            if (lines.Count == 0)
            {
                lines.Add(null);
            }
            for (int i = 0; i < lines.Count; i++)
            {
                PcPosMsg line = Msg(Common.ALDEFENReportResult, "00");
                if (lines[i] != null)
                {
                    line.set(new ISOField(48, lines[i]));
                }
                if (i == lines.Count - 1)
                {
                    line.set(new ISOField(60, "100"));
                }
                answers.Add(line);
            }
            return answers;
        }
    }
}
