/*
 * Exposes payment-terminal operations to COM clients and sends each call to either a serial or a
 * network transport object. SetCom or SetLan picks the transport and records the choice in
 * _mediaType. Initialization stores the language, timeout and async mode, initializes whichever
 * transport exists, and forwards that transport's card-swiped and result events to the factory's
 * own events. Each operation then checks _mediaType, calls the matching method on that transport
 * and returns its result, logging some purchase and data results. The expected order is a Set
 * call, then Initialization (SetCom also initializes a new serial transport itself), then
 * operations, then Dispose.
 */
using System;
using System.Runtime.InteropServices;
using DALLEVO.PcPos.BaseClasses;
using DALLEVO.PcPos.Infrastructure;
using MessageEngine;
using Sep.Logger;

namespace DALLEVO.PcPos
{
    /// <summary>
    /// COM entry point that holds at most one transport. SetLan disposes and drops the serial
    /// one and SetCom drops the network one. _mediaType decides where each call goes; when it is
    /// neither Com nor Network, calls return null.
    /// </summary>
    [ComVisible(true)]
    [ProgId("DALLEVO.PcPosFactory")]
    [Guid("E34FF72F-040D-4EB7-BC9E-DE28ACF72EE8")]
    [ComSourceInterfaces(typeof(IPcPosFactoryEventBase), typeof(IPcPosFactory))]
    [ClassInterface(ClassInterfaceType.None)]
    public class PcPosFactory : IPcPosFactory, IDisposable
    {
        
        /// <summary>
        /// Forwarded from the active transport. Initialization wires them, taking whatever handlers
        /// are attached at that moment.
        /// </summary>
        public event ALDEFENCardSwipedDelegate CardSwiped;
        /// <summary>
        /// Reading this event inside the class gives its current handler list, or null when none is
        /// attached. Initialization adds that list to the transport's event, so the transport
        /// invokes the host's handlers when it raises the event.
        /// </summary>
        public event ALDEFENPosResultReceivedDelegate PosResultReceived;
        public string SSPQRFlag;
        /// <summary>
        /// Every log call shares the single LogEvent ev and passes the fixed string "10000" as its
        /// second argument.
        /// </summary>
        internal SimpleLogListener logListener;
        LogEvent ev;

        /// <summary>
        /// Only the logging objects are made here. No transport exists until SetCom or SetLan runs.
        /// </summary>
        public PcPosFactory()
        {
            logListener = new SimpleLogListener();
            logListener.Folder = "PcPosFactory";
            ev = new LogEvent("PcPosFactory");
        }

        /// <summary>
        /// These two objects are created only by SetLan and SetCom. The operations and Dispose
        /// reach them only through the _mediaType check.
        /// </summary>
        private AldefenNetwork _network;
        private AldefenCom _com;
        /// <summary>
        /// These hold the factory's handler lists as they stood at the end of the previous
        /// Initialization, so the next call can unsubscribe exactly what it subscribed. Example:
        /// the first call with handler A stores A. After the host adds B, the next call removes A
        /// from the transport and adds the combined A+B, so each handler is attached once.
        /// </summary>
        private ALDEFENCardSwipedDelegate _forwardedCardSwiped;
        private ALDEFENPosResultReceivedDelegate _forwardedPosResultReceived;

        private ResponseLanguage _language;
        private int _timeout;
        private AsyncType _asyncType;
        /// <summary>
        /// Decides where every operation and Dispose go. Only SetLan (Network) and SetCom (Com) set
        /// it; before either runs it holds the enum's default value.
        /// </summary>
        private MediaType _mediaType;
        private int TransactionState = 0;

