/*
 * Runs every public call of PcPosFactory, and the logging and Common helpers it relies on, against
 * a Terminal that counts the requests it receives. StandIn.Lan returns a factory pointed at the
 * shared StandIn.Terminal or at a given port, in sync or async mode and with a chosen timeout.
 * Passing factory: reuses an existing factory, so a job with several steps keeps its state. In
 * these tests a call that completes a transaction drops the connection, so the next step goes
 * through StandIn.Lan again, while init and request calls leave it open for the step that follows.
 * Tests that must show a call never reached a terminal start their own Terminal on a free port and
 * check that its Requests stays zero.
 */
extern alias log4netPackage;
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using DALLEVO.PcPos.BaseClasses;
using DALLEVO.PcPos.Infrastructure;
using log4net.Appender;
using log4netPackage::log4net.Layout;
using PosTerminal;
using Xunit;

namespace DALLEVO.PcPos.Tests
{
    /// <summary>
    /// One test a job of JOBS.md, run as a host runs it against the stand-in terminal.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// One receipt line in the XML form the print argument takes: a label, a non-ASCII value,
        /// its alignment and the receipt copies it goes on. PcStarterPurchase sends it to show that
        /// valid print lines pass.
        /// </summary>
        private const string PrintLines = "<Items><Item><Item>Shop</Item><Value>پونه</Value><Alignment>Center</Alignment><ReceiptType>Both</ReceiptType></Item></Items>";

        /// <summary>
        /// Checks the approval code 00 and that ReqAmount echoes the amount asked for. Leaving
        /// amount null asserts that the call reports no amount, as connection tests and inquiries
        /// do.
        /// </summary>
        private static void Approved(IPosResult result, string amount = null)
        {
            Assert.Equal("00", result.ResponseCode);
            Assert.Equal(amount, result.ReqAmount);
        }

        [Fact]
        public void NetworkTransportReachesTheTerminalAndForgetsItAfterTheTransaction()
        {
            PcPosFactory factory = StandIn.Lan();
            int before = StandIn.Terminal.Requests;
            Approved(factory.ConnectionTest());
            // Requests grows only when a message arrives, so a higher count shows the call crossed
            // the network instead of being answered locally.
            Assert.True(StandIn.Terminal.Requests > before);
            // Without a fresh StandIn.Lan, the finished transaction has left the factory with no
            // connection, and the call answers null instead of throwing.
            Assert.Null(factory.ConnectionTest());
        }

        [Fact]
        public void SerialTransportReachesTheTerminalAndReopensForTheNextCall()
        {
            // The terminal serves the first port name and the factory opens the second, so what
            // one side writes must arrive at the other.
            string[] ends = StandIn.SerialPair();
            Terminal terminal = new Terminal();
            terminal.ServeSerial(ends[0]);
            PcPosFactory factory = new PcPosFactory();
            Assert.True(factory.SetCom(ends[1]));
            // Initialization is repeated before every call below, and each following call still
            // reaches the terminal, which shows the port is reopened after each completed call.
            factory.Initialization(ResponseLanguage.English, 5000, AsyncType.Sync);
            Approved(factory.PcStarterPurchase("12000", null, null, null), "12000");
            factory.Initialization(ResponseLanguage.English, 5000, AsyncType.Sync);
            Approved(factory.TerminalID());
            // SetLan in the middle of a serial purchase disposes the serial transport: the terminal is told.
            factory.Initialization(ResponseLanguage.English, 5000, AsyncType.Sync);
            factory.PosStarterPurchaseInit();
            // The pause lets the terminal count the init request before the baseline is read.
            // Without it the init could land after before is taken and the count would be off by
            // one.
            Thread.Sleep(300);
            int before = terminal.Requests;
            factory.SetLan("127.0.0.1");
            // This pause waits for the dispose message. Exactly one extra request then shows the
            // terminal was told once.
            Thread.Sleep(300);
            Assert.Equal(before + 1, terminal.Requests);
            // A transport moved to another port by SetComPort reaches the terminal there.
            string[] other = StandIn.SerialPair();
            Terminal second = new Terminal();
            second.ServeSerial(other[0]);
            // A second transport opens the factory's old end, which SetLan has released. After
            // SetComPort it must use the other pair's end, and the second terminal's count shows
            // the traffic moved there.
            AldefenCom com = new AldefenCom(ends[1], 19200);
            com.Initialization(ResponseLanguage.English, 5000, AsyncType.Sync);
            Approved(com.ConnectionTest());
            com.SetComPort(other[1], 19200);
            com.Initialization(ResponseLanguage.English, 5000, AsyncType.Sync);
            Approved(com.ConnectionTest());
            Assert.True(second.Requests > 0);
        }

        [Fact]
        public void PcStarterPurchase()
        {
            // The split amounts 5000 + 7000 and the Amount_Iban pairs both add up to the 12000
            // total, so every amount check passes and the request goes to the terminal.
            IPosResult result = StandIn.Lan().PcStarterPurchase("12000", "5000,7000", PrintLines, "ref-1", "10000001", "P-1", "data", 1,
                "5000,IR000000000000000000000001;7000,IR000000000000000000000002", 12000);
            Approved(result, "12000");
            Assert.Equal(12, result.RRN.Length);
            Assert.Equal(result.TraceNumber, result.SerialId);
            Assert.Equal("10000001", result.TerminalId);
            // The mask keeps the first six and the last four digits of the card number, 603799 and
            // 7890, and replaces the middle.
            Assert.Equal("603799-**-7890", result.CardNumberMask);
            // The first hash must equal Common.GetHashString's output for the full card number.
            // The second hash is checked only by its 64-character length.
            Assert.Equal(Common.GetHashString("6037991234567890"), result.CardNumberHash_Sha1);
            Assert.Equal(64, result.CardNumberHash_Sha2.Length);
        }

        [Fact]
        public void PcStarterPurchase_QR()
        {
            Approved(StandIn.Lan().PcStarterPurchase_QR("13000", null, null, null, "QR-CODE"), "13000");
        }

        [Fact]
        public void PosStarterPurchaseInitThenPurchaseOnTheSameConnection()
        {
            PcPosFactory factory = StandIn.Lan();
            IPosResult init = factory.PosStarterPurchaseInit();
            // The terminal lists purchase types as code*name pairs, and PurchaseTypesDictionary
            // maps each code to its name, so 2 gives Services.
            Assert.Equal("1*Goods*2*Services", init.PurchaseTypes);
            Assert.Equal("Services", init.PurchaseTypesDictionary["2"]);
            // The purchase runs on the connection the init left open, and its type argument 2
            // picks Services from that list.
            Approved(factory.PosStarterPurchase("14000", null, null, null, 2), "14000");
            // The purchase closed the connection, so the second init needs StandIn.Lan again. The
            // Fara init yields the same dictionary.
            Assert.Equal("Goods", StandIn.Lan(factory: factory).PosStarterPurchaseInitFara().PurchaseTypesDictionary["1"]);
            Approved(factory.PosStarterPurchase("15000", null, null, null, 1), "15000");
        }

        [Fact]
        public void PosStarterPurchase_QR()
        {
            Approved(StandIn.Lan().PosStarterPurchase_QR("16000", null, null, null, 1, "QR-CODE"), "16000");
        }

        [Fact]
        public void QR724PurchaseAndInquiry()
        {
            PcPosFactory factory = StandIn.Lan();
            // The QR init returns an id whose text begins with 724. The purchase then names only
            // that id and still reports the 30000 set at init, so the terminal keeps the amount
            // against the id.
            string qrId = factory.PosStarterQRPurchaseInit("30000").QRIDText;
            Assert.StartsWith("724", qrId);
            Approved(factory.PosStarterQR724Purchase(qrId), "30000");
            // An inquiry by the same id, after reconnecting, returns the same amount.
            Approved(StandIn.Lan(factory: factory).PosStarterQRInqueryInit(qrId), "30000");
        }