        /// <summary>
        /// These settings are stored so SetCom can reuse them for a new serial transport. SetLan
        /// does not call this, so the network channel is built only when Initialization runs after
        /// SetLan.
        /// </summary>
        public void Initialization(ResponseLanguage language, int timeout, AsyncType asyncType)
        {
            // The settings are stored before any transport is touched, so a later SetCom sees
            // these values even when no transport exists yet.
            _language = language;
            _timeout = timeout;
            _asyncType = asyncType;
            // Before any Set call both transports are null, so neither block runs and only the
            // settings and handler snapshots are stored.
            if (_com != null)
            {
                // The transport's own Initialization runs before its events are rewired. For the
                // serial transport, this is where a SerialChannel is built on PortName and
                // BaudRate if it has none.
                _com.Initialization(_language, _timeout, _asyncType);
                // Removing what was forwarded before adding keeps one subscription per handler when
                // Initialization runs repeatedly. Handlers added to the factory events later are
                // not forwarded until Initialization runs again.
                _com.ALDEFENCardSwiped -= _forwardedCardSwiped;
                _com.ALDEFENCardSwiped += CardSwiped;
                _com.ALDEFENPosResultReceived -= _forwardedPosResultReceived;
                _com.ALDEFENPosResultReceived += PosResultReceived;
                ev.addMessage("Method : Initialization in com, Timeout : " + _timeout + ", Language : " + language + ", AsyncType : " + asyncType);
                logListener.log(ev, "10000");
            }
            // Same order as the serial block: initialize the transport, then replace the
            // previously forwarded handlers with the current ones.
            if (_network != null)
            {
                _network.Initialization(_language, _timeout, _asyncType);
                _network.ALDEFENCardSwiped -= _forwardedCardSwiped;
                _network.ALDEFENCardSwiped += CardSwiped;
                _network.ALDEFENPosResultReceived -= _forwardedPosResultReceived;
                _network.ALDEFENPosResultReceived += PosResultReceived;
                ev.addMessage("Method : Initialization in network, Timeout : " + _timeout + ", Language : " + language + ", AsyncType : " + asyncType);
                logListener.log(ev, "10000");
            }
            // The snapshots are updated only after both transports are rewired, because each block
            // first has to remove the handlers forwarded by the previous call.
            _forwardedCardSwiped = CardSwiped;
            _forwardedPosResultReceived = PosResultReceived;
        }


        /// <summary>
        /// Switches routing to the network transport and disposes and drops the serial one. An
        /// existing network transport only gets its IP and ReInitialization flag updated; its
        /// channel is kept. Every shown path returns true.
        /// </summary>
        public bool SetLan(string ip)
        {
            // Disposing the serial transport sends its dispose message and disconnects the port
            // before routing switches to the network.
            if (_com != null)
            {
                _com.Dispose();
            }
            _com = null;
            // Routing changes here, so every operation goes down the network path from now on,
            // even before that transport is initialized.
            _mediaType = MediaType.Network;
            bool flag = false;
            if (_network == null)
            {
                // Event forwarding for a new network transport also waits for the next
                // Initialization call. Until then its card-swiped and result events do not reach
                // the factory's handlers.
                _network = new AldefenNetwork(ip);
                flag = true;
            }
            else if (_network != null)
            {
                // Updating keeps the same transport object, so handlers that an earlier
                // Initialization attached to it stay in place.
                _network.SetIpPort(ip);
                flag = true;
            }

            if (_network == null)
            {
                return false;
            }
            else
            {
                return flag;
            }
        }