        [Fact]
        public void PcStarterInquery_QR()
        {
            Approved(StandIn.Lan().PcStarterInquery_QR("QR-CODE"));
        }

        [Fact]
        public void InquiryFindsTheEarlierTransactionByItsRrn()
        {
            string rrn = StandIn.Lan().PcStarterPurchase("17000", null, null, null).RRN;
            // The inquiry carries only the RRN, so the 17000 that comes back shows the terminal
            // kept the earlier purchase across separate factories.
            IPosResult found = StandIn.Lan().Inquiry(rrn);
            Assert.Equal(rrn, found.RRN);
            Assert.Equal("17000", found.ReqAmount);
            // An RRN the terminal never issued answers 08 instead of an approval.
            Assert.Equal("08", StandIn.Lan().Inquiry("000000000000").ResponseCode);
        }

        [Fact]
        public void Balance()
        {
            // The balance comes back as a 12-digit zero-padded string and is compared as text.
            Assert.Equal("000100000000", StandIn.Lan().Balance().AffectiveAmount);
        }

        [Fact]
        public void PrintLastReciept()
        {
            // A purchase first gives the terminal a receipt to reprint. The reprint reports no
            // amount.
            StandIn.Lan().PcStarterPurchase("18000", null, null, null);
            Approved(StandIn.Lan().PrintLastReciept());
        }

        [Fact]
        public void Bills()
        {
            PcPosFactory factory = StandIn.Lan();
            Approved(factory.BillRequest());
            // GetGenerateBill and GetBillProperties run on the same factory after BillRequest,
            // without reconnecting.
            IPosResult bill = factory.GetGenerateBill();
            IPosResult properties = factory.GetBillProperties(bill.BillId, bill.PayId);
            // Common.GetBillType, given only the bill id, must agree with the type the factory
            // reports.
            Assert.Equal(Common.GetBillType(bill.BillId), properties.BillType);
            // The payment is approved with the amount read from the bill properties.
            Approved(StandIn.Lan(factory: factory).BillPayment(bill.BillId, bill.PayId, null, null), properties.BillAmount);
            // A terminal of its own, that no earlier transaction sends to: what the call sends reaches it alone.
            Terminal terminal = new Terminal();
            int port = terminal.ListenTcp(0);
            // Pay id 123 fails validation against the bill id, so the call answers 04 itself and
            // nothing reaches this terminal.
            Assert.Equal("04", StandIn.Lan(factory: factory, port: port).BillPayment(bill.BillId, "123", null, null).ResponseCode);
            Assert.Equal(0, terminal.Requests);
        }

        [Fact]
        public void PaymentService()
        {
            PcPosFactory factory = StandIn.Lan();
            Approved(factory.PaymentServiceRequest());
            // SendAmount runs on the connection PaymentServiceRequest opened. After it completes,
            // a new request on a reconnected factory opens the next step, SendData with its item
            // string.
            Approved(factory.PaymentServiceSendAmount("20000", "20000", null, null), "20000");
            Approved(StandIn.Lan(factory: factory).PaymentServiceRequest());
            Approved(factory.PaymentServiceSendData("1:2;", null, null, null));
        }

        [Fact]
        public void MCIBills()
        {
            // Each call gets a fresh factory, so none of the three depends on another.
            Approved(StandIn.Lan().MCIBillRequest());
            Approved(StandIn.Lan().MCIBillInquery("09121234567", PhoneBillType.MidTerm));
            Approved(StandIn.Lan().MCIBillPayment("09121234567", PhoneBillType.EndTerm, null, null));
        }

        [Fact]
        public void TCIBills()
        {
            Approved(StandIn.Lan().TCIBillRequest());
            Approved(StandIn.Lan().TCIBillInquery("02112345678", PhoneBillType.MidTerm));
            Approved(StandIn.Lan().TCIBillPayment("02112345678", PhoneBillType.EndTerm, null, null));
        }

        [Fact]
        public void TopupCharge()
        {
            Approved(StandIn.Lan().TopupCharge("09121234567", null, null));
        }

        [Fact]
        public void PinCharge()
        {
            IPosResult result = StandIn.Lan().PinCharge(null, null);
            // A pin charge returns the pin and its serial as separate fields, told apart here by
            // their prefixes.
            Assert.StartsWith("PIN", result.ChargePin);
            Assert.StartsWith("SER", result.ChargeSerial);
        }

        [Fact]
        public void GetReportListsTheTransactionsDone()
        {
            PcPosFactory factory = StandIn.Lan();
            factory.PaymentServiceRequest();
            // The payment service takes two steps on one factory: the request opens the connection
            // and SendData completes it.
            string serviceRrn = StandIn.Lan(factory: factory).PaymentServiceSendData("1:2;", null, null, null).RRN;
            string rrn = StandIn.Lan().PcStarterPurchase("19000", null, null, null).RRN;
            factory = StandIn.Lan();
            // The bill gets a fresh factory, because GetGenerateBill and BillPayment must share
            // one.
            IPosResult bill = factory.GetGenerateBill();
            string billRrn = StandIn.Lan(factory: factory).BillPayment(bill.BillId, bill.PayId, null, null).RRN;
            // The detail report is filtered by serial 1. ReportList holds text lines and ReportXml
            // holds one element per transaction.
            IPosResult detail = StandIn.Lan().GetReport(ReportAction.Detail, ReportFilterType.BySerial, null, null, "1", null, null, null);
            Assert.Contains(detail.ReportList, line => line.Contains(rrn));
            // The stand-in puts the latest three transactions in one line: the bill follows the purchase
            // there, and the payment service, that ends its line, comes before them.
            XElement[] transactions = XDocument.Parse(detail.ReportXml).Root.Elements().ToArray();
            // Each transaction is found by its RRN with Single, so a missing or duplicated entry
            // fails the test.
            XElement service = transactions.Single(t => (string)t.Element("RRN") == serviceRrn);
            // Joining the type, items and terminal id into one string checks all three in one
            // assertion.
            Assert.Equal("PaymentService 1:2; 10000001", service.Element("TransationType").Value + " " + (string)service.Element("Items") + " " + (string)service.Element("TerminalId"));
            Assert.Equal("Purchase", transactions.Single(t => (string)t.Element("RRN") == rrn).Element("TransationType").Value);
            XElement paid = transactions.Single(t => (string)t.Element("RRN") == billRrn);
            Assert.Equal("Bill " + bill.BillId + " " + bill.PayId, paid.Element("TransationType").Value + " " + (string)paid.Element("BillId") + " " + (string)paid.Element("PayId"));
            IPosResult sum = StandIn.Lan().GetReport(ReportAction.Sum, ReportFilterType.BySerial, null, null, "1", null, null, null);
            // The sum report must hold a positive BuySum written without leading zeros.
            Assert.Matches("<BuySum>[1-9][0-9]*</BuySum>", sum.ReportXml);
        }

        [Fact]
        public void GetAuthorizedOperations()
        {
            IPosResult result = StandIn.Lan().GetAuthorizedOperations();
            // The code and the three flags are joined, so one assertion shows all four values on
            // failure.
            Assert.Equal("00 True True True", result.ResponseCode + " " + result.IsPurchaseValidOperation + " " + result.IsBillValidOperation + " " + result.IsPaymentServiceOperation);
            Assert.Equal("1.0.0", result.POS_Version);
        }