        /// <summary>
        /// The baud rate is fixed at 19200. A new transport is initialized at once with the stored
        /// settings; if Initialization was never called, those are the field defaults, such as
        /// timeout 0.
        /// </summary>
        public bool SetCom(string comPort)
        {
            // Every serial transport made here uses this baud rate, so two transports differ only
            // in port name. That is why the existing-transport branch compares names alone.
            int baudRate = 19200;
            // The network transport is dropped before Initialization is called below, so that call
            // touches only the serial transport.
            _network = null;
            _mediaType = MediaType.Com;
            var flag = false;

            if (_com == null)
            {
                // Calling Initialization next also forwards the factory's current event handlers
                // to this object. Its removal step targets a transport that never had the old
                // snapshot attached.
                _com = new AldefenCom(comPort, baudRate);
                flag = true;
                Initialization(_language, _timeout, _asyncType);
            }
            else if (_com != null)
            {
                // string.Compare is case-sensitive, so "COM3" and "com3" count as different ports
                // and cause a rebuild. A matching name leaves the existing transport untouched.
                if (string.Compare(_com.PortName, comPort) != 0)
                {
                    // The old transport sends its dispose message and disconnects before the new
                    // port is opened.
                    _com.Dispose();
                    _com = new AldefenCom(comPort, baudRate);
                    // Initialization is called again because the new object has no handlers
                    // attached. The disposed transport keeps whatever it had.
                    Initialization(_language, _timeout, _asyncType);
                }
                // flag becomes true whether or not the port changed, so a repeated call with the
                // same name reports success without touching the transport.
                flag = true;
            }
            if (_com == null)
            {
                return false;
            }

            return flag;
        }

        /// <summary>
        /// The operations below forward to the transport picked by _mediaType and return null when
        /// neither is selected.
        /// </summary>
        public IPosResult PaymentServiceRequest()
        {
            // Each operation checks Com first, then Network, and _mediaType holds one value, so at
            // most one branch runs. A Com value means SetCom set _com, because SetLan changes
            // _mediaType whenever it nulls _com, and the reverse holds for Network.
            if (_mediaType == MediaType.Com)
                return _com.PaymentServiceRequest();
            if (_mediaType == MediaType.Network)
                return _network.PaymentServiceRequest();
            return null;
        }

        /// <summary>
        /// The four strings are passed to the transport as given; this class does not check the
        /// amounts.
        /// </summary>
        public IPosResult PaymentServiceSendAmount(string mainAmount, string amounts, string additionalData, string referenceData)
        {
            if (_mediaType == MediaType.Com)
                return _com.PaymentServiceSendAmount(mainAmount, amounts, additionalData, referenceData);
            if (_mediaType == MediaType.Network)
                return _network.PaymentServiceSendAmount(mainAmount, amounts, additionalData, referenceData);
            return null;
        }

        /// <summary>
        /// The result is logged only when it carries a terminal id. Results without one are
        /// returned unlogged.
        /// </summary>
        public IPosResult PaymentServiceSendData(string InputData, string additionalData, string referenceData, string ReservedData)
        {
            // _result has the concrete type PosResult so that TerminalId can be read for the
            // logging test. It goes back to the caller as IPosResult.
            PosResult _result;
            if (_mediaType == MediaType.Com)
            {
                _result = _com.PaymentServiceSendData(InputData, additionalData, referenceData, ReservedData);
                // Example: a result without a terminal id is returned with no log line, and a null
                // result is returned as null without being logged.
                if (_result != null && !string.IsNullOrEmpty(_result.TerminalId))
                {
                    // The result is appended through its string conversion, so what the log shows
                    // depends on how PosResult turns itself into text.
                    ev.addMessage("Method : PaymentServiceSendData Called and result = " + _result);
                    logListener.log(ev, "10000");
                }
                return _result;
            }
            if (_mediaType == MediaType.Network)
            {
                _result = _network.PaymentServiceSendData(InputData, additionalData, referenceData, ReservedData);
                if (_result != null && !string.IsNullOrEmpty(_result.TerminalId))
                {
                    ev.addMessage("Method : PaymentServiceSendData Called and result = " + _result);
                    logListener.log(ev, "10000");
                }
                return _result;
            }
            return null;
        }


        /// <summary>
        /// The balance query forwards with no arguments and no logging.
        /// </summary>
        public IPosResult Balance()
        {
            if (_mediaType == MediaType.Com)
                return _com.Balance();
            if (_mediaType == MediaType.Network)
                return _network.Balance();
            return null;
        }
        /// <summary>
        /// rrnBuff is passed on unchanged to the transport's Inquiry.
        /// </summary>
        public IPosResult Inquiry(string rrnBuff)
        {
            if (_mediaType == MediaType.Com)
                return _com.Inquiry(rrnBuff);
            if (_mediaType == MediaType.Network)
                return _network.Inquiry(rrnBuff);
            return null;
        }