        [Fact]
        public void ConnectionTest()
        {
            Approved(StandIn.Lan().ConnectionTest());
        }

        [Fact]
        public void TerminalID()
        {
            // This is the same terminal id 10000001 that the purchase test reads back.
            Assert.Equal("10000001", StandIn.Lan().TerminalID().TerminalId);
        }

        [Fact]
        public void AsyncModeRaisesTheEventsAndAnswersPolling()
        {
            PcPosFactory factory = new PcPosFactory();
            ManualResetEventSlim done = new ManualResetEventSlim();
            IPosResult swiped = null, received = null;
            // The handlers attach before the call because in async mode Balance returns at once
            // and the results arrive through these events.
            factory.CardSwiped += r => swiped = r;
            factory.PosResultReceived += r => { received = r; done.Set(); };
            StandIn.Lan(AsyncType.Async, factory: factory);
            factory.Balance();
            // done is set only after received is assigned, so both results can be read after Wait.
            // The 10 second limit fails the test instead of hanging it.
            Assert.True(done.Wait(10000));
            // CardSwiped fires with code 01. swiped is read only here, so it must have been raised
            // before the final result.
            Assert.Equal("01", swiped.ResponseCode);
            Assert.Equal("000100000000", received.AffectiveAmount);
            // Once the result is in, IsDataRecieved reports 100 and getResult gives the approval
            // for callers that poll.
            Assert.Equal(100, factory.IsDataRecieved());
            Assert.Equal("00", factory.getResult().ResponseCode);
        }

        [Fact]
        public void PosWaitForResultGivesTheTerminalsLastResult()
        {
            // The short timeout bounds the wait. PosWaitForResult returns the terminal's last
            // result, which is the QR id just issued.
            PcPosFactory factory = StandIn.Lan(timeout: 1500);
            string qrId = factory.PosStarterQRPurchaseInit("31000").QRIDText;
            Assert.Equal(qrId, factory.PosWaitForResult().QRIDText);
        }

        [Fact]
        public void GetTransactionType()
        {
            PcPosFactory factory = StandIn.Lan();
            // Before any call the factory reports None. TopupCharge sets it to TopupCarge, the
            // enum name as it stands.
            Assert.Equal(TransactionType.None, factory.GetTransactionType());
            factory.TopupCharge("09121234567", null, null);
            Assert.Equal(TransactionType.TopupCarge, factory.GetTransactionType());
        }

        [Fact]
        public void DisposeTellsTheTerminalAndDropsTheConnection()
        {
            PcPosFactory factory = StandIn.Lan();
            factory.PosStarterPurchaseInit();
            // The pause lets the init arrive before the baseline count, so the one extra request
            // is the dispose notice.
            Thread.Sleep(300);
            int before = StandIn.Terminal.Requests;
            factory.Dispose();
            Thread.Sleep(300);
            Assert.Equal(before + 1, StandIn.Terminal.Requests);
            // After Dispose the factory has no connection, and the call answers null.
            Assert.Null(factory.ConnectionTest());
        }

        [Theory]
        [InlineData(true, false, "68")]
        [InlineData(true, true, "68")]
        [InlineData(false, false, "72")]
        public void TimeOuts(bool ackThenSilence, bool nack, string code)
        {
            // A NACK answers the request as an ACK does: what follows is a late result, not no answer.
            Terminal silent = new Terminal { SilentAfterAck = ackThenSilence, Nack = nack, Mute = !ackThenSilence };
            // ListenTcp(0) lets the system choose a free port and returns it. An ack followed by
            // silence gives 68 with or without a NACK, while a terminal that never acks gives 72.
            PcPosFactory factory = StandIn.Lan(timeout: 1500, port: silent.ListenTcp(0));
            Assert.Equal(code, factory.PcStarterPurchase("12000", null, null, null).ResponseCode);
            // Stop releases the listener, so the cases leave no port open.
            silent.Stop();
        }