        /// <summary>
        /// The public name PrintLastReciept calls the transport's lower-case printLastReciept.
        /// </summary>
        public IPosResult PrintLastReciept()
        {
            if (_mediaType == MediaType.Com)
                return _com.printLastReciept();
            if (_mediaType == MediaType.Network)
                return _network.printLastReciept();
            return null;
        }

        public IPosResult PosStarterPurchaseInit()
        {
            if (_mediaType == MediaType.Com)
                return _com.PosStarterPurchaseInit();
            if (_mediaType == MediaType.Network)
                return _network.PosStarterPurchaseInit();
            return null;
        }
        public IPosResult PosStarterPurchaseInitFara()
        {
            if (_mediaType == MediaType.Com)
                return _com.PosStarterPurchaseInitFara();
            if (_mediaType == MediaType.Network)
                return _network.PosStarterPurchaseInitFara();
            return null;
        }
        /// <summary>
        /// QRAmount stays a string here, and any parsing is left to the transport.
        /// </summary>
        public IPosResult PosStarterQRPurchaseInit(string QRAmount)
        {
            if (_mediaType == MediaType.Com)
                return _com.PosStarterQRPurchaseInit(QRAmount);
            if (_mediaType == MediaType.Network)
                return _network.PosStarterQRPurchaseInit(QRAmount);
            return null;
        }
        public IPosResult PosStarterQRInqueryInit(string QRID)
        {
            if (_mediaType == MediaType.Com)
                return _com.PosStarterQRInqueryInit(QRID);
            if (_mediaType == MediaType.Network)
                return _network.PosStarterQRInqueryInit(QRID);
            return null;
        }


        /// <summary>
        /// For hosts that poll in Async mode instead of taking the events.
        /// </summary>
        public IPosResult getResult()
        {
            if (_mediaType == MediaType.Com)
                return _com.getResult();
            if (_mediaType == MediaType.Network)
                return _network.getResult();
            return null;
        }

        /// <summary>
        /// Returns 0 instead of null when neither media type matches, because the result is an int.
        /// Otherwise the transport's value is passed through.
        /// </summary>
        public int IsDataRecieved()
        {
            if (_mediaType == MediaType.Com)
                return _com.IsDataRecieved();
            if (_mediaType == MediaType.Network)
                return _network.IsDataRecieved();
            return 0;
        }

        /// <summary>
        /// The public name PosWaitForResult calls the transport's WaitForResult.
        /// </summary>
        public IPosResult PosWaitForResult()
        {
            if (_mediaType == MediaType.Com)
                return _com.WaitForResult();
            if (_mediaType == MediaType.Network)
                return _network.WaitForResult();
            return null;
        }

        /// <summary>
        /// The optional arguments and their -1 or null defaults are passed on unchanged; the
        /// transport decides what they mean. Logging follows the terminal-id rule.
        /// </summary>
        public IPosResult PosStarterPurchase(string mainAmount, string amounts, string additionalData, string referenceData, int purchaseType, string ValidTerminalID = null, string PurchaseID = null, string ReserveData = null, int ReserveFlag = -1, string Amount_Iban = null, long totalAmount = -1)
        {
            // All arguments reach the transport in the order declared here. Several neighbouring
            // parameters share the string type, so swapping two of them on either side would still
            // compile but would send values to the wrong place.
            PosResult _result;
            if (_mediaType == MediaType.Com)
            {
                _result = _com.PosStarterPurchase(mainAmount, amounts, additionalData, referenceData, purchaseType, ValidTerminalID, PurchaseID, ReserveData, ReserveFlag, Amount_Iban, totalAmount);
                if (_result != null && !string.IsNullOrEmpty(_result.TerminalId))
                {
                    ev.addMessage("Method : PosStarterPurchase Called and result = " + _result);
                    logListener.log(ev, "10000");
                }
                return _result;
            }
            if (_mediaType == MediaType.Network)
            {
                _result = _network.PosStarterPurchase(mainAmount, amounts, additionalData, referenceData, purchaseType, ValidTerminalID, PurchaseID, ReserveData, ReserveFlag, Amount_Iban, totalAmount);
                if (_result != null && !string.IsNullOrEmpty(_result.TerminalId))
                {
                    ev.addMessage("Method : PosStarterPurchase Called and result = " + _result);
                    logListener.log(ev, "10000");
                }
                return _result;
            }
            return null;
        }

        /// <summary>
        /// The result is logged only when it carries a terminal id.
        /// </summary>
        public IPosResult PosStarterQR724Purchase(string QRID)
        {
            PosResult _result;
            if (_mediaType == MediaType.Com)
            {
                _result = _com.PosStarterQR724Purchase(QRID);
                if (_result != null && !string.IsNullOrEmpty(_result.TerminalId))
                {
                    ev.addMessage("Method : PosStarterQR724Purchase Called and result = " + _result);
                    logListener.log(ev, "10000");
                }
                return _result;
            }
            if (_mediaType == MediaType.Network)
            {
                _result = _network.PosStarterQR724Purchase(QRID);
                if (_result != null && !string.IsNullOrEmpty(_result.TerminalId))
                {
                    ev.addMessage("Method : PosStarterQR724Purchase Called and result = " + _result);
                    logListener.log(ev, "10000");
                }
                return _result;
            }
            return null;
        }

        /// <summary>
        /// Unlike PosStarterPurchase, this QR variant returns the transport's result without any
        /// logging.
        /// </summary>
        public IPosResult PosStarterPurchase_QR(string mainAmount, string amounts, string additionalData, string referenceData, int purchaseType, string QRCode, string ValidTerminalID = null, string PurchaseID = null)
        {
            if (_mediaType == MediaType.Com)
                return _com.PosStarterPurchase_QR(mainAmount, amounts, additionalData, referenceData, purchaseType, QRCode, ValidTerminalID, PurchaseID);
            if (_mediaType == MediaType.Network)
                return _network.PosStarterPurchase_QR(mainAmount, amounts, additionalData, referenceData, purchaseType, QRCode, ValidTerminalID, PurchaseID);
            return null;
        }
        /// <summary>
        /// The optional arguments and their defaults are passed on unchanged. The result is logged
        /// only when it carries a terminal id.
        /// </summary>
        public IPosResult PcStarterPurchase(string mainAmount, string amounts, string additionalData, string referenceData, string ValidTerminalID = null, string PurchaseID = null, string ReserveData = null, int ReserveFlag = -1, string Amount_Iban = null, long totalAmount = -1)
        {
            // Same argument order as PosStarterPurchase, but without purchaseType, which this
            // variant does not take.
            PosResult _result;
            if (_mediaType == MediaType.Com)
            {
                _result = _com.PcStarterPurchase(mainAmount, amounts, additionalData, referenceData, ValidTerminalID, PurchaseID, ReserveData, ReserveFlag, Amount_Iban, totalAmount);
                if (_result != null && !string.IsNullOrEmpty(_result.TerminalId))
                {
                    ev.addMessage("Method : PcStarterPurchase Called and result = " + _result);
                    logListener.log(ev, "10000");
                }
                return _result;
            }
            if (_mediaType == MediaType.Network)
            {
                _result = _network.PcStarterPurchase(mainAmount, amounts, additionalData, referenceData, ValidTerminalID, PurchaseID, ReserveData, ReserveFlag, Amount_Iban, totalAmount);
                if (_result != null && !string.IsNullOrEmpty(_result.TerminalId))
                {
                    ev.addMessage("Method : PcStarterPurchase Called and result = " + _result);
                    logListener.log(ev, "10000");
                }
                return _result;
            }
            return null;
        }