        [Fact]
        public void CallsLeaveTheirLinesInTheLogFolders()
        {
            StandIn.Lan().PcStarterPurchase("21000", null, null, null);
            // Log files are named by the current date in yyyy-MM-dd form, in one folder per logger
            // under Common.LogPath. The PcPos lines carry the amount and the PcPosFactory lines
            // name the method called.
            string day = DateTime.Now.ToString("yyyy-MM-dd") + ".txt";
            Assert.Contains("main amount: 21000", File.ReadAllText(Path.Combine(Common.LogPath, "PcPos", day)));
            Assert.Contains("Method : PcStarterPurchase Called", File.ReadAllText(Path.Combine(Common.LogPath, "PcPosFactory", day)));
        }

        [Fact]
        public void TraceAppenderWritesToTrace()
        {
            CategoryListener listener = new CategoryListener();
            Trace.Listeners.Add(listener);
            // The layout writes only the message. TraceAppender passes the logger name, Shop.Till,
            // as the trace category.
            TraceAppender appender = new TraceAppender { Layout = new PatternLayout("%message") };
            appender.ActivateOptions();
            // A repository under a new GUID name keeps this appender out of the configuration the
            // other tests log through. The log4netPackage:: prefix reaches the aliased log4net
            // package, while the unaliased using supplies TraceAppender.
            var repository = log4netPackage::log4net.LogManager.CreateRepository(Guid.NewGuid().ToString());
            log4netPackage::log4net.Config.BasicConfigurator.Configure(repository, appender);
            log4netPackage::log4net.LogManager.GetLogger(repository.Name, "Shop.Till").Info("paid");
            // The listener is removed right after the one log call, so later trace output cannot
            // add to Written.
            Trace.Listeners.Remove(listener);
            Assert.Equal("Shop.Till:paid", listener.Written);
        }

        [Fact]
        public void CommonHelpers()
        {
            byte[] key = { 1, 2, 3, 4, 5, 6, 7, 8 };
            // Encrypting and then decrypting with the same 8-byte key returns the original text.
            Assert.Equal("12345678", System.Text.Encoding.ASCII.GetString(Common.Decryption(Common.Encryption("12345678", key), key)));
            // GetHashString gives the SHA-1 digest as 40 upper-case hex characters, and GetHash
            // gives the 20 raw bytes.
            Assert.Equal("A9993E364706816ABA3E25717850C26C9CD0D89D", Common.GetHashString("abc"));
            Assert.Equal(20, Common.GetHash("abc").Length);
            // Response texts are looked up by language and code. 68 is the code the timeout tests
            // expect.
            Assert.Equal("Late Response", Common.GetResponseMessage(ResponseLanguage.English, "68"));
            Assert.Equal("عملیات موفق", Common.GetResponseMessage(ResponseLanguage.Farsi, "00"));
            // ConvertPurchaseTypes reads code*name pairs, so 2 maps to B.
            Assert.Equal("B", Common.ConvertPurchaseTypes("1*A*2*B")["2"]);
            // This minimum of 1000 is why RuleTests expects 999 to be refused.
            Assert.Equal(1000, Common.MinimumAmount);
            // LogPath comes from the LogPath app setting.
            Assert.Equal(ConfigurationManager.AppSettings["LogPath"], Common.LogPath);
        }

        /// <summary>
        /// Records only writes that carry a category, as category:message, which is the overload
        /// TraceAppender calls here. The plain overloads do nothing, so no other text gets mixed
        /// in.
        /// </summary>
        private class CategoryListener : TraceListener
        {
            /// <summary>
            /// Starts empty, so the assertion compares exactly the text written.
            /// </summary>
            internal string Written = string.Empty;

            public override void Write(string message, string category)
            {
                Written += category + ":" + message;
            }

            public override void Write(string message)
            {
            }

            public override void WriteLine(string message)
            {
            }
        }
    }
}