        /// <summary>
        /// No logging here: the transport's result is returned as it is.
        /// </summary>
        public IPosResult PcStarterPurchase_QR(string mainAmount, string amounts, string additionalData, string referenceData, string QRCode, string ValidTerminalID = null, string PurchaseID = null)
        {
            if (_mediaType == MediaType.Com)
                return _com.PcStarterPurchase_QR(mainAmount, amounts, additionalData, referenceData, QRCode, ValidTerminalID, PurchaseID);
            if (_mediaType == MediaType.Network)
                return _network.PcStarterPurchase_QR(mainAmount, amounts, additionalData, referenceData, QRCode, ValidTerminalID, PurchaseID);
            return null;
        }

        public IPosResult PcStarterInquery_QR(string QRCode)
        {
            if (_mediaType == MediaType.Com)
                return _com.PcStarterInquery_QR(QRCode);
            if (_mediaType == MediaType.Network)
                return _network.PcStarterInquery_QR(QRCode);
            return null;
        }
        /// <summary>
        /// Both id strings are passed on as given; this class neither splits nor checks them.
        /// </summary>
        public IPosResult GetBillProperties(string billIds, string paymentIds)
        {
            if (_mediaType == MediaType.Com)
                return _com.GetBillProperties(billIds, paymentIds);
            if (_mediaType == MediaType.Network)
                return _network.GetBillProperties(billIds, paymentIds);
            return null;
        }
        public IPosResult GetGenerateBill()
        {
            if (_mediaType == MediaType.Com)
                return _com.GetGenerateBill();
            if (_mediaType == MediaType.Network)
                return _network.GetGenerateBill();
            return null;
        }
        /// <summary>
        /// billId and paymentId are forwarded in that order together with the two data strings.
        /// </summary>
        public IPosResult BillPayment(string billId, string paymentId, string additionalData, string referenceData)
        {
            if (_mediaType == MediaType.Com)
                return _com.BillPayment(billId, paymentId, additionalData, referenceData);
            if (_mediaType == MediaType.Network)
                return _network.BillPayment(billId, paymentId, additionalData, referenceData);
            return null;
        }
        public IPosResult BillRequest()
        {
            if (_mediaType == MediaType.Com)
                return _com.BillRequest();

            if (_mediaType == MediaType.Network)
                return _network.BillRequest();
            return null;
        }
        /// <summary>
        /// The PhoneBillType value chosen by the caller is passed to the transport unchanged.
        /// </summary>
        public IPosResult MCIBillInquery(string mciNumber, PhoneBillType mciBillType)
        {
            if (_mediaType == MediaType.Com)
                return _com.MCIBillInquery(mciNumber, mciBillType);
            if (_mediaType == MediaType.Network)
                return _network.MCIBillInquery(mciNumber, mciBillType);
            return null;
        }
        public IPosResult MCIBillPayment(string mciNumber, PhoneBillType mciBillType, string additionalData, string referenceData)
        {
            if (_mediaType == MediaType.Com)
                return _com.MCIBillPayment(mciNumber, mciBillType, additionalData, referenceData);
            if (_mediaType == MediaType.Network)
                return _network.MCIBillPayment(mciNumber, mciBillType, additionalData, referenceData);
            return null;
        }
        public IPosResult MCIBillRequest()
        {
            if (_mediaType == MediaType.Com)
                return _com.MCIBillRequest();
            if (_mediaType == MediaType.Network)
                return _network.MCIBillRequest();
            return null;
        }
        /// <summary>
        /// Only the two data strings are forwarded; nothing else is added to the request here.
        /// </summary>
        public IPosResult PinCharge(string additionalData, string referenceData)
        {
            if (_mediaType == MediaType.Com)
                return _com.PinCharge(additionalData, referenceData);
            if (_mediaType == MediaType.Network)
                return _network.PinCharge(additionalData, referenceData);
            return null;
        }
        /// <summary>
        /// mobileNumber is passed on as given, with no format check in this class.
        /// </summary>
        public IPosResult TopupCharge(string mobileNumber, string additionalData, string referenceData)
        {
            if (_mediaType == MediaType.Com)
                return _com.TopupCharge(mobileNumber, additionalData, referenceData);
            if (_mediaType == MediaType.Network)
                return _network.TopupCharge(mobileNumber, additionalData, referenceData);
            return null;
        }
        /// <summary>
        /// All eight arguments are forwarded in declared order. The date, time, serial and pin
        /// strings sit next to each other with the same type, so a swap would compile and send the
        /// wrong values.
        /// </summary>
        public IPosResult GetReport(ReportAction reportAction, ReportFilterType reportFilterType, string reportFromDate, string reportToDate, string serialId, string terminalPin, string fromTime, string toTime)
        {
            if (_mediaType == MediaType.Com)
                return _com.GetReport(reportAction, reportFilterType, reportFromDate, reportToDate, serialId, terminalPin, fromTime, toTime);
            if (_mediaType == MediaType.Network)
                return _network.GetReport(reportAction, reportFilterType, reportFromDate, reportToDate, serialId, terminalPin, fromTime, toTime);
            return null;
        }
        public IPosResult GetAuthorizedOperations()
        {
            if (_mediaType == MediaType.Com)
                return _com.GetAuthorizedOperations();
            if (_mediaType == MediaType.Network)
                return _network.GetAuthorizedOperations();
            return null;
        }
        public IPosResult ConnectionTest()
        {
            if (_mediaType == MediaType.Com)
                return _com.ConnectionTest();
            if (_mediaType == MediaType.Network)
                return _network.ConnectionTest();
            return null;
        }
        /// <summary>
        /// The public name TerminalID calls the transport's GetTerminalNumber.
        /// </summary>
        public IPosResult TerminalID()
        {
            if (_mediaType == MediaType.Com)
                return _com.GetTerminalNumber();
            if (_mediaType == MediaType.Network)
                return _network.GetTerminalNumber();
            return null;
        }

        /// <summary>
        /// Same shape as the MCI inquiry, with phoneNumber and PhoneBillType forwarded unchanged.
        /// </summary>
        public IPosResult TCIBillInquery(string phoneNumber, PhoneBillType phoneBillType)
        {
            if (_mediaType == MediaType.Com)
                return _com.TCIBillInquery(phoneNumber, phoneBillType);
            if (_mediaType == MediaType.Network)
                return _network.TCIBillInquery(phoneNumber, phoneBillType);
            return null;
        }
        public IPosResult TCIBillPayment(string phoneNumber, PhoneBillType phoneBillType, string additionalData, string referenceData)
        {
            if (_mediaType == MediaType.Com)
                return _com.TCIBillPayment(phoneNumber, phoneBillType, additionalData, referenceData);
            if (_mediaType == MediaType.Network)
                return _network.TCIBillPayment(phoneNumber, phoneBillType, additionalData, referenceData);
            return null;
        }

        public IPosResult TCIBillRequest()
        {
            if (_mediaType == MediaType.Com)
                return _com.TCIBillRequest();
            if (_mediaType == MediaType.Network)
                return _network.TCIBillRequest();
            return null;
        }

        /// <summary>
        /// Returns the active transport's transaction type, or None when no media type is selected.
        /// </summary>
        public TransactionType GetTransactionType()
        {
            // Reads the transport's ALDEFENTransactionType member instead of calling a method.
            // TransactionType.None is returned only when _mediaType is neither Com nor Network.
            if (_mediaType == MediaType.Com)
                return _com.ALDEFENTransactionType;
            if (_mediaType == MediaType.Network)
                return _network.ALDEFENTransactionType;
            return TransactionType.None;
        }

        /// <summary>
        /// Only the transport matching _mediaType is disposed. SetLan and SetCom always leave that
        /// field set and null the other one.
        /// </summary>
        public void Dispose()
        {
            // Neither the disposed transport reference nor _mediaType is cleared, so an operation
            // called afterwards is still sent to the disposed transport.
            if (_mediaType == MediaType.Com)
                _com.Dispose();
            if (_mediaType == MediaType.Network)
                _network.Dispose();
        }
    }
}
