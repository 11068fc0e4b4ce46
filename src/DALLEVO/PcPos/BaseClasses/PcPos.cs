/*
 * Drives a payment terminal from the PC. Request builders fill numbered ISO 8583-style fields,
 * sign them with a MAC in field 64 and hand them to Channel. Transaction methods send these
 * requests and then wait for the reply. In Sync mode a loop polls DataReceived and SepTimer; in
 * Async mode results arrive through the ALDEFENCardSwiped and ALDEFENPosResultReceived events.
 * ALDEFENSerialResultReceived handles every incoming message, sends ACKs and moves ALDEFENMsgState
 * from Start through CardSwiped or ResultReceived to End. Creation must run before Initialization,
 * and EndOfTransaction resets the state and releases the channel and timers.
 */
namespace DALLEVO.PcPos.BaseClasses
{
    using MessageEngine;
    using DALLEVO.PcPos.Infrastructure;
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Globalization;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Xml;
    using Sep.Logger;

    internal abstract class PcPos : IPcPos
    {
        internal bool ReInitialization;
        /// <summary>
        /// Set to true when the terminal answers with an ACK or NAK in field 39, and cleared by
        /// every request builder. AckNakResultReceived reads it to decide whether a locally built
        /// NAK stands in for the missing answer.
        /// </summary>
        internal bool WaitForAckNak;
        /// <summary>
        /// Wait flag shared by the sync wait loops, which poll it every 100 ms. The
        /// incoming-message handler and both timer callbacks set it, and every request builder
        /// clears it before a send.
        /// </summary>
        internal bool DataReceived;
        /// <summary>
        /// Language passed to Common.GetResponseMessage and ConvertValidatedPosResult for every
        /// response description; only Initialization sets it.
        /// </summary>
        private DALLEVO.PcPos.Infrastructure.ResponseLanguage _language;
        /// <summary>
        /// When Network, transactions connect Channel before sending and Dispose closes its socket;
        /// any other media type skips both steps.
        /// </summary>
        protected DALLEVO.PcPos.Infrastructure.MediaType ALDEFENMediaType;
        /// <summary>
        /// Backing store of ALDEFENMsgState. A new instance starts at Start, which is the only
        /// state TransactionInitialization will replace with a requested one.
        /// </summary>
        private DALLEVO.PcPos.Infrastructure.MsgState _msgStatePcStart = DALLEVO.PcPos.Infrastructure.MsgState.Start;
        private DALLEVO.PcPos.Infrastructure.AsyncType _asyncType;
        /// <summary>
        /// Overall response timer. Its timeout event runs RaiseTimeoutPcPosMsg, and every sync wait
        /// loop stops once its EndofTimer turns true.
        /// </summary>
        internal SepTimer SepTimer;
        /// <summary>
        /// Second timer, armed after each send with a value chosen per operation (10000, 5000 or 0
        /// in this class). Its event runs AckNakResultReceived.
        /// </summary>
        internal SepTimer AckNakTimer;
        internal int Timeout;
        /// <summary>
        /// Result object returned by nearly every public method. The wait paths assign the return
        /// value of Pack.ConvertValidatedPosResult to it, so a reference taken earlier may keep
        /// pointing at an older result.
        /// </summary>
        internal PosResult ALDEFENPosResult;
        /// <summary>
        /// Final terminal message kept in Sync mode. The incoming-message handler copies it from
        /// Channel.PosMsg, and the wait loops convert it once the state is End.
        /// </summary>
        internal MessageEngine.PcPosMsg PcPosMsgResult;
        /// <summary>
        /// Operation under way, written at the start of each transaction method. The
        /// incoming-message handler uses it to decide whether a timeout response in the Start state
        /// ends the exchange, and it can switch it to QRTransaction.
        /// </summary>
        internal TransactionType ALDEFENTransactionType;
        /// <summary>
        /// Chosen from the PurchaseID length by PosStarterPurchase and PcStarterPurchase and read
        /// by the purchase builders for fields 24 and 25. Nothing resets it, so a call with an
        /// empty PurchaseID keeps the choice made by the previous call.
        /// </summary>
        internal MultiPurchaseID SSPpurchaseType;
        /// <summary>
        /// Index-to-account table read from configuration by Initialization. When it holds entries,
        /// PcStarterPurchase and PcStarterPurchase_QR take amounts as account;amount pairs and map
        /// them onto these indexes instead of summing a comma list.
        /// </summary>
        private Dictionary<int, string> ShebaRepository;
        /// <summary>
        /// Logger and its log event, both rebuilt by every Creation call. Each log step in this
        /// class adds a message to ev and passes ev to logListener with the same fixed code.
        /// </summary>
        internal SimpleLogListener logListener;
        private LogEvent ev;

        /// <summary>
        /// Setting the mode also pushes it into SepTimer when that timer exists, so the timer runs
        /// in the same Sync or Async mode as this object. Set it only after Creation if the timer
        /// should pick it up.
        /// </summary>
        internal DALLEVO.PcPos.Infrastructure.AsyncType AsyncType
        {
            get
            {
                return _asyncType;
            }
            set
            {
                _asyncType = value;
                if (SepTimer != null)
                {
                    SepTimer.AsyncType = value;
                }
            }
        }
        /// <summary>
        /// Every change is copied to Channel.MsgStatePcStart when a channel exists, so the channel
        /// and this class see the same step. Write the state through this property, never through
        /// the backing field, or the two drift apart.
        /// </summary>
        internal DALLEVO.PcPos.Infrastructure.MsgState ALDEFENMsgState
        {
            get
            {
                return _msgStatePcStart;
            }
            set
            {
                _msgStatePcStart = value;
                if (Channel != null)
                {
                    Channel.MsgStatePcStart = value;
                }
            }
        }

        /// <summary>
        /// Packager attached to every outgoing message before its MAC is computed, and used by the
        /// wait paths to turn messages into PosResult. Initialization creates one if none was set
        /// beforehand.
        /// </summary>
        internal HypercomPackager Pack { get; set; }
        /// <summary>
        /// Transport to the terminal. It may be null; only the Network media type makes
        /// TransactionInitialization reject a null channel.
        /// </summary>
        internal BaseChannel Channel { get; set; }

        /// <summary>
        /// Raised in Async mode by CardSwipedReceived when the terminal reports the first step of
        /// an exchange.
        /// </summary>
        internal event DALLEVO.PcPos.Infrastructure.ALDEFENCardSwipedDelegate ALDEFENCardSwiped;
        /// <summary>
        /// Raised by PosResultReceived with the final result, both in Async mode and for Async
        /// errors reported through ALDEFENRaiseError.
        /// </summary>
        internal event DALLEVO.PcPos.Infrastructure.ALDEFENPosResultReceivedDelegate ALDEFENPosResultReceived;

        /// <summary>
        /// Returns the current result object without waiting. In Async mode it may still hold the
        /// values of the step in progress until ALDEFENPosResultReceived fires.
        /// </summary>
        public PosResult getResult()
        {
            return ALDEFENPosResult;
        }

        /// <summary>
        /// 100 once the terminal's answer is in, else 0.
        /// </summary>
        public int IsDataRecieved()
        {
            return DataReceived ? 100 : 0;
        }

        /// <summary>
        /// Sets up logging and the two timers, and must run before Initialization, which calls
        /// SepTimer.SetTimer. The null checks make timer creation and handler wiring happen only
        /// once, so repeated calls do not attach the timeout handlers twice. The logger and log
        /// event, however, are rebuilt on every call.
        /// </summary>
        protected void Creation()
        {
            logListener = new SimpleLogListener();
            logListener.Folder = "PcPos";
            ev = new LogEvent("PcPos");
            ReInitialization = true;
            if (SepTimer == null)
            {
                SepTimer = new SepTimer();
                SepTimer.ALDEFENPosTimeout += new DALLEVO.PcPos.Infrastructure.ALDEFENPosTimeoutDelegate(RaiseTimeoutPcPosMsg);

                SepTimer.InitTimer();
            }

            if (AckNakTimer == null)
            {
                AckNakTimer = new SepTimer();
                AckNakTimer.ALDEFENPosTimeout += new DALLEVO.PcPos.Infrastructure.ALDEFENPosTimeoutDelegate(AckNakResultReceived);

                AckNakTimer.InitTimer();
            }
        }

        /// <summary>
        /// Prepares a session. It sets the packager, the response timer, a fresh PosResult, the
        /// mode and the language, then loads the Sheba account table from configuration and checks
        /// it against the encrypted setting list. Configuration problems go through
        /// ALDEFENRaiseError with code 73 instead of being thrown. In Sync mode the error therefore
        /// sits in ALDEFENPosResult while the method returns normally; in Async mode it is
        /// delivered through ALDEFENPosResultReceived.
        /// </summary>
        public virtual void Initialization(DALLEVO.PcPos.Infrastructure.ResponseLanguage language, int timeout, DALLEVO.PcPos.Infrastructure.AsyncType asyncType)
        {
            if (Pack == null)
            {
                Pack = new HypercomPackager();
            }
            // Requires Creation to have run first, because SepTimer is created there.
            SepTimer.SetTimer(timeout);
            WaitForAckNak = false;
            // A fresh result for each session; ALDEFENRaiseError below writes into this object.
            ALDEFENPosResult = new PosResult();


            AsyncType = asyncType;
            ALDEFENTransactionType = TransactionType.None;
            _language = language;
            // Fixed key passed to Common.Decryption for every Sheba configuration value.
            byte[] key = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

            ShebaRepository = new Dictionary<int, string>();
            int _totalShebaCount =0;
            // Will hold the decrypted shebasetting list. Element 0 is the expected number of
            // sheba_ entries, and the element at index+1 supplies a check character for the entry
            // with that index.
            string[] _decrepteUniteIpList = null;
            // Enumerating AppSettings yields its keys. The prefixes are compared in lower case, so
            // their case in the configuration file does not matter.
            foreach (var config in ConfigurationManager.AppSettings)
            {
                if (config.ToString().ToLower().StartsWith("shebasetting"))
                {
                    // The value is a dash-separated list of decimal byte values, for example
                    // 12-200-7. Convert.ToByte throws on anything that is not a number from 0 to
                    // 255. This branch has no catch, so a bad shebasetting value escapes
                    // Initialization as an exception.
                    byte[] baa = ConfigurationManager.AppSettings[config.ToString()].Split('-').Select(s => Convert.ToByte(s)).ToArray();
                    // After decryption the ASCII text is cut at the first NUL character, which
                    // drops any trailing padding, and the rest is split on dashes.
                    _decrepteUniteIpList = System.Text.Encoding.ASCII.GetString(Common.Decryption(baa, key)).Split( (char) 0)[0].Split('-');
                    // If element 0 is not a number, TryParse leaves the expected count at 0.
                    int.TryParse(_decrepteUniteIpList[0], out _totalShebaCount);
                }
                else if (config.ToString().ToLower().StartsWith("sheba_"))
                {
                    // A bad sheba_ entry is skipped without notice. Parse, decryption and index
                    // errors all land in the empty catch, and so does a duplicate index, because
                    // Dictionary.Add throws for a key already present.
                    try
                    {
                        byte[] baa = ConfigurationManager.AppSettings[config.ToString()].Split('-').Select(s => Convert.ToByte(s)).ToArray();
                        // The decrypted form is index-value. Element 0 becomes the dictionary key,
                        // and element 1, cut at the first NUL, becomes the stored value.
                        string [] _decrepteUniteShbaSetting= System.Text.Encoding.ASCII.GetString(Common.Decryption(baa, key)).Split('-');
                        string[] SectionSetting = _decrepteUniteShbaSetting[1].Split((char)0);
                        int _index =0;
                        int.TryParse(_decrepteUniteShbaSetting[0],out _index);
                        ShebaRepository.Add(_index, SectionSetting[0]);
                    }
                    catch (Exception)
                    {
                    }

                }
            }

            // Each stored value is checked against the setting list. The character seven places
            // from the end of the value must equal the first character of list element Key+1. For
            // a 26-character value under key 0, character 19 is compared with the first character
            // of element 1. Because the list is read here, any sheba_ entry also needs a
            // shebasetting entry.
            foreach (KeyValuePair<int, string> Key_Value in ShebaRepository)
            {
                if (Key_Value.Value[Key_Value.Value.Length - 7] != _decrepteUniteIpList[Key_Value.Key+1][0])
                {
                    ALDEFENRaiseError("73");
                }
            }

            // The number of loaded entries must equal element 0 of the setting list. With no Sheba
            // keys at all, both are 0 and the check passes.
            if (ShebaRepository.Count!=_totalShebaCount)
            {
                ALDEFENRaiseError("73");
            }
            
        }
       
        /// <summary>
        /// Releases what a transaction holds: it closes the socket on network media, stops both
        /// timers and returns the state to Start. The timer and state part runs only when
        /// ALDEFENPosResult exists, which Initialization ensures.
        /// </summary>
        internal virtual void Dispose()
        {
            if (ALDEFENMediaType == DALLEVO.PcPos.Infrastructure.MediaType.Network && Channel != null)
            {
                Channel.closeSocket();
            }

            if (ALDEFENPosResult != null)
            {
                if (SepTimer != null)
                {
                    SepTimer.UnSetTimer();
                }
                if (AckNakTimer != null)
                {
                    AckNakTimer.UnSetTimer();
                }
                ALDEFENMsgState = DALLEVO.PcPos.Infrastructure.MsgState.Start;
            }
        }

        /// <summary>
        /// Builds the timeout notice. The wait loops send it to the terminal and then convert it
        /// into the caller's result, so a timed-out call reports whatever ConvertValidatedPosResult
        /// makes of this outgoing message. All builders share its shape: MTI Common.ALDEFENMti, the
        /// operation code in field 3, local time in field 12, month and day in field 13, field 25,
        /// a MAC in field 64 and an empty header.
        /// </summary>
        internal MessageEngine.PcPosMsg CreateTimeoutPcPosMsg(HypercomPackager pack)
        {
            MessageEngine.PcPosMsg posMsg = new MessageEngine.PcPosMsg(Common.ALDEFENMti);
            posMsg.set(new ISOField(3, Common.ALDEFENTimeout));
            // Field 12 holds hour, minute and second as six digits, and field 13 holds month and
            // day as four digits; no year is sent.
            posMsg.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            posMsg.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            posMsg.set(new ISOField(25, "14"));
            // The packager must be attached before mac_pack is called, and every data field is set
            // before this MAC step. Field 64 is added last, so any new field belongs above this
            // point.
            posMsg.setPackager(pack);            
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, posMsg.mac_pack());
            posMsg.set(new ISOBinaryField(64, mac));
            
            posMsg.setHeader(new byte[0]);
            return posMsg;
        }
        /// <summary>
        /// Same layout as the timeout notice, with the cancel code in field 3.
        /// </summary>
        internal MessageEngine.PcPosMsg CreateDisposePcPosMsg(HypercomPackager pack)
        {
            MessageEngine.PcPosMsg posMsg = new MessageEngine.PcPosMsg(Common.ALDEFENMti);
            posMsg.set(new ISOField(3, Common.ALDEFENCancle));
            posMsg.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            posMsg.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            posMsg.set(new ISOField(25, "14"));
            posMsg.setPackager(pack);
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, posMsg.mac_pack());
            posMsg.set(new ISOBinaryField(64, mac));

            posMsg.setHeader(new byte[0]);
            return posMsg;
        }

        /// <summary>
        /// Acknowledges a terminal message. When the incoming message carries field 41, it is
        /// echoed back left-padded with zeros to eight characters, so 1234 becomes 00001234. With a
        /// null message, or one without field 41, the ACK carries no field 41.
        /// </summary>
        internal MessageEngine.PcPosMsg CreateAckPcPosMsg(HypercomPackager pack, MessageEngine.PcPosMsg posMsg)
        {

            MessageEngine.PcPosMsg _posMsg = new MessageEngine.PcPosMsg(Common.ALDEFENMti);
            _posMsg.set(new ISOField(3, Common.ALDEFENAck));
            _posMsg.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            _posMsg.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            _posMsg.set(new ISOField(25, "14"));

            if (posMsg != null && posMsg.hasField(41))
            {
                _posMsg.set(new ISOField(41, (posMsg.getString(41)).PadLeft(8, '0')));
            }
            _posMsg.setPackager(pack);
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, _posMsg.mac_pack());
            _posMsg.set(new ISOBinaryField(64, mac));

            _posMsg.setHeader(new byte[0]);
            return _posMsg;
        }

        /// <summary>
        /// Negative acknowledgement with the same field 41 echo as the ACK. The wait loops call it
        /// with null, so their NAK carries no field 41.
        /// </summary>
        internal MessageEngine.PcPosMsg CreateNakPcPosMsg(HypercomPackager pack, MessageEngine.PcPosMsg posMsg)
        {
            MessageEngine.PcPosMsg _posMsg = new MessageEngine.PcPosMsg(Common.ALDEFENMti);
            _posMsg.set(new ISOField(3, Common.ALDEFENNack));
            _posMsg.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            _posMsg.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            _posMsg.set(new ISOField(25, "14"));
            if (posMsg != null && posMsg.hasField(41))
            {
                _posMsg.set(new ISOField(41, (posMsg.getString(41)).PadLeft(8,'0')));
            }
            _posMsg.setPackager(pack);
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, _posMsg.mac_pack());
            _posMsg.set(new ISOBinaryField(64, mac));

            _posMsg.setHeader(new byte[0]);
            return _posMsg;
        }
        /// <summary>
        /// Same layout as the timeout notice, with the invalid-data code in field 3 and no echo of
        /// field 41.
        /// </summary>
        internal MessageEngine.PcPosMsg CreateInvalidDataPcPosMsg(HypercomPackager pack)
        { 
            MessageEngine.PcPosMsg _posMsg = new MessageEngine.PcPosMsg(Common.ALDEFENMti);
            _posMsg.set(new ISOField(3, Common.ALDEFENInvalid));
            _posMsg.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            _posMsg.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            _posMsg.set(new ISOField(25, "14"));
            
            _posMsg.setPackager(pack);
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, _posMsg.mac_pack());
            _posMsg.set(new ISOBinaryField(64, mac));

            _posMsg.setHeader(new byte[0]);
            return _posMsg;
        }
       /// <summary>
       /// First step of a payment service exchange: field 46 carries Common.ALDEFENStep1 and no
       /// amount is sent. Like every request builder, it first clears WaitForAckNak and
       /// DataReceived. That way the wait after the send cannot end on a flag left over from an
       /// earlier exchange.
       /// </summary>
       internal MessageEngine.PcPosMsg CreatePaymentServiceRequest()
        {
            WaitForAckNak = false;
            DataReceived = false;
            
            MessageEngine.PcPosMsg posMsg = new MessageEngine.PcPosMsg(Common.ALDEFENMti);
            posMsg.set(new ISOField(3, Common.ALDEFENPaymentService));
            
            posMsg.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            posMsg.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            posMsg.set(new ISOField(25, "14"));

            posMsg.set(new ISOField(46, Common.ALDEFENStep1));
            
            posMsg.set(new ISOField(49, Common.ALDEFENCurrency));
            posMsg.setPackager(Pack);
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, posMsg.mac_pack());
            posMsg.set(new ISOBinaryField(64, mac));

            posMsg.setHeader(new byte[0]);
            return posMsg;
        }
        /// <summary>
        /// Balance request: the common fields plus the currency in field 49, with no amount.
        /// </summary>
        internal MessageEngine.PcPosMsg CreateBalance()
        {
            WaitForAckNak = false;
            DataReceived = false;
            MessageEngine.PcPosMsg posMsg = new MessageEngine.PcPosMsg(Common.ALDEFENMti);
            posMsg.set(new ISOField(3, Common.ALDEFENBalance));
            posMsg.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            posMsg.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            posMsg.set(new ISOField(25, "14"));
            posMsg.set(new ISOField(49, Common.ALDEFENCurrency));
            
            posMsg.setPackager(Pack);
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, posMsg.mac_pack());
            posMsg.set(new ISOBinaryField(64, mac));

            posMsg.setHeader(new byte[0]);
            return posMsg;
        }
        /// <summary>
        /// Builds a bill payment, or returns null with valideData false when
        /// Common.ValidatePaymentId gives null or empty for the bill and payment IDs. A
        /// referenceData longer than 100 characters is only logged. CheckReferenceData drops it
        /// only above 150 characters, so 101 to 150 characters are still sent in field 56.
        /// </summary>
        internal MessageEngine.PcPosMsg CreateBillPayment(string billId, string paymentId,string additionalData, string referenceData,out bool valideData)
        {
            WaitForAckNak = false;
            DataReceived = false;
            // Result Id used in log lines, or an empty string when no result exists yet.
            string temp = ALDEFENPosResult == null ? "" : ALDEFENPosResult.Id.ToString();

            if (string.IsNullOrEmpty(Common.ValidatePaymentId(billId, paymentId)))
            {
                valideData = false;
                return null;
            }
            if (referenceData != null && referenceData.Length > 100)
            {
                ev.addMessage("CreateBillPayment referenceData Length Exceed.Id: " + temp + " , referenceData Length: " + referenceData.Length.ToString());
                logListener.log(ev, "10000");
            }

            valideData = true;
            MessageEngine.PcPosMsg posMsg = new MessageEngine.PcPosMsg(Common.ALDEFENMti);
            posMsg.set(new ISOField(3, Common.ALDEFENBill));
            posMsg.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            posMsg.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            posMsg.set(new ISOField(25, "14"));
            posMsg.set(new ISOField(46, Common.ALDEFENStep2));
            
            // additionalData is XML that Common.ConvertXmlToPrintResult and
            // Common.CreatePrintMessage turn into print commands for field 48. When the conversion
            // fails, the field is left out and the problem is logged; a null print string also
            // leaves the field out.
            if (!string.IsNullOrEmpty(additionalData))
            {
                List<PrintItemResult> list; 
                if (Common.ConvertXmlToPrintResult(additionalData,out list))
                {
                    string printCommands = Common.CreatePrintMessage(list);
                    if (printCommands != null)
                    {
                        posMsg.set(new ISOField(48, printCommands));
                    }
                }
                else
                {
                    ev.addMessage("in CreateBillPayment method - pcStarterPurchase additionalDataProblem.Id: " + temp + " ,  additionalData: " + additionalData);
                    logListener.log(ev, "10000");
                }
            }
            posMsg.set(new ISOField(49, Common.ALDEFENCurrency));
            string _referenceData = CheckReferenceData(referenceData);
            if (_referenceData != null)
            {
                posMsg.set(new ISOField(56, _referenceData));
            }
            // Bill ID goes in field 60 and payment ID in field 61, after the reference data.
            posMsg.set(new ISOField(60, billId));
            posMsg.set(new ISOField(61, paymentId));
            posMsg.setPackager(Pack);
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, posMsg.mac_pack());
            posMsg.set(new ISOBinaryField(64, mac));

            posMsg.setHeader(new byte[0]);
            return posMsg;
        }
        /// <summary>
        /// Bill request with the literal 300 in field 46 and no bill or payment IDs.
        /// </summary>
        internal MessageEngine.PcPosMsg CreateBillRequest()
        {
            WaitForAckNak = false;
            DataReceived = false;
            MessageEngine.PcPosMsg posMsg = new MessageEngine.PcPosMsg(Common.ALDEFENMti);
            posMsg.set(new ISOField(3, Common.ALDEFENBill));
            posMsg.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            posMsg.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            posMsg.set(new ISOField(25, "14"));
            posMsg.set(new ISOField(46, "300"));
            posMsg.set(new ISOField(49, Common.ALDEFENCurrency));
            posMsg.setPackager(Pack);
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, posMsg.mac_pack());
            posMsg.set(new ISOBinaryField(64, mac));

            posMsg.setHeader(new byte[0]);
            return posMsg;
        }
        /// <summary>
        /// MCI bill inquiry. The number goes in field 60, and the bill type goes in field 61 as its
        /// numeric enum value, so an enum value of 2 is sent as the text 2.
        /// </summary>
        internal MessageEngine.PcPosMsg CreateMCIBillInquery(string mciNumber, PhoneBillType mciBillType)
        {
            WaitForAckNak = false;
            DataReceived = false;
            MessageEngine.PcPosMsg posMsg = new MessageEngine.PcPosMsg(Common.ALDEFENMti);
            posMsg.set(new ISOField(3, Common.SSPMCIBill));
            posMsg.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            posMsg.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            posMsg.set(new ISOField(25, "14"));
            posMsg.set(new ISOField(46, Common.ALDEFENStep1));
            posMsg.set(new ISOField(49, Common.ALDEFENCurrency));
            posMsg.set(new ISOField(60, mciNumber));
            posMsg.set(new ISOField(61, ((int)mciBillType).ToString()));
            posMsg.setPackager(Pack);
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, posMsg.mac_pack());
            posMsg.set(new ISOBinaryField(64, mac));

            posMsg.setHeader(new byte[0]);
            return posMsg;
        }
        /// <summary>
        /// MCI bill payment as a second step (Common.ALDEFENStep2 in field 46). It adds the same
        /// print, reference and field 60/61 handling as the bill payment builder.
        /// </summary>
        internal MessageEngine.PcPosMsg CreateMCIBillPayment(string mciNumber, PhoneBillType mciBillType, string additionalData,string referenceData)
        {
            WaitForAckNak = false;
            DataReceived = false;
            string temp = ALDEFENPosResult == null ? "" :ALDEFENPosResult.Id.ToString();

            if (referenceData != null && referenceData.Length > 100)
            {
                ev.addMessage("CreateMCIBillPayment referenceData Length Exceed.Id: " + temp + " , referenceData Length: " + referenceData.Length.ToString());
                logListener.log(ev, "10000");
            }

            MessageEngine.PcPosMsg posMsg = new MessageEngine.PcPosMsg(Common.ALDEFENMti);
            posMsg.set(new ISOField(3, Common.SSPMCIBill));
            posMsg.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            posMsg.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            posMsg.set(new ISOField(25, "14"));
            posMsg.set(new ISOField(46, Common.ALDEFENStep2));
            
            if (!string.IsNullOrEmpty(additionalData))
            {
                List<PrintItemResult> list;
                if (Common.ConvertXmlToPrintResult(additionalData,out list))
                {
                    string printCommands = Common.CreatePrintMessage(list);
                    if (printCommands != null)
                    {
                        posMsg.set(new ISOField(48, printCommands));
                    }
                }
                else
                {
                    ev.addMessage("in CreateMCIBillPayment method - PcStarterPurchase additionalDataProblem.Id: " + temp + " , additionalData: " + additionalData);
                    logListener.log(ev, "10000");
                }
            }
            posMsg.set(new ISOField(49, Common.ALDEFENCurrency));
            string _referenceData = CheckReferenceData(referenceData);
            if (_referenceData != null)
            {
                posMsg.set(new ISOField(56, _referenceData));
            }
            posMsg.set(new ISOField(60, mciNumber));
            posMsg.set(new ISOField(61, ((int)mciBillType).ToString()));
            posMsg.setPackager(Pack);
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, posMsg.mac_pack());
            posMsg.set(new ISOBinaryField(64, mac));

            posMsg.setHeader(new byte[0]);
            return posMsg;
        }
        /// <summary>
        /// MCI bill request with the literal 300 in field 46 and no number or bill type.
        /// </summary>
        internal MessageEngine.PcPosMsg CreateMCIBillRequest()
        {
            WaitForAckNak = false;
            DataReceived = false;
            MessageEngine.PcPosMsg posMsg = new MessageEngine.PcPosMsg(Common.ALDEFENMti);
            posMsg.set(new ISOField(3, Common.SSPMCIBill));
            posMsg.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            posMsg.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            posMsg.set(new ISOField(25, "14"));
            posMsg.set(new ISOField(46, "300"));

            posMsg.set(new ISOField(49, Common.ALDEFENCurrency));
            
            posMsg.setPackager(Pack);
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, posMsg.mac_pack());
            posMsg.set(new ISOBinaryField(64, mac));

            posMsg.setHeader(new byte[0]);
            return posMsg;
        }
        /// <summary>
        /// TCI bill inquiry, laid out like the MCI inquiry but with Common.SSPTCIBill in field 3.
        /// </summary>
        internal MessageEngine.PcPosMsg CreateTCIBillInquery(string phoneNumber, PhoneBillType billType)
        {
            WaitForAckNak = false;
            DataReceived = false;
            MessageEngine.PcPosMsg posMsg = new MessageEngine.PcPosMsg(Common.ALDEFENMti);
            posMsg.set(new ISOField(3, Common.SSPTCIBill));
            posMsg.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            posMsg.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            posMsg.set(new ISOField(25, "14"));
            posMsg.set(new ISOField(46, Common.ALDEFENStep1));
            posMsg.set(new ISOField(49, Common.ALDEFENCurrency));
            posMsg.set(new ISOField(60, phoneNumber));
            posMsg.set(new ISOField(61, ((int)billType).ToString()));
            posMsg.setPackager(Pack);
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, posMsg.mac_pack());
            posMsg.set(new ISOBinaryField(64, mac));

            posMsg.setHeader(new byte[0]);
            return posMsg;
        }
        /// <summary>
        /// TCI bill payment, mirroring the MCI payment with Common.SSPTCIBill in field 3.
        /// </summary>
        internal MessageEngine.PcPosMsg CreateTCIBillPayment(string phoneNumber, PhoneBillType billType, string additionalData, string referenceData)
        {
            WaitForAckNak = false;
            DataReceived = false;
            string temp = ALDEFENPosResult == null ? "" : ALDEFENPosResult.Id.ToString();
            if (referenceData != null && referenceData.Length > 100)
            {
                ev.addMessage("CreateTCIBillPayment referenceData Length Exceed.Id: " + temp + " , referenceData Length: " + referenceData.Length.ToString());
                logListener.log(ev, "10000");
            }
            MessageEngine.PcPosMsg posMsg = new MessageEngine.PcPosMsg(Common.ALDEFENMti);
            posMsg.set(new ISOField(3, Common.SSPTCIBill));
            posMsg.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            posMsg.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            posMsg.set(new ISOField(25, "14"));
            posMsg.set(new ISOField(46, Common.ALDEFENStep2));
            
            if (!string.IsNullOrEmpty(additionalData))
            {
                List<PrintItemResult> list;
                if (Common.ConvertXmlToPrintResult(additionalData, out list))
                {
                    string printCommands = Common.CreatePrintMessage(list);
                    if (printCommands != null)
                    {
                        posMsg.set(new ISOField(48, printCommands));
                    }
                }
                else
                {
                    ev.addMessage("in CreateTCIBillPayment method : PcStarterPurchase additionalDataProblem.Id: " + temp + " , additionalData: " + additionalData);
                    logListener.log(ev, "10000");
                }
            }
            posMsg.set(new ISOField(49, Common.ALDEFENCurrency));
            string _referenceData = CheckReferenceData(referenceData);
            if (_referenceData != null)
            {
                posMsg.set(new ISOField(56, _referenceData));
            }
            posMsg.set(new ISOField(60, phoneNumber));
            posMsg.set(new ISOField(61, ((int)billType).ToString()));
            posMsg.setPackager(Pack);

            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, posMsg.mac_pack());

            posMsg.set(new ISOBinaryField(64, mac));

            posMsg.setHeader(new byte[0]);
            return posMsg;
        }
        /// <summary>
        /// TCI bill request with the literal 300 in field 46.
        /// </summary>
        internal MessageEngine.PcPosMsg CreateTCIBillRequest()
        {
            WaitForAckNak = false;
            DataReceived = false;
            MessageEngine.PcPosMsg posMsg = new MessageEngine.PcPosMsg(Common.ALDEFENMti);
            posMsg.set(new ISOField(3, Common.SSPTCIBill));
            posMsg.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            posMsg.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            posMsg.set(new ISOField(25, "14"));
            posMsg.set(new ISOField(46, "300"));
            posMsg.set(new ISOField(49, Common.ALDEFENCurrency));
            posMsg.setPackager(Pack);
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, posMsg.mac_pack());
            posMsg.set(new ISOBinaryField(64, mac));

            posMsg.setHeader(new byte[0]);
            return posMsg;
        }
        /// <summary>
        /// PIN charge request. It has no field 46 and no target number, only optional print
        /// commands, the currency and reference data.
        /// </summary>
        internal MessageEngine.PcPosMsg CreatePinCharge(string additionalData, string referenceData)
        {
            WaitForAckNak = false;
            DataReceived = false;
            string temp = ALDEFENPosResult == null ? "" : ALDEFENPosResult.Id.ToString();
            if (referenceData != null && referenceData.Length > 100)
            {
                ev.addMessage("CreatePinCharge referenceData Length Exceed.Id: " + temp + " , referenceData Length: " + referenceData.Length.ToString());
                logListener.log(ev, "10000");
            }
            MessageEngine.PcPosMsg posMsg = new MessageEngine.PcPosMsg(Common.ALDEFENMti);
            posMsg.set(new ISOField(3, Common.ALDEFENPinCharge));
            posMsg.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            posMsg.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            posMsg.set(new ISOField(25, "14"));
            
            if (!string.IsNullOrEmpty(additionalData))
            {
                List<PrintItemResult> list;
                if (Common.ConvertXmlToPrintResult(additionalData, out list))
                {
                    string printCommands = Common.CreatePrintMessage(list);
                    if (printCommands != null)
                    {
                        posMsg.set(new ISOField(48, printCommands));
                    }
                }
                else
                {
                    ev.addMessage("in CreatePinCharge PcStarterPurchase additionalDataProblem.Id: " + temp + " , additionalData: " + additionalData);
                    logListener.log(ev, "10000");
                }
            }
            posMsg.set(new ISOField(49, Common.ALDEFENCurrency));
            string _referenceData = CheckReferenceData(referenceData);
            if (_referenceData != null)
            {
                posMsg.set(new ISOField(56, _referenceData));
            }
            posMsg.setPackager(Pack);
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, posMsg.mac_pack());
            posMsg.set(new ISOBinaryField(64, mac));

            posMsg.setHeader(new byte[0]);
            return posMsg;
        }
        /// <summary>
        /// Top-up request with the mobile number in field 60. Reference data over 100 characters is
        /// logged and still sent up to 150 characters.
        /// </summary>
        internal MessageEngine.PcPosMsg CreateTopupCharge(string mobileNumber, string additionalData, string referenceData)
        {
            WaitForAckNak = false;
            DataReceived = false;
            string temp = ALDEFENPosResult == null ? "" : ALDEFENPosResult.Id.ToString();
            if (referenceData != null && referenceData.Length > 100)
            {
                ev.addMessage("CreateTopupCharge referenceData Length Exceed.Id: " + temp + " , referenceData Length: " + referenceData.Length.ToString());
                logListener.log(ev, "10000");
            }
            
            MessageEngine.PcPosMsg posMsg = new MessageEngine.PcPosMsg(Common.ALDEFENMti);
            posMsg.set(new ISOField(3, Common.ALDEFENTopup));
            posMsg.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            posMsg.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            posMsg.set(new ISOField(25, "14"));
            if (!string.IsNullOrEmpty(additionalData))
            {
                List<PrintItemResult> list;
                if (Common.ConvertXmlToPrintResult(additionalData, out list))
                {
                    string printCommands = Common.CreatePrintMessage(list);
                    if (printCommands != null)
                    {
                        posMsg.set(new ISOField(48, printCommands));
                    }
                }
                else
                {
                    ev.addMessage("in CreateTopupCharge PcStarterPurchase additionalDataProblem.Id: " + temp + " , additionalData: " + additionalData);
                    logListener.log(ev, "10000");
                }
            }
            posMsg.set(new ISOField(49, Common.ALDEFENCurrency));
            string _referenceData = CheckReferenceData(referenceData);
            if (_referenceData != null)
            {
                posMsg.set(new ISOField(56, _referenceData));
            }
            posMsg.set(new ISOField(60, mobileNumber));
            posMsg.setPackager(Pack);
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, posMsg.mac_pack());
            posMsg.set(new ISOBinaryField(64, mac));

            posMsg.setHeader(new byte[0]);
            return posMsg;
        }
        /// <summary>
        /// Builds the one-step PC-started purchase. Field 4 carries the total, field 46 the literal
        /// 300, and each optional part is added only when given. Fields 24 and 25 are first chosen
        /// from SSPpurchaseType and then overridden when field63 is present, so the field63 block
        /// must stay below the PurchaseID step.
        /// </summary>
        internal MessageEngine.PcPosMsg CreatePcStarterPurchase(string mainAmount, string amounts, string additionalData, string referenceData,string ValidTerminalID=null , 
            string PurchaseID = null, string ReserveData = null, int ReserveFlag = -1 ,string field63 = null)
        {
            string temp = ALDEFENPosResult == null ? "" : ALDEFENPosResult.Id.ToString();
            // Logs every input, including additionalData and referenceData, before any check runs.
            ev.addMessage("CreatePcStarterPurchase Called.Id: " + temp + " , main amount: " + mainAmount + ", Amounts :" + amounts + ", additionalData : " + additionalData + ", referenceData: " + referenceData + ", ValidTerminalID : "
                + ValidTerminalID + ", PurchaseID: " + PurchaseID + ", ReserveData: " + ReserveData + ", ReserveFlag: " + ReserveFlag.ToString()+ ", field63: " + field63);
            logListener.log(ev, "10000");

            // Only logged: CheckReferenceData applies the same 150-character limit and leaves
            // field 56 out.
            if (referenceData != null && referenceData.Length > 150)
            {
                ev.addMessage("CreatePcStarterPurchase referenceData Length Exceed.Id: " + temp + " , referenceData Length: " + referenceData.Length.ToString());
                logListener.log(ev, "10000");
            }

            WaitForAckNak = false;
            DataReceived = false;
            MessageEngine.PcPosMsg posMsg = new MessageEngine.PcPosMsg(Common.ALDEFENMti);
            posMsg.set(new ISOField(3, Common.ALDEFENPurchase));
            posMsg.set(new ISOField(4, mainAmount));
            posMsg.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            posMsg.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            // MultiPurchadeMID mode, chosen by the calling method when PurchaseID is longer than
            // 30 characters, sends 001 in field 24 and 15 in field 25. Otherwise field 25 is 14
            // and field 24 is absent.
            if (SSPpurchaseType == MultiPurchaseID.MultiPurchadeMID)
            {
                posMsg.set(new ISOField(24, "001"));
                posMsg.set(new ISOField(25, "15")); 
            }
            else
            {
                posMsg.set(new ISOField(25, "14"));
            }
            // A null, empty or whitespace terminal ID leaves field 41 out. The calling methods
            // have already checked that it is numeric and at most eight characters.
            if (ValidTerminalID != null && ValidTerminalID.Trim() != string.Empty)
            {
                posMsg.set(new ISOField(41, ValidTerminalID));
            }
            posMsg.set(new ISOField(46, "300"));
            // Split amounts go in field 47 with a trailing comma, so 1000,2000 is sent as
            // 1000,2000, while a value already ending in a comma is sent unchanged.
            if (!string.IsNullOrEmpty(amounts))
            {
                if (!amounts.EndsWith(","))
                {
                    amounts += ",";
                }
                posMsg.set(new ISOField(47, amounts));
            }
            
            if (!string.IsNullOrEmpty(additionalData))
            {
                List<PrintItemResult> list;
                if (Common.ConvertXmlToPrintResult(additionalData,out list))
                {
                    string printCommands = Common.CreatePrintMessage(list);
                    if (printCommands != null)
                    {
                        posMsg.set(new ISOField(48, printCommands));
                    }
                }
                else
                {
                    ev.addMessage("CreatePcStarterPurchase additionalDataProblem.Id: " + temp + " , additionalData: " + additionalData);
                    logListener.log(ev, "10000");
                }
                
            }
            posMsg.set(new ISOField(49, Common.ALDEFENCurrency));
            string _referenceData = CheckReferenceData(referenceData);
            if (_referenceData != null)
            {
                posMsg.set(new ISOField(56, _referenceData));
            }
            // Field 57 carries the version of this assembly as text, such as 1.0.0.0.
            string posVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            posMsg.set(new ISOField(57, posVersion));
            if (PurchaseID != null && PurchaseID.Trim() != string.Empty)
            {
                posMsg.set(new ISOField(63, PurchaseID));
            }
            // Field 58 is sent only for flag 0 or 1 with non-empty data, as the flag digit
            // followed by the data: flag 1 with ABC gives 1ABC.
            if (ReserveFlag == 0 || ReserveFlag == 1)
            {
                if (!string.IsNullOrEmpty(ReserveData))
                {
                    string Data = ReserveFlag.ToString() + ReserveData;
                    posMsg.set(new ISOField(58, Data));
                }
            }

            // field63 carries the text built by CheckAmountIban. When it is present, it sets 002
            // in field 24 and 16 in field 25. It also writes field 63 after the PurchaseID step,
            // so both writes target the same field.
            if(!string.IsNullOrWhiteSpace(field63))
            {
                posMsg.set(new ISOField(24, "002"));
                posMsg.set(new ISOField(25, "16"));
                posMsg.set(new ISOField(63, field63));
            }

            posMsg.setPackager(Pack);
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, posMsg.mac_pack());
            posMsg.set(new ISOBinaryField(64, mac));

            posMsg.setHeader(new byte[0]);
            return posMsg;
        }
        /// <summary>
        /// QR variant of the PC-started purchase. Field 25 is 17, the QR code goes in field 62, and
        /// a failed print conversion leaves field 48 out without logging.
        /// </summary>
        internal MessageEngine.PcPosMsg CreatePcStarterPurchase_QR(string mainAmount, string amounts, string additionalData, string referenceData,
            string QRCode, string ValidTerminalID = null, string PurchaseID = null, string ReserveData = null, int ReserveFlag = -1, string field63 = null)
        {
            string temp = ALDEFENPosResult == null ? "" : ALDEFENPosResult.Id.ToString();
            ev.addMessage("CreatePcStarterPurchase_QR Called.Id: " + temp + " , main amount: " + mainAmount + ", additionalData : " + additionalData + ", referenceData: " + referenceData + ", ValidTerminalID : " + ValidTerminalID + ", PurchaseID: " + PurchaseID);
            logListener.log(ev, "10000");

            WaitForAckNak = false;
            DataReceived = false;
            MessageEngine.PcPosMsg posMsg = new MessageEngine.PcPosMsg(Common.ALDEFENMti);
            posMsg.set(new ISOField(3, Common.ALDEFENPurchase));
            posMsg.set(new ISOField(4, mainAmount));
            posMsg.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            posMsg.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            posMsg.set(new ISOField(25, "17"));
            if (!string.IsNullOrEmpty(ValidTerminalID))
            {
                posMsg.set(new ISOField(41, ValidTerminalID));
            }
            posMsg.set(new ISOField(46, "300"));
            if (!string.IsNullOrEmpty(amounts))
            {
                if (!amounts.EndsWith(","))
                {
                    amounts += ",";
                }
                posMsg.set(new ISOField(47, amounts));
            }
            
            if (!string.IsNullOrEmpty(additionalData))
            {
                List<PrintItemResult> list;
                if (Common.ConvertXmlToPrintResult(additionalData, out list))
                {
                    string printCommands = Common.CreatePrintMessage(list);
                    if (printCommands != null)
                    {
                        posMsg.set(new ISOField(48, printCommands));
                    }
                }
            }
            posMsg.set(new ISOField(49, Common.ALDEFENCurrency));
            string _referenceData = CheckReferenceData(referenceData);
            if (_referenceData != null)
            {
                posMsg.set(new ISOField(56, _referenceData));
            }
            string posVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            posMsg.set(new ISOField(57, posVersion));
            if (ReserveFlag == 0 || ReserveFlag == 1)
            {
                if (!string.IsNullOrEmpty(ReserveData))
                {
                    string Data = ReserveFlag.ToString() + ReserveData;
                    posMsg.set(new ISOField(58, Data));
                }
            }
            // The QR code is sent only when it is not empty, and it comes before PurchaseID in
            // field 63.
            if (!string.IsNullOrEmpty(QRCode))
            {
                posMsg.set(new ISOField(62, QRCode));
            }
            if (PurchaseID != null && PurchaseID.Trim() != string.Empty)
            {
                posMsg.set(new ISOField(63, PurchaseID));
            }
            posMsg.setPackager(Pack);
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, posMsg.mac_pack());
            posMsg.set(new ISOBinaryField(64, mac));

            posMsg.setHeader(new byte[0]);
            return posMsg;
        }
        /// <summary>
        /// First purchase step of the POS-started flow: Common.ALDEFENStep1 in field 46 and no
        /// amount.
        /// </summary>
        internal MessageEngine.PcPosMsg CreatePurchaseInit()
        {
            WaitForAckNak = false;
            DataReceived = false;
            MessageEngine.PcPosMsg posMsg = new MessageEngine.PcPosMsg(Common.ALDEFENMti);
            posMsg.set(new ISOField(3, Common.ALDEFENPurchase));
            
            posMsg.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            posMsg.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            posMsg.set(new ISOField(25, "14"));
            posMsg.set(new ISOField(46, Common.ALDEFENStep1));

            posMsg.set(new ISOField(49, Common.ALDEFENCurrency));
            posMsg.setPackager(Pack);
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, posMsg.mac_pack());
            posMsg.set(new ISOBinaryField(64, mac));

            posMsg.setHeader(new byte[0]);
            return posMsg;
        }
        /// <summary>
        /// Same as CreatePurchaseInit except that field 46 holds the literal 101.
        /// </summary>
        internal MessageEngine.PcPosMsg CreatePurchaseInitFara()
        {
            WaitForAckNak = false;
            DataReceived = false;
            MessageEngine.PcPosMsg posMsg = new MessageEngine.PcPosMsg(Common.ALDEFENMti);
            posMsg.set(new ISOField(3, Common.ALDEFENPurchase));

            posMsg.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            posMsg.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            posMsg.set(new ISOField(25, "14"));
            posMsg.set(new ISOField(46, "101"));

            posMsg.set(new ISOField(49, Common.ALDEFENCurrency));
            posMsg.setPackager(Pack);
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, posMsg.mac_pack());
            posMsg.set(new ISOBinaryField(64, mac));

            posMsg.setHeader(new byte[0]);
            return posMsg;
        }
        /// <summary>
        /// Builds the second step of the POS-started purchase, with Common.ALDEFENStep2 in field
        /// 46. It follows CreatePcStarterPurchase in field order and in the field63 override. It
        /// also sends purchaseType in field 55 when that value is zero or more.
        /// </summary>
        internal MessageEngine.PcPosMsg CreatePosStarterPurchase(string mainAmount, string amounts, string additionalData, string referenceData, int purchaseType,string ValidTerminalID = null, string PurchaseID = null, string ReserveData = null, int ReserveFlag = -1,string field63= null)
        {
            string temp = ALDEFENPosResult == null ? "" : ALDEFENPosResult.Id.ToString();
            ev.addMessage("CreatePosStarterPurchase Called.Id: " + temp + " , main amount: " + mainAmount + ", Amounts :" + amounts + ", additionalData : " + additionalData + ", referenceData: " + referenceData + ", ValidTerminalID : "
                + ValidTerminalID + ", PurchaseID: " + PurchaseID + ", ReserveData: " + ReserveData + ", ReserveFlag: " + ReserveFlag.ToString()+ ", field63: " + field63);
            logListener.log(ev, "10000");


            WaitForAckNak = false;
            DataReceived = false;
            if (referenceData != null && referenceData.Length > 150)
            {
                ev.addMessage("CreatePosStarterPurchase referenceData Length Exceed.Id: " + temp + " , referenceData Length: " + referenceData.Length.ToString());
                logListener.log(ev, "10000");
            }
       
            MessageEngine.PcPosMsg posMsg = new MessageEngine.PcPosMsg(Common.ALDEFENMti);
            posMsg.set(new ISOField(3, Common.ALDEFENPurchase));
            posMsg.set(new ISOField(4, mainAmount));
            posMsg.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            posMsg.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            // The MultiPurchadeMID choice is tested twice: once to add 001 in field 24, and once
            // to pick 15 or 14 for field 25.
            if (SSPpurchaseType == MultiPurchaseID.MultiPurchadeMID)
            {
                posMsg.set(new ISOField(24, "001"));
            }
            if (SSPpurchaseType == MultiPurchaseID.MultiPurchadeMID)
            {
                posMsg.set(new ISOField(25, "15"));
            }
            else
            {
                posMsg.set(new ISOField(25, "14"));
            }
            if (!string.IsNullOrEmpty(ValidTerminalID))
            {
                posMsg.set(new ISOField(41, ValidTerminalID));
            }
            posMsg.set(new ISOField(46, Common.ALDEFENStep2));
            if (!string.IsNullOrEmpty(amounts))
            {
                if (!amounts.EndsWith(","))
                {
                    amounts += ",";
                }
                posMsg.set(new ISOField(47, amounts));
            }
            if (!string.IsNullOrEmpty(additionalData))
            {
                List<PrintItemResult> list;
                if (Common.ConvertXmlToPrintResult(additionalData, out list))
                {
                    string printCommands = Common.CreatePrintMessage(list);
                    if (printCommands != null)
                    {
                        posMsg.set(new ISOField(48, printCommands));
                    }
                }
                else
                {
                    ev.addMessage("CreatePosStarterPurchase additionalDataProblem.Id: " + temp + " , additionalData: " + additionalData);
                    logListener.log(ev, "10000");
                }

            }
            posMsg.set(new ISOField(49, Common.ALDEFENCurrency));
            // A negative purchaseType leaves field 55 out; 3 is sent as the text 3.
            if (purchaseType >= 0)
            {
                posMsg.set(new ISOField(55, purchaseType.ToString()));
            }
            string _referenceData = CheckReferenceData(referenceData);
            if (_referenceData != null)
            {
                posMsg.set(new ISOField(56, _referenceData));
            }
            string posVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            posMsg.set(new ISOField(57, posVersion));
            if (PurchaseID != null && PurchaseID.Trim() != string.Empty)
            {
                posMsg.set(new ISOField(63, PurchaseID));
            }
            if (ReserveFlag == 0 || ReserveFlag == 1)
            {
                if (!string.IsNullOrEmpty(ReserveData))
                {
                    string Data = ReserveFlag.ToString() + ReserveData;
                    posMsg.set(new ISOField(58, Data));
                }
            }
            if(!string.IsNullOrWhiteSpace(field63))
            {
                posMsg.set(new ISOField(24, "002"));
                posMsg.set(new ISOField(25, "16"));
                posMsg.set(new ISOField(63, field63));
            }
            posMsg.setPackager(Pack);
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, posMsg.mac_pack());
            posMsg.set(new ISOBinaryField(64, mac));

            posMsg.setHeader(new byte[0]);

            return posMsg;
        }
        /// <summary>
        /// Starts a QR purchase with Common.SSPQRPurchase in field 3 and the amount in field 4.
        /// </summary>
        internal MessageEngine.PcPosMsg CreateQRPurchaseInit(string QRAmount)
        {
            WaitForAckNak = false;
            DataReceived = false;
            MessageEngine.PcPosMsg posMsg = new MessageEngine.PcPosMsg(Common.ALDEFENMti);
            posMsg.set(new ISOField(3, Common.SSPQRPurchase));
            posMsg.set(new ISOField(4, QRAmount));
            posMsg.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            posMsg.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            posMsg.set(new ISOField(25, "14"));
            posMsg.set(new ISOField(49, Common.ALDEFENCurrency));
            posMsg.setPackager(Pack);
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, posMsg.mac_pack());
            posMsg.set(new ISOBinaryField(64, mac));

            posMsg.setHeader(new byte[0]);
            return posMsg;
        }
        
        /// <summary>
        /// QR inquiry carrying the QR ID in field 48.
        /// </summary>
        internal MessageEngine.PcPosMsg CreateQRInqueryInit(string QRID)
        {
            WaitForAckNak = false;
            DataReceived = false;
            MessageEngine.PcPosMsg posMsg = new MessageEngine.PcPosMsg(Common.ALDEFENMti);
            posMsg.set(new ISOField(3, Common.SSPQR724Inquery));
            posMsg.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            posMsg.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            posMsg.set(new ISOField(25, "14"));
            posMsg.set(new ISOField(48, QRID));
            posMsg.set(new ISOField(49, Common.ALDEFENCurrency));
            posMsg.setPackager(Pack);
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, posMsg.mac_pack());
            posMsg.set(new ISOBinaryField(64, mac));

            posMsg.setHeader(new byte[0]);
            return posMsg;
        }
        /// <summary>
        /// Starts a QR724 payment with the QR ID in field 48, after logging the ID.
        /// </summary>
        internal MessageEngine.PcPosMsg CreatePosStarterQR724Purchase(string QRID)
        {
            string temp = ALDEFENPosResult == null ? "" : ALDEFENPosResult.Id.ToString();
            ev.addMessage("CreatePosStarterQR724Purchase Called.Id: " + temp + ", QRID : " + QRID);
            logListener.log(ev, "10000");

            WaitForAckNak = false;
            DataReceived = false;
            MessageEngine.PcPosMsg posMsg = new MessageEngine.PcPosMsg(Common.ALDEFENMti);
            posMsg.set(new ISOField(3, Common.SSPQR724StartPayment));
            posMsg.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            posMsg.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            posMsg.set(new ISOField(25, "14"));
            posMsg.set(new ISOField(48, QRID));
            posMsg.set(new ISOField(49, Common.ALDEFENCurrency));
            posMsg.setPackager(Pack);
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, posMsg.mac_pack());
            posMsg.set(new ISOBinaryField(64, mac));

            posMsg.setHeader(new byte[0]);
            return posMsg;
        }
        /// <summary>
        /// POS-started purchase with a QR code. Field 3 is set only when QRCode is not blank, so
        /// without a code the message carries no field 3. The code itself goes in field 62, and
        /// purchaseType goes in field 55 when it is zero or more.
        /// </summary>
        internal MessageEngine.PcPosMsg CreatePosStarterPurchase_QR(string mainAmount, string amounts, string additionalData, string referenceData, int purchaseType, 
            string QRCode, string ValidTerminalID = null, string PurchaseID = null)
        {
            string temp = ALDEFENPosResult == null ? "" : ALDEFENPosResult.Id.ToString();
            WaitForAckNak = false;
            DataReceived = false;
            ev.addMessage("CreatePosStarterPurchase_QR Called.Id: " + temp + " , main amount: " + mainAmount + ", additionalData : " + additionalData + ", referenceData: " + referenceData + ", ValidTerminalID : " + ValidTerminalID + ", PurchaseID: " + PurchaseID);
            logListener.log(ev, "10000");

            if (referenceData != null && referenceData.Length > 150)
            {
                ev.addMessage("CreatePosStarterPurchase_QR referenceData Length Exceed.Id: " + temp + " , referenceData Length: " + referenceData.Length.ToString());
                logListener.log(ev, "10000");
            }
            
            MessageEngine.PcPosMsg posMsg = new MessageEngine.PcPosMsg(Common.ALDEFENMti);
            if (QRCode != null && QRCode.Trim() != string.Empty)
            {
                posMsg.set(new ISOField(3, Common.SSPQR));
            }
            posMsg.set(new ISOField(4, mainAmount));
            posMsg.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            posMsg.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            posMsg.set(new ISOField(25, "14"));
            if (ValidTerminalID != null && ValidTerminalID.Trim() != string.Empty)
            {
                posMsg.set(new ISOField(41, ValidTerminalID));
            }
            posMsg.set(new ISOField(46, Common.ALDEFENStep2));
            if (!string.IsNullOrEmpty(amounts))
            {
                if (!amounts.EndsWith(","))
                {
                    amounts += ",";
                }
                posMsg.set(new ISOField(47, amounts));
            }
            if (!string.IsNullOrEmpty(additionalData))
            {
                List<PrintItemResult> list;
                if (Common.ConvertXmlToPrintResult(additionalData,out list))
                {
                    string printCommands = Common.CreatePrintMessage(list);
                    if (printCommands != null)
                    {
                        posMsg.set(new ISOField(48, printCommands));
                    }
                }
                else
                {
                    ev.addMessage("CreatePosStarterPurchase_QR additionalDataProblem.Id: " + temp + " , additionalData: " + additionalData);
                    logListener.log(ev, "10000");
                }
            }
            posMsg.set(new ISOField(49, Common.ALDEFENCurrency));
            if (purchaseType >= 0)
            {
                posMsg.set(new ISOField(55, purchaseType.ToString()));
            }
            string _referenceData = CheckReferenceData(referenceData);
            if (_referenceData != null)
            {
                posMsg.set(new ISOField(56, _referenceData));
            }
            string posVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            posMsg.set(new ISOField(57, posVersion));
            if (QRCode != null && QRCode.Trim() != string.Empty)
            {
                posMsg.set(new ISOField(62, QRCode));
            }
            if (PurchaseID != null && PurchaseID.Trim() != string.Empty)
            {
                posMsg.set(new ISOField(63, PurchaseID));
            }
            posMsg.setPackager(Pack);
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, posMsg.mac_pack());
            posMsg.set(new ISOBinaryField(64, mac));
            
            posMsg.setHeader(new byte[0]);

            return posMsg;
        }
        /// <summary>
        /// Second payment service step. It carries the amount in field 4 and the split amounts in
        /// field 47, using the purchase builders' trailing-comma rule.
        /// </summary>
        internal MessageEngine.PcPosMsg CreatePaymentServiceSendAmount(string mainAmount, string amounts, string additionalData, string referenceData)
        {
            string temp = ALDEFENPosResult == null ? "" : ALDEFENPosResult.Id.ToString();
            ev.addMessage("CreatePaymentServiceSendAmount Called.Id: " + temp + " , main amount: " + mainAmount + ", additionalData : " + additionalData + ", referenceData: " + referenceData);
            logListener.log(ev, "10000");

            WaitForAckNak = false;
            DataReceived = false;
            if (referenceData != null && referenceData.Length > 100)
            {
                ev.addMessage("CreatePaymentServiceSendAmount referenceData Length Exceed.Id: " + temp + " , referenceData Length: " + referenceData.Length.ToString());
                logListener.log(ev, "10000");
            }
            MessageEngine.PcPosMsg posMsg = new MessageEngine.PcPosMsg(Common.ALDEFENMti);
            posMsg.set(new ISOField(3, Common.ALDEFENPaymentService));
            posMsg.set(new ISOField(4, mainAmount));
            posMsg.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            posMsg.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            posMsg.set(new ISOField(25, "14"));
            posMsg.set(new ISOField(46, Common.ALDEFENStep2));
            if (!string.IsNullOrEmpty(amounts))
            {
                if (!amounts.EndsWith(","))
                {
                    amounts += ",";
                }
                posMsg.set(new ISOField(47, amounts));
            }
            
            if (!string.IsNullOrEmpty(additionalData))
            {
                List<PrintItemResult> list;
                if (Common.ConvertXmlToPrintResult(additionalData,out list))
                {
                    string printCommands = Common.CreatePrintMessage(list);
                    if (printCommands != null)
                    {
                        posMsg.set(new ISOField(48, printCommands));
                    }
                }
                else
                {
                    ev.addMessage("CreatePaymentServiceSendAmount additionalDataProblem.Id: " + temp + " , additionalData: " + additionalData);
                    logListener.log(ev, "10000");
                }
            }
            posMsg.set(new ISOField(49, Common.ALDEFENCurrency));
            string _referenceData = CheckReferenceData(referenceData);
            if (_referenceData != null)
            {
                posMsg.set(new ISOField(56, _referenceData));
            }
            posMsg.setPackager(Pack);
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, posMsg.mac_pack());
            posMsg.set(new ISOBinaryField(64, mac));

            posMsg.setHeader(new byte[0]);
            return posMsg;
        }
        /// <summary>
        /// Payment service step that sends free-form input data in field 62 and reserved data in
        /// field 63, with 003 in field 24 and the literal 300 in field 46.
        /// </summary>
        internal MessageEngine.PcPosMsg CreatePaymentServiceSendData(string InputData, string additionalData, string referenceData, string ReservedData)
        {
            string temp = ALDEFENPosResult == null ? "" : ALDEFENPosResult.Id.ToString();
            ev.addMessage("CreatePaymentServiceSendData Called.Id: " + temp + " , Input data: " + InputData +", ReservedData :" + ReservedData+ ", additionalData : " + additionalData + ", referenceData: " + referenceData);
            logListener.log(ev, "10000");

            WaitForAckNak = false;
            DataReceived = false;
            if (referenceData != null && referenceData.Length > 150)
            {
                ev.addMessage("CreatePaymentServiceSendData referenceData Length Exceed.Id: " + temp + " , referenceData Length: " + referenceData.Length.ToString());
                logListener.log(ev, "10000");
            }
            WaitForAckNak = false;
            DataReceived = false;
            MessageEngine.PcPosMsg posMsg = new MessageEngine.PcPosMsg(Common.ALDEFENMti);
            posMsg.set(new ISOField(3, Common.ALDEFENPaymentService));
            posMsg.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            posMsg.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            posMsg.set(new ISOField(24, "003"));
            posMsg.set(new ISOField(25, "14"));
            posMsg.set(new ISOField(46, "300"));
            if (!string.IsNullOrEmpty(ReservedData))
            {
                posMsg.set(new ISOField(63, ReservedData));
            }
            if (!string.IsNullOrEmpty(additionalData))
            {
                List<PrintItemResult> list;
                if (Common.ConvertXmlToPrintResult(additionalData,out list))
                {
                    string printCommands = Common.CreatePrintMessage(list);
                    if (printCommands != null)
                    {
                        posMsg.set(new ISOField(48, printCommands));
                    }
                }
                else
                {
                    ev.addMessage("CreatePaymentServiceSendData additionalDataProblem.Id: " + temp + " , additionalData: " + additionalData);
                    logListener.log(ev, "10000");
                }
            }
            posMsg.set(new ISOField(49, Common.ALDEFENCurrency));
            string _referenceData = CheckReferenceData(referenceData);
            if (_referenceData != null)
            {
                posMsg.set(new ISOField(56, _referenceData));
            }
            if (!string.IsNullOrEmpty(InputData))
            {
                posMsg.set(new ISOField(62, InputData));
            }
            posMsg.setPackager(Pack);
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, posMsg.mac_pack());
            posMsg.set(new ISOBinaryField(64, mac));

            posMsg.setHeader(new byte[0]);
            return posMsg;
        }
        /// <summary>
        /// Report request. Field 48 is 200 for ReportAction.Sum and 100 for every other action.
        /// Field 57 is the action's enum value minus one, so a value of 1 is sent as 0. Field 58
        /// names the filter (100 by date, 200 by serial, 300 by time), and fields 59 to 62 carry
        /// its bounds.
        /// </summary>
        internal MessageEngine.PcPosMsg CreateGetReport(ReportAction reportAction, ReportFilterType reportFilterType, string reportFromDate,
            string reportToDate, string serialId, string terminalPin, string fromTime, string toTime)
        {
            WaitForAckNak = false;
            DataReceived = false;
            string temp = ALDEFENPosResult == null ? "" : ALDEFENPosResult.Id.ToString();
            ev.addMessage("CreateGetReport Called.Id: " + temp + " ,ReportAction: " + reportAction.ToString() +", reportFilterType : " + reportFilterType.ToString() + ", reportFromDate: " + reportFromDate + 
                ", reportToDate : " + reportToDate + ", serialId: " + serialId + ", terminalPin: " + (string.IsNullOrEmpty(terminalPin) ? "" : "****") + ", fromTime: " + fromTime + ", toTime: " + toTime);
            logListener.log(ev, "10000");

            MessageEngine.PcPosMsg posMsg = new MessageEngine.PcPosMsg(Common.ALDEFENMti);
            posMsg.set(new ISOField(3, Common.ALDEFENReport));
            posMsg.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            posMsg.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            posMsg.set(new ISOField(25, "14"));
            if (reportAction != ReportAction.Sum)
            {
                posMsg.set(new ISOField(48, "100"));
            }
            else if (reportAction == ReportAction.Sum)
            {
                posMsg.set(new ISOField(48, "200"));
            }
            posMsg.set(new ISOField(49, Common.ALDEFENCurrency));
            posMsg.set(new ISOField(57, ((int)reportAction - 1).ToString()));
            // By date, both dates go trimmed into fields 59 and 60. By serial, the serial goes
            // into field 59. By time, the two times go into 59 and 60 and the untrimmed day into
            // field 62. Any other filter adds none of these fields.
            if (reportFilterType == ReportFilterType.ByDate)
            {
                posMsg.set(new ISOField(58, "100"));
                posMsg.set(new ISOField(59, reportFromDate.Trim()));
                posMsg.set(new ISOField(60, reportToDate.Trim()));
            }
            else if (reportFilterType == ReportFilterType.BySerial)
            {
                posMsg.set(new ISOField(58, "200"));
                posMsg.set(new ISOField(59, serialId));
            }
            else if (reportFilterType == ReportFilterType.ByTime)
            {
                posMsg.set(new ISOField(58, "300"));
                posMsg.set(new ISOField(59, fromTime.Trim()));
                posMsg.set(new ISOField(60, toTime.Trim()));
                posMsg.set(new ISOField(62, reportFromDate));
            }
            // The terminal PIN travels in field 61 only when given.
            if (!string.IsNullOrEmpty(terminalPin))
            {
                posMsg.set(new ISOField(61, terminalPin));
            }
            posMsg.setPackager(Pack);
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, posMsg.mac_pack());
            posMsg.set(new ISOBinaryField(64, mac));

            posMsg.setHeader(new byte[0]);
            return posMsg;
        }
        /// <summary>
        /// Transaction inquiry; rrnBuff goes in field 48 only when it is not empty.
        /// </summary>
        internal MessageEngine.PcPosMsg CreateTransactionInquery(string rrnBuff)
        {
            WaitForAckNak = false;
            DataReceived = false;
            MessageEngine.PcPosMsg posMsg = new MessageEngine.PcPosMsg(Common.ALDEFENMti);
            posMsg.set(new ISOField(3, Common.ALDEFENTransactionInquery));
            posMsg.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            posMsg.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            posMsg.set(new ISOField(25, "14"));
            posMsg.set(new ISOField(49, Common.ALDEFENCurrency));
            if (!string.IsNullOrEmpty(rrnBuff))
            {
                posMsg.set(new ISOField(48, rrnBuff));
            }
            posMsg.setPackager(Pack);
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, posMsg.mac_pack());
            posMsg.set(new ISOBinaryField(64, mac));

            posMsg.setHeader(new byte[0]);
            return posMsg;
        }
        /// <summary>
        /// Asks the terminal to print its last receipt again.
        /// </summary>
        internal MessageEngine.PcPosMsg CreateLastRecieptPrint()
        {
            WaitForAckNak = false;
            DataReceived = false;
            MessageEngine.PcPosMsg posMsg = new MessageEngine.PcPosMsg(Common.ALDEFENMti);
            posMsg.set(new ISOField(3, Common.ALDEFENPrintLastReciept));
            posMsg.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            posMsg.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            posMsg.set(new ISOField(25, "14"));
            posMsg.set(new ISOField(49, Common.ALDEFENCurrency));
            posMsg.setPackager(Pack);
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, posMsg.mac_pack());
            posMsg.set(new ISOBinaryField(64, mac));

            posMsg.setHeader(new byte[0]);
            return posMsg;
        }
        /// <summary>
        /// Asks which operations the terminal allows. The answer is decoded by
        /// ConvertAuthorizedOperations.
        /// </summary>
        internal MessageEngine.PcPosMsg CreateAuthorizedOperations()
        {
            WaitForAckNak = false;
            DataReceived = false;
            MessageEngine.PcPosMsg posMsg = new MessageEngine.PcPosMsg(Common.ALDEFENMti);
            posMsg.set(new ISOField(3, Common.ALDEFENAuthOp));
            posMsg.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            posMsg.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            posMsg.set(new ISOField(25, "14"));
            posMsg.set(new ISOField(49, Common.ALDEFENCurrency));
            posMsg.setPackager(Pack);
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, posMsg.mac_pack());
            posMsg.set(new ISOBinaryField(64, mac));

            posMsg.setHeader(new byte[0]);
            return posMsg;
        }
        /// <summary>
        /// Echo test message with only the common fields and the currency.
        /// </summary>
        internal MessageEngine.PcPosMsg CreateConnectionTest()
        {
            WaitForAckNak = false;
            DataReceived = false;
            MessageEngine.PcPosMsg posMsg = new MessageEngine.PcPosMsg(Common.ALDEFENMti);
            posMsg.set(new ISOField(3, Common.ALDEFENConnection));
            posMsg.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            posMsg.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            posMsg.set(new ISOField(25, "14"));
            posMsg.set(new ISOField(49, Common.ALDEFENCurrency));
            posMsg.setPackager(Pack);
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, posMsg.mac_pack());
            posMsg.set(new ISOBinaryField(64, mac));

            posMsg.setHeader(new byte[0]);
            return posMsg;
        }
        /// <summary>
        /// Asks the terminal for its terminal ID.
        /// </summary>
        internal MessageEngine.PcPosMsg CreateTerminalIDMessage()
        {
            WaitForAckNak = false;
            DataReceived = false;
            MessageEngine.PcPosMsg posMsg = new MessageEngine.PcPosMsg(Common.ALDEFENMti);
            posMsg.set(new ISOField(3, Common.ALDEFENGetTerminalID));
            posMsg.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            posMsg.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            posMsg.set(new ISOField(25, "14"));
            posMsg.set(new ISOField(49, Common.ALDEFENCurrency));
            posMsg.setPackager(Pack);
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, posMsg.mac_pack());
            posMsg.set(new ISOBinaryField(64, mac));

            posMsg.setHeader(new byte[0]);
            return posMsg;
        }
        /// <summary>
        /// Checks and reads a bill locally, with no terminal traffic. An invalid ID pair yields the
        /// invalid response code and its description; otherwise the bill type and amount come from
        /// Common.GetBillType and Common.GetBillAmount.
        /// </summary>
        internal PosResult GetBillProperties(string billIds, string paymentIds)
        {
            var _posResult = new PosResult();
            if (string.IsNullOrEmpty(Common.ValidatePaymentId(billIds, paymentIds)))
            {
                _posResult.ResponseCode = Common.ALDEFENInvalidRes;
                _posResult.ResponseDescription = Common.GetResponseMessage(_language, _posResult.ResponseCode);
                return _posResult;
            }

            string billType = Common.GetBillType(billIds);
            string billAmount = Common.GetBillAmount(paymentIds);
            _posResult.BillAmount = billAmount;
            _posResult.BillType = billType;
            return _posResult;

        }
        /// <summary>
        /// Makes a random sample bill ID and payment ID with mod-11 check digits. As a worked
        /// example, take all eight drawn digits as 1. The weighted digit sum is 7+6+5+4+3+2+7+6 =
        /// 40, and adding the fixed terms 24+6+6 gives 76. Since 76 mod 11 is 10, controlDigit1 is
        /// 11-10 = 1 and billId is 1111111106231.
        /// </summary>
        internal PosResult GetGenerateBill()
        {
            PosResult posResult = new PosResult();
            string billId;
            string payId ;
            Random random = new Random();
            // شماره قبض 8 رقمی

            int randomValue1 = random.Next(1, 10);
            // Each drawn digit is 1 to 9: Random.Next excludes its upper bound, so no drawn digit
            // is 0.
            int randomValue2 = random.Next(1, 10);
            int randomValue3 = random.Next(1, 10);
            int randomValue4 = random.Next(1, 10);
            int randomValue5 = random.Next(1, 10);
            int randomValue6 = random.Next(1, 10);
            int randomValue7 = random.Next(1, 10);
            int randomValue8 = random.Next(1, 10);
            int randomValue9 = random.Next(1, 10);
            int randomValue10 = random.Next(1, 10);
            int randomValue11 = random.Next(1, 10);
            int randomBranch = random.Next(1, 7);
            randomBranch = 3;

            // Weights 7,6,5,4,3,2,7,6 apply to the drawn digits, and the terms 3*8, 2*3 and
            // randomBranch*2 are added as they stand. A remainder of 0 or 1 gives check digit 0;
            // any other remainder r gives 11-r, for example a remainder of 4 gives 7.
            int randomValueAll = (randomValue1 * 7 + randomValue2 * 6 + randomValue3 * 5 +
                            randomValue4 * 4 + randomValue5 * 3 + randomValue6 * 2 +
                            randomValue7 * 7 + randomValue8 * 6 +
                            3 * 8 + 2 * 3 + randomBranch * 2) % 11;
            if (randomValueAll == 0 || randomValueAll == 1)
            {
                randomValueAll = 0;
            }
            else
            {
                randomValueAll = 11 - randomValueAll;
            }
            string info = randomValue1.ToString() + randomValue2.ToString() + randomValue3.ToString() + randomValue4.ToString() + randomValue5.ToString()
                + randomValue6.ToString() + randomValue7.ToString() + randomValue8.ToString();
            string companyCode = "062";
            string type = "3";
            string controlDigit1 = randomValueAll.ToString();
            string paymentYear = random.Next(1, 10).ToString();
            string paymentMonth = random.Next(0, 2).ToString();
            string paymentDay = random.Next(1, 10).ToString();

            // 11 % 11 is 0, so temp is always 0 and controlDigit2 is always 0.
            int temp = 11 % 11;
            if (temp == 0 || temp == 1)
            {
                temp = 0;
            }
            else
            {
                temp = 11 - temp;
            }

            // The second check digit uses the same sum plus controlDigit1 weighted by 7, the fixed
            // terms 6, 5 and 3, and temp*2. In the all-ones example, 76 + 7 + 6 + 5 + 3 + 0 = 97.
            // Since 97 mod 11 is 9, controlDigit3 is 2.
            int randomValueAll1 = (randomValue1 * 7 + randomValue2 * 6 + randomValue3 * 5 +
                            randomValue4 * 4 + randomValue5 * 3 + randomValue6 * 2 +
                            randomValue7 * 7 + randomValue8 * 6 +
                            3 * 8 + 2 * 3 + randomBranch * 2
                            + randomValueAll * 7 + 2 * 3 + 5 + 3 + temp * 2) % 11;

            if (randomValueAll1 == 0 || randomValueAll1 == 1)
            {
                randomValueAll1 = 0;
            }
            else
            {
                randomValueAll1 = 11 - randomValueAll1;
            }

            string type1 = "1";

            string type2 = "1";

            string validInvalid = "01";

            string controlDigit2 = temp.ToString();
            string controlDigit3 = randomValueAll1.ToString();


            billId = info + companyCode + type + controlDigit1;
            // payId joins type1, type2, validInvalid, controlDigit2 and controlDigit3; the
            // all-ones example gives 110102.
            payId = type1 + type2 + validInvalid + controlDigit2 + controlDigit3;
            posResult.BillId = billId;
            posResult.PayId = payId;
            return posResult;
        }
        /// <summary>
        /// Opens a payment service exchange. Like the other transaction methods, it records the
        /// operation type, prepares the connection and state, builds and sends the request, and
        /// then waits. A send failure returns at once with the exception message in
        /// ResponseDescription.
        /// </summary>
        internal PosResult PaymentServiceRequest()
        {
            ALDEFENTransactionType = TransactionType.PaymentService;
            // CardSwiped becomes the state only when the current state is Start. A false return
            // means a network channel is missing or cannot connect, which is reported as code 03.
            if (!TransactionInitialization(DALLEVO.PcPos.Infrastructure.MsgState.CardSwiped))
            {
                return ALDEFENRaiseError("03");
            }
            MessageEngine.PcPosMsg posMsg = CreatePaymentServiceRequest();
            try
            {
                // A failed send returns without EndOfTransaction, so the state set above and any
                // open connection stay as they are.
                Channel.send(posMsg);
            }
            catch (Exception ex)
            {
                ALDEFENPosResult.ResponseDescription = ex.Message;
                return ALDEFENPosResult;
            }
            // In Sync mode the wait runs on a new thread that is joined at once, so the caller
            // blocks until DoSyncOperation finishes. In Async mode DoSyncOperation only arms the
            // ACK/NAK timer and returns, and the result arrives through the events.
            if (AsyncType == DALLEVO.PcPos.Infrastructure.AsyncType.Sync)
            {
                Thread ThreadRef = new Thread(delegate()
                {
                    // The multi-step flag is true, so the connection stays open for
                    // PaymentServiceSendAmount or PaymentServiceSendData.
                    DoSyncOperation(true, true);
                });
                ThreadRef.Start();
                ThreadRef.Join();
            }
            else
            {
                DoSyncOperation(true, true);
            }
            // In Async mode this is the result object as it stood before any reply; the final one
            // comes with ALDEFENPosResultReceived.
            return ALDEFENPosResult;
        }
        /// <summary>
        /// Sends the amount for a payment service exchange after checking it. mainAmount must parse
        /// as a long and reach Common.MinimumAmount (code 02 otherwise), and the split amounts must
        /// add up to exactly that value.
        /// </summary>
        internal PosResult PaymentServiceSendAmount(string mainAmount, string amounts, string additionalData, string referenceData)
        {
            ALDEFENTransactionType = TransactionType.PaymentService;
            if (string.IsNullOrEmpty(mainAmount))
            {
                return ALDEFENRaiseError(Common.ALDEFENInvalidRes);
            }
            try
            {
                long main = long.Parse(mainAmount);
                if (main < Common.MinimumAmount)
                {
                    return ALDEFENRaiseError("02");
                }
                if (!string.IsNullOrEmpty(amounts))
                {
                    // Empty entries count as 0, and an entry of | ends the sum, so 1000,,2000 adds
                    // up to 3000 and 1000,|,500 adds up to 1000. Any other non-number throws, and
                    // the catch reports it with the invalid response code.
                    string[] _amounts = amounts.Split(',');
                    long sum = 0;
                    for (int i = 0; i < _amounts.Length; i++)
                    {
                        if (_amounts[i] != string.Empty && _amounts[i].CompareTo("|") == 0)
                        {
                            break;
                        }
                        sum += long.Parse(_amounts[i] != string.Empty ? _amounts[i] : "0");
                    }
                    if (sum != main)
                    {
                        return ALDEFENRaiseError(Common.ALDEFENInvalidRes);
                    }
                    if (sum < Common.MinimumAmount)
                    {
                        return ALDEFENRaiseError("02");
                    }
                }
            }
            catch (Exception)
            {
                return ALDEFENRaiseError(Common.ALDEFENInvalidRes);

            }


            // An exchange left at End goes back to Start, so that TransactionInitialization can
            // set ResultReceived; it only changes the state from Start.
            if (ALDEFENMsgState == DALLEVO.PcPos.Infrastructure.MsgState.End)
            {
                ALDEFENMsgState = DALLEVO.PcPos.Infrastructure.MsgState.Start;
            }
            // Unlike the card-swiped operations, a failed initialization here returns null rather
            // than an error result.
            if (!TransactionInitialization(DALLEVO.PcPos.Infrastructure.MsgState.ResultReceived))
            {
                return null;
            }

            MessageEngine.PcPosMsg posMsg = CreatePaymentServiceSendAmount(mainAmount, amounts, additionalData, referenceData);
            try
            {
                Channel.send(posMsg);
            }
            catch (Exception ex)
            {
                ALDEFENPosResult.ResponseDescription = ex.Message;
                return ALDEFENPosResult;
            }
            if (AsyncType == DALLEVO.PcPos.Infrastructure.AsyncType.Sync)
            {
                Thread _thread = new Thread(delegate()
                {
                    DoSyncOperation(true,false);
                });
                _thread.Start();
                _thread.Join();
            }
            else
            {
                DoSyncOperation(true,false);
            }
            return ALDEFENPosResult;
        }
        /// <summary>
        /// Sends payment service input data. InputData must be non-empty and end with ;, as in
        /// a;b;, or the call fails with the invalid response code before anything is sent or
        /// connected.
        /// </summary>
        internal PosResult PaymentServiceSendData(string InputData, string additionalData, string referenceData, string ReservedData)
        {
            ALDEFENTransactionType = TransactionType.PaymentService;
            if (string.IsNullOrEmpty(InputData))
            {
                ev.addMessage("Input Data is null in PaymentServiceSendData");
                logListener.log(ev, "10000");
                return ALDEFENRaiseError(Common.ALDEFENInvalidRes);
            }

            try
            {
                if (!string.IsNullOrEmpty(InputData) && !InputData.EndsWith(";"))
                {
                    ev.addMessage("The end of Input Data isn't ';' in PaymentServiceSendData");
                    logListener.log(ev, "10000");
                    return ALDEFENRaiseError(Common.ALDEFENInvalidRes);
                }
            }
            catch (Exception)
            {
                ev.addMessage("ALDEFEN Error in exception PaymentServiceSendData");
                logListener.log(ev, "10000");
                return ALDEFENRaiseError(Common.ALDEFENInvalidRes);
            }

            if (ALDEFENMsgState == DALLEVO.PcPos.Infrastructure.MsgState.End)
            {
                ALDEFENMsgState = DALLEVO.PcPos.Infrastructure.MsgState.Start;
            }
            if (!TransactionInitialization(DALLEVO.PcPos.Infrastructure.MsgState.ResultReceived))
            {
                return null;
            }

            MessageEngine.PcPosMsg posMsg = CreatePaymentServiceSendData(InputData, additionalData, referenceData, ReservedData);
            try
            {
                // Any send exception is both logged and copied into ResponseDescription.
                Channel.send(posMsg);
            }
            catch (Exception ex)
            {
                ALDEFENPosResult.ResponseDescription = ex.Message;
                ev.addMessage("exception occured in sending message in PaymentServiceSendData = " + ex.Message);
                logListener.log(ev, "10000");
                return ALDEFENPosResult;
            }
            if (AsyncType == DALLEVO.PcPos.Infrastructure.AsyncType.Sync)
            {
                Thread _thread = new Thread(delegate()
                {
                    DoSyncOperation(true,false);
                });
                _thread.Start();
                _thread.Join();
            }
            else
            {
                DoSyncOperation(true,false);
            }
            return ALDEFENPosResult;
        }
        /// <summary>
        /// Balance inquiry that starts in the CardSwiped state and ends the transaction when the
        /// sync wait finishes.
        /// </summary>
        internal PosResult Balance()
        {
            ALDEFENTransactionType = TransactionType.Balance;
            
            if (!TransactionInitialization(DALLEVO.PcPos.Infrastructure.MsgState.CardSwiped))
            {
                return ALDEFENRaiseError("03");
            }
            MessageEngine.PcPosMsg posMsg = CreateBalance();
            try
            {
                Channel.send(posMsg);
            }
            catch (Exception ex)
            {
                ALDEFENPosResult.ResponseDescription = ex.Message;
                return ALDEFENPosResult;
            }
            if (AsyncType == DALLEVO.PcPos.Infrastructure.AsyncType.Sync)
            {
                
                Thread _thread = new Thread(delegate()
                {
                    DoSyncOperation(true,false);
                });
                _thread.Start();
                _thread.Join();
            }
            else
            {
                DoSyncOperation(true,false);
            }
            return ALDEFENPosResult;
        }
        /// <summary>
        /// Inquiry that bypasses TransactionInitialization. A null channel returns null, and a
        /// network channel is connected without checking the result. The state is forced to
        /// ResultReceived, so the handler keeps the first non-acknowledgement reply as the result.
        /// </summary>
        internal PosResult Inquiry(string rrnBuff)
        {
            ALDEFENTransactionType = TransactionType.Inquiry;
            if (Channel == null)
            {
                return null;
            }
            if (ALDEFENMediaType == DALLEVO.PcPos.Infrastructure.MediaType.Network && !Channel.isConnected())
            {
                Channel.connect();
            }
            ALDEFENMsgState = DALLEVO.PcPos.Infrastructure.MsgState.ResultReceived;
            MessageEngine.PcPosMsg posMsg = CreateTransactionInquery(rrnBuff);
            try
            {
                Channel.send(posMsg);
            }
            catch (Exception ex)
            {
                ALDEFENPosResult.ResponseDescription = ex.Message;
                return ALDEFENPosResult;
            }
            if (AsyncType == DALLEVO.PcPos.Infrastructure.AsyncType.Sync)
            {
                Thread _thread = new Thread(delegate()
                {
                    DoSyncOperation(true,false);
                });
                _thread.Start();
                _thread.Join();
            }
            else
            {
                DoSyncOperation(true,false);
            }
            return ALDEFENPosResult;
        }
        /// <summary>
        /// Reprint request that forces the state to End. In Sync mode the wait then ends on the
        /// terminal's end-of-transaction reply, or on one of the codes the handler always treats as
        /// final.
        /// </summary>
        internal PosResult printLastReciept()
        {
            ALDEFENTransactionType = TransactionType.printLastReciept;
            if (Channel == null)
            {
                return null;
            }
            if (ALDEFENMediaType == DALLEVO.PcPos.Infrastructure.MediaType.Network && !Channel.isConnected())
            {
                Channel.connect();
            }
            ALDEFENMsgState = DALLEVO.PcPos.Infrastructure.MsgState.End;
            MessageEngine.PcPosMsg posMsg = CreateLastRecieptPrint();
            try
            {
                Channel.send(posMsg);
            }
            catch (Exception ex)
            {
                ALDEFENPosResult.ResponseDescription = ex.Message;
                return ALDEFENPosResult;
            }
            if (AsyncType == DALLEVO.PcPos.Infrastructure.AsyncType.Sync)
            {
                
                Thread _thread = new Thread(delegate()
                {
                    DoSyncOperation(true,false);
                });
                _thread.Start();
                _thread.Join();
            }
            else
            {
                DoSyncOperation(true,false);
            }
            return ALDEFENPosResult;
        }

        /// <summary>
        /// Waits again for a result after an earlier step, without sending anything. The connection
        /// stays open because closeConnection is false, and a 200 ms pause follows the wait.
        /// </summary>
        internal PosResult WaitForResult()
        {
            WaitForAckNak = false;
            DataReceived = false;
            Wait_For_Result(false);
            Thread.Sleep(200);
            return ALDEFENPosResult;
        }
        /// <summary>
        /// First step of a POS-started purchase. The wait keeps the connection and state
        /// (closeConnection false) for the following PosStarterPurchase call, and a 200 ms pause
        /// follows.
        /// </summary>
        internal PosResult PosStarterPurchaseInit()
        {
            ALDEFENTransactionType = TransactionType.Purchase;
            if (!TransactionInitialization(DALLEVO.PcPos.Infrastructure.MsgState.CardSwiped))
            {
                return ALDEFENRaiseError("03");
            }
            MessageEngine.PcPosMsg posMsg = CreatePurchaseInit();
            try
            {
                Channel.send(posMsg);
            }
            catch (Exception ex)
            {
                ALDEFENPosResult.ResponseDescription = ex.Message;
                return ALDEFENPosResult;
            }
            if (AsyncType == DALLEVO.PcPos.Infrastructure.AsyncType.Sync)
            {
                
                Thread _thread = new Thread(delegate()
                {
                    DoSyncOperation(false,false);
                });
                _thread.Start();
                _thread.Join();
                
            }
            else
            {
                DoSyncOperation(false,false);
            }
            Thread.Sleep(200);
            return ALDEFENPosResult;
        }
        /// <summary>
        /// Same flow as PosStarterPurchaseInit, but using the message with 101 in field 46.
        /// </summary>
        internal PosResult PosStarterPurchaseInitFara()
        {
            ALDEFENTransactionType = TransactionType.Purchase;
            if (!TransactionInitialization(DALLEVO.PcPos.Infrastructure.MsgState.CardSwiped))
            {
                return ALDEFENRaiseError("03");
            }
            MessageEngine.PcPosMsg posMsg = CreatePurchaseInitFara();
            try
            {
                Channel.send(posMsg);
            }
            catch (Exception ex)
            {
                ALDEFENPosResult.ResponseDescription = ex.Message;
                return ALDEFENPosResult;
            }
            if (AsyncType == DALLEVO.PcPos.Infrastructure.AsyncType.Sync)
            {

                Thread _thread = new Thread(delegate ()
                {
                    DoSyncOperation(false, false);
                });
                _thread.Start();
                _thread.Join();

            }
            else
            {
                DoSyncOperation(false, false);
            }
            Thread.Sleep(200);
            return ALDEFENPosResult;
        }
        /// <summary>
        /// Starts a QR purchase. The state is forced to CardSwiped before
        /// TransactionInitialization, which then leaves it alone. An empty amount returns a fixed
        /// description without sending, after the connection has already been prepared.
        /// </summary>
        internal PosResult PosStarterQRPurchaseInit(string QRAmount)
        {
            ALDEFENTransactionType = TransactionType.QR724Transaction;
            ALDEFENMsgState= DALLEVO.PcPos.Infrastructure.MsgState.CardSwiped;
            if (!TransactionInitialization(DALLEVO.PcPos.Infrastructure.MsgState.CardSwiped))
            {
                return ALDEFENRaiseError("03");
            }
            if (string.IsNullOrEmpty(QRAmount))
            {
                ALDEFENPosResult.ResponseDescription = "مبلغ وارد نشده است";
                return ALDEFENPosResult;
            }
            MessageEngine.PcPosMsg posMsg = CreateQRPurchaseInit(QRAmount);
            try
            {
                Channel.send(posMsg);
            }
            catch (Exception ex)
            {
                ALDEFENPosResult.ResponseDescription = ex.Message;
                return ALDEFENPosResult;
            }
            if (AsyncType == DALLEVO.PcPos.Infrastructure.AsyncType.Sync)
            {
                Thread _thread = new Thread(delegate()
                {
                    DoSyncOperation(false,false);
                });
                _thread.Start();
                _thread.Join();

            }
            else
            {
                DoSyncOperation(false,false);
            }
            Thread.Sleep(200);
            return ALDEFENPosResult;
        }
        /// <summary>
        /// QR inquiry in the ResultReceived state. An End left from an earlier exchange first goes
        /// back to Start. An empty QRID returns a fixed description without sending.
        /// </summary>
        internal PosResult PosStarterQRInqueryInit(string QRID)
        {
            if (ALDEFENMsgState == DALLEVO.PcPos.Infrastructure.MsgState.End)
            {
                ALDEFENMsgState = DALLEVO.PcPos.Infrastructure.MsgState.Start;
            }
            
            if (!TransactionInitialization(DALLEVO.PcPos.Infrastructure.MsgState.ResultReceived))
            {
                return null;
            }
            ALDEFENTransactionType = TransactionType.QR724Inquery;
            ALDEFENMsgState = DALLEVO.PcPos.Infrastructure.MsgState.ResultReceived;
            if (string.IsNullOrEmpty(QRID))
            {
                ALDEFENPosResult.ResponseDescription = "شناسه وارد نشده است";
                return ALDEFENPosResult;
            }
            MessageEngine.PcPosMsg posMsg = CreateQRInqueryInit(QRID);
            try
            {
                Channel.send(posMsg);
            }
            catch (Exception ex)
            {
                ALDEFENPosResult.ResponseDescription = ex.Message;
                return ALDEFENPosResult;
            }
            if (AsyncType == DALLEVO.PcPos.Infrastructure.AsyncType.Sync)
            {
                Thread _thread = new Thread(delegate()
                {
                    DoSyncOperation(false,false);
                });
                _thread.Start();
                _thread.Join();

            }
            else
            {
                DoSyncOperation(false,false);
            }
            Thread.Sleep(200);
            return ALDEFENPosResult;
        }

        /// <summary>
        /// Checks a multi-part PurchaseID of the form part:number:rest;part:number:rest. Each
        /// ;-separated entry needs at least three :-separated parts (-12 otherwise) and a second
        /// part that parses as Int64 (-14 otherwise). Only the first entry's first part must be
        /// exactly 30 characters (-13 otherwise). Returns 0 when every entry passes.
        /// </summary>
        int CheckPurchaseID(string content)
        {
            string[] purID = null;
            string[] purIDContentSplitString2P = new string[1] { ";" };
            string[] purIDContentSplitString3P = new string[1] { ":" };
            long result = 0;
            int i = 0;
            // RemoveEmptyEntries drops empty pieces, so a trailing ; adds no entry to check.
            purID = content.Split(purIDContentSplitString2P, System.StringSplitOptions.RemoveEmptyEntries);
            if (purID == null)
            {
                return -1;
            }
            else
            {
                for (i = 0; i < purID.Length; i++)
                {
                    string[] purID_3p = purID[i].Split(purIDContentSplitString3P, System.StringSplitOptions.RemoveEmptyEntries);
                    if (purID_3p == null)
                    {
                        return -11;
                    }
                    else
                    {
                        if (purID_3p.Length < 3)
                        {
                            return -12;
                        }
                        if ((i == 0) && (purID_3p[0].Length != 30))
                        {
                            return -13;
                        }

                        if (!Int64.TryParse(purID_3p[1], out result))
                        {
                            return -14;
                        }
                    }
                }

                return 0;
            }
        }

        /// <summary>
        /// Second step of a POS-started purchase with full validation. Rejections go through
        /// ALDEFENRaiseError: 12 for a long PurchaseID without ;, the invalid code for a bad
        /// PurchaseID, amount or sum, and 02 for an amount below Common.MinimumAmount. A bad
        /// terminal ID gives 71, and bad Amount_Iban text gives the code from
        /// amountIBanValidityCheck.
        /// </summary>
        internal PosResult PosStarterPurchase(string mainAmount, string amounts, string additionalData, string referenceData, int purchaseType, string ValidTerminalID = null, string PurchaseID = null, string ReserveData = null, int ReserveFlag = -1,
            string Amount_Iban=null, long totalAmount=-1)
        {
            string Field63_password = string.Empty;
            ALDEFENTransactionType= TransactionType.Purchase;

            // A PurchaseID longer than 30 characters selects MultiPurchadeMID mode and must
            // contain at least one ; and pass CheckPurchaseID. A shorter one selects PurchaseMD.
            if (!string.IsNullOrEmpty(PurchaseID))
            {
                if (PurchaseID.Length > 30)
                {
                    SSPpurchaseType= MultiPurchaseID.MultiPurchadeMID;
                    // The split count minus one is the number of ; characters, so a 40-character
                    // ID without ; fails with code 12.
                    if (PurchaseID.Split(';').Count() - 1 < 1)
                    {
                        return ALDEFENRaiseError("12");
                    }
                    else
                    {
                        if (CheckPurchaseID(PurchaseID) != 0)
                        {
                            return ALDEFENRaiseError(Common.ALDEFENInvalidRes);
                        }
                    }
                }
                else
                {
                    SSPpurchaseType= MultiPurchaseID.PurchaseMD;
                }
            }

            if (string.IsNullOrEmpty(mainAmount))
            {
                ev.addMessage("main amount is wrong in PosStarterPurchase");
                logListener.log(ev, "10000");
                return ALDEFENRaiseError(Common.ALDEFENInvalidRes);
            }
            try
            {
                // long.Parse throws for empty, non-digit or out-of-range text, and the catch turns
                // that into the invalid response code.
                long main = long.Parse(mainAmount);
                if (main < Common.MinimumAmount)
                {
                    ev.addMessage("minimum amount is wrong in PosStarterPurchase");
                    logListener.log(ev, "10000");
                    return ALDEFENRaiseError("02");
                }
                if (!string.IsNullOrEmpty(amounts))
                {
                    // Every entry must parse, so an empty entry, as in the trailing comma of
                    // 1000,2000, throws and is reported as invalid. This sum has no | stop, unlike
                    // PaymentServiceSendAmount.
                    string[] _amounts = amounts.Split(',');
                    long sum = 0;
                    for (int i = 0; i < _amounts.Length; i++)
                    {
                        sum += long.Parse(_amounts[i]);
                    }
                    if (sum != main)
                    {
                        ev.addMessage("total amount is wrong in PosStarterPurchase");
                        logListener.log(ev, "10000");
                        return ALDEFENRaiseError(Common.ALDEFENInvalidRes);
                    }
                    if (sum < Common.MinimumAmount)
                    {
                        return ALDEFENRaiseError("02");
                    }
                }
            }
            catch (Exception ex)
            {
                ev.addMessage("exception occured in PosStarterPurchase = " + ex.Message);
                logListener.log(ev, "10000");
                return ALDEFENRaiseError(Common.ALDEFENInvalidRes);
            }
            
            // An End left from the first step goes back to Start, so TransactionInitialization can
            // move it to ResultReceived.
            if (ALDEFENMsgState == DALLEVO.PcPos.Infrastructure.MsgState.End)
            {
                ALDEFENMsgState = DALLEVO.PcPos.Infrastructure.MsgState.Start;
            }
            if (!TransactionInitialization(DALLEVO.PcPos.Infrastructure.MsgState.ResultReceived))
            {
                return null;
            }
            int TermialId;
            // TryParse also runs on null and simply returns false. The result matters only for a
            // non-blank ID, which must fit Int32 and have at most eight characters, such as
            // 12345678.
            bool TermialIdValidity = Int32.TryParse(ValidTerminalID, out TermialId);
            if (ValidTerminalID != null && ValidTerminalID.Trim() != string.Empty)
            {
                if (!TermialIdValidity || ValidTerminalID.Length > 8)
                {
                    ev.addMessage("terminal number is wrong in PosStarterPurchase");
                    logListener.log(ev, "10000");
                    return ALDEFENRaiseError("71");
                }
            }

            // Amount_Iban is checked against totalAmount. On success Field63_password receives the
            // field 63 text for CreatePosStarterPurchase. A non-zero code becomes the response
            // code, for example 104 for a sum mismatch.
            if (!string.IsNullOrEmpty(Amount_Iban))
            {
                int Verify = -1;
                Verify = amountIBanValidityCheck(Amount_Iban, totalAmount, ref Field63_password);
                if (Verify != 0)
                {
                    ev.addMessage("Amount_Iban is wrong in PosStarterPurchase");
                    logListener.log(ev, "10000");
                    return ALDEFENRaiseError(Verify.ToString());
                }
            }

            MessageEngine.PcPosMsg posMsg = CreatePosStarterPurchase(mainAmount, amounts, additionalData, referenceData, purchaseType, ValidTerminalID, PurchaseID, ReserveData, ReserveFlag,Field63_password);
            try
            {
                Channel.send(posMsg);
            }
            catch (Exception ex)
            {
                ev.addMessage("exception occured in sending in PosStarterPurchase = " + ex.Message);
                logListener.log(ev, "10000");
                ALDEFENPosResult.ResponseDescription = ex.Message;
                return ALDEFENPosResult;
            }
            if (AsyncType == DALLEVO.PcPos.Infrastructure.AsyncType.Sync)
            {
                Thread _thread = new Thread(delegate()
                {
                    DoSyncOperation(true,false);
                });
                _thread.Start();
                _thread.Join();
            }
            else
            {
                DoSyncOperation(true,false);
            }
            // Logs the full result only when the terminal returned a terminal ID.
            if (!string.IsNullOrEmpty(ALDEFENPosResult.TerminalId))
            {
                ev.addMessage("PosStarterPurchase is : " + ALDEFENPosResult.ToString());
                logListener.log(ev, "10000");
            }
            return ALDEFENPosResult;
        }
        /// <summary>
        /// QR variant of PosStarterPurchase with the same amount and terminal ID checks, but no
        /// PurchaseID mode, reserve or Amount_Iban handling.
        /// </summary>
        internal PosResult PosStarterPurchase_QR(string mainAmount, string amounts, string additionalData, string referenceData, int purchaseType,
            string QRCode, string ValidTerminalID = null, string PurchaseID = null)
        {
            ALDEFENTransactionType = TransactionType.Purchase;
            if (string.IsNullOrEmpty(mainAmount))
            {
                return ALDEFENRaiseError(Common.ALDEFENInvalidRes);
            }
            try
            {
                long main = long.Parse(mainAmount);
                if (main < Common.MinimumAmount)
                {
                    return ALDEFENRaiseError("02");
                }
                if (!string.IsNullOrEmpty(amounts))
                {
                    string[] _amounts = amounts.Split(',');
                    long sum = 0;
                    for (int i = 0; i < _amounts.Length; i++)
                    {
                        sum += long.Parse(_amounts[i]);
                    }
                    if (sum != main)
                    {
                        return ALDEFENRaiseError(Common.ALDEFENInvalidRes);
                    }
                    if (sum < Common.MinimumAmount)
                    {
                        return ALDEFENRaiseError("02");
                    }
                }
            }
            catch (Exception)
            {
                return ALDEFENRaiseError(Common.ALDEFENInvalidRes);
            }
            

            if (ALDEFENMsgState == DALLEVO.PcPos.Infrastructure.MsgState.End)
            {
                ALDEFENMsgState = DALLEVO.PcPos.Infrastructure.MsgState.Start;
            }
            if (!TransactionInitialization(DALLEVO.PcPos.Infrastructure.MsgState.ResultReceived))
            {
                return null;
            }
            int TermialId;
            bool TermialIdValidity = Int32.TryParse(ValidTerminalID, out TermialId);
            if (ValidTerminalID != null && ValidTerminalID.Trim() != string.Empty)
            {
                if (!TermialIdValidity || ValidTerminalID.Length > 8)
                {
                    return ALDEFENRaiseError("71");
                }
            }
            MessageEngine.PcPosMsg posMsg = CreatePosStarterPurchase_QR(mainAmount, amounts, additionalData, referenceData, purchaseType,
                QRCode, ValidTerminalID, PurchaseID);
            try
            {
                Channel.send(posMsg);
            }
            catch (Exception ex)
            {
                ALDEFENPosResult.ResponseDescription = ex.Message;
                return ALDEFENPosResult;
            }
            if (AsyncType == DALLEVO.PcPos.Infrastructure.AsyncType.Sync)
            {
                Thread _thread = new Thread(delegate()
                {
                    DoSyncOperation(true,false);
                });
                _thread.Start();
                _thread.Join();
            }
            else
            {
                DoSyncOperation(true,false);
            }
            return ALDEFENPosResult;
        }
        /// <summary>
        /// Starts a QR724 payment in the ResultReceived state, with a 100 ms pause between building
        /// and sending the message.
        /// </summary>
        internal PosResult PosStarterQR724Purchase(string QRID)
        {
            ALDEFENTransactionType = TransactionType.QR724StartPayment;
            if (ALDEFENMsgState == DALLEVO.PcPos.Infrastructure.MsgState.End)
            {
                ALDEFENMsgState = DALLEVO.PcPos.Infrastructure.MsgState.Start;
            }
            if (!TransactionInitialization(DALLEVO.PcPos.Infrastructure.MsgState.ResultReceived))
            {
                return null;
            }
            MessageEngine.PcPosMsg posMsg = CreatePosStarterQR724Purchase(QRID);
            Thread.Sleep(100);

            try
            {
                Channel.send(posMsg);
            
            }
            catch (Exception ex)
            {
                ev.addMessage("exception occured in sending in PosStarterPurchase = " + ex.Message);
                logListener.log(ev, "10000");
                ALDEFENPosResult.ResponseDescription = ex.Message;
                return ALDEFENPosResult;
            }
            if (AsyncType == DALLEVO.PcPos.Infrastructure.AsyncType.Sync)
            {
                Thread _thread = new Thread(delegate()
                {
                    DoSyncOperation(true,false);
                });
                _thread.Start();
                _thread.Join();
            }
            else
            {
                DoSyncOperation(true,false);
            }
            if (!string.IsNullOrEmpty(ALDEFENPosResult.TerminalId))
            {
                ev.addMessage("PosStarterPurchase is : " + ALDEFENPosResult.ToString());
                logListener.log(ev, "10000");
            }
            return ALDEFENPosResult;
        }

        /// <summary>
        /// Adds up comma-separated amounts and reports through both validity and the return value.
        /// It gives -2 when an entry is not a number (an empty entry counts as one) and -1 when
        /// there are too many entries. Otherwise it returns the sum with validity 0. With type 0 at
        /// most nine entries pass, with any other type at most ten. For 100,200,300 it returns 600.
        /// </summary>
        long calcSum(string amns, int type, ref int validity)
        {
            try
            {
                char[] charSeparators = new char[] { ',' };
                string[] amnt_ArrayInThouThos = amns.Split(charSeparators, StringSplitOptions.RemoveEmptyEntries);

                string[] amnt_Array = amns.Split(charSeparators);
                string amnt = null;
                long accum = 0;
                long amntInNumber;
                int counter = 0;
                for (int i = 0; i < amnt_Array.Length; i++)
                {
                    long thou = 0;
                    amnt = amnt_Array[i];
                    if (long.TryParse(amnt, out amntInNumber))
                    {
                        // counter is the number of entries already accepted, so for type 0 the
                        // tenth entry fails and for other types the eleventh.
                        if (counter > 8)
                        {
                            if (type == 0)
                            {
                                validity = (-1);
                                return -1;
                            }
                            else
                            {
                                if (counter > 9)
                                {
                                    validity = (-1);
                                    return -1;

                                }
                            }

                        }
                        thou = System.Convert.ToInt64(amnt);
                        accum += thou;
                        counter++;
                    }
                    else
                    {
                        validity = (-2);
                        return -2;
                    }
                }
                validity = 0;
                return accum;
            }
            catch (Exception)
            {
                // An exception returns -1 without writing validity, so the caller's validity value
                // stays as it was.
                return -1;
            }
        }

        /// <summary>
        /// Parses Amount_Iban text of up to ten amount,account pairs separated by ;, appending to
        /// amounts and field63. For 1000,AAA;2000,BBB it yields amounts 1000,2000 and field63
        /// 0:1000:AAA;0:2000:BBB. It returns -2 for more than ten pairs, -12 for a pair with fewer
        /// than two parts, -13 for an amount that is not Int64, and otherwise 0.
        /// </summary>
        int CheckAmountIban(string content, ref string amounts, ref string field63)
        {

            string[] Iban_Amount_Array = null;
            string[] Iban_Amount_contentSplitString1P = new string[1] { ";" };
            string[] Iban_Amount_contentSplitString2P = new string[1] { "," };

            int i = 0;
            long result = 0;
            Iban_Amount_Array = content.Split(Iban_Amount_contentSplitString1P, System.StringSplitOptions.RemoveEmptyEntries);

            if (Iban_Amount_Array == null)
            {
                return -1;//این کد به معنی صحیح نبود فرمت ورودی است
            }
            else
            {

                if (Iban_Amount_Array.Length > 10)
                {
                    return -2;
                }


                for (i = 0; i < Iban_Amount_Array.Length; i++)
                {
                    // Empty pieces are removed here too, so 1000,,AAA still yields the two parts
                    // 1000 and AAA.
                    string[] Amount_Iban = Iban_Amount_Array[i].Split(Iban_Amount_contentSplitString2P, System.StringSplitOptions.RemoveEmptyEntries);

                    if (Amount_Iban == null)
                    {
                        return -11;
                    }
                    else
                    {
                        if (Amount_Iban.Length < 2)
                        {
                            return -12;
                        }


                        if (!Int64.TryParse(Amount_Iban[0], out result))
                        {
                            return -13;
                        }

                        amounts = amounts + Amount_Iban[0] + ",";
                        field63 = field63 + "0:" + Amount_Iban[0] + ":" + Amount_Iban[1] + ";";
                    }


                }
                // Drops the trailing comma and semicolon that the loop adds after the last pair.
                amounts = amounts.Substring(0, amounts.Length - 1);
                field63 = field63.Substring(0, field63.Length - 1);
                return 0;
            }
        }


        /// <summary>
        /// Turns CheckAmountIban and calcSum results into response codes. It returns 100 for
        /// malformed text, 101 for more than ten pairs, 102 for a non-numeric amount, 103 for too
        /// many amounts, 104 when the sum differs from totalAmount, and 0 when everything passes.
        /// field63 receives the text built by CheckAmountIban.
        /// </summary>
        private int amountIBanValidityCheck(string AmountIBan, long totalAmount, ref string field63)
        {
            string Amounts = string.Empty;
            int retAmountIban = 0;

            retAmountIban = CheckAmountIban(AmountIBan, ref Amounts, ref field63);

            switch (retAmountIban)
            {
                case -1:
                    return 100;
                case -2:
                    return 101;
                case -11:
                    return 100;
                case -12:
                    return 100;
                case -13:
                    return 102;
                default:
                    break;
            }


            int retCalcSum = 0;
            // Type 2 allows up to ten amounts, matching the ten-pair limit checked above.
            long Sum = calcSum(Amounts, 2, ref retCalcSum);

            switch (retCalcSum)
            {
                case -2:
                    return 102;
                case -1:
                    return 103;
                default:
                    break;
            }

            // With the sample pairs 1000 and 2000, totalAmount must be exactly 3000.
            if (Sum != totalAmount)
            {
                return 104;
            }
            return 0;
        }

        /// <summary>
        /// One-step PC-started purchase with validation. When the Sheba table is loaded, amounts
        /// are account;amount pairs mapped onto the table's indexes; otherwise they are
        /// comma-separated values that must add up to mainAmount. Rejections go through
        /// ALDEFENRaiseError as in PosStarterPurchase. Sheba mapping problems give 73, and a
        /// ReserveFlag other than -1, 0 or 1 gives -1.
        /// </summary>
        internal PosResult PcStarterPurchase(string mainAmount, string amounts, string additionalData, string referenceData, string ValidTerminalID = null, string PurchaseID = null, string ReserveData = null, int ReserveFlag = -1
            , string Amount_Iban=null,long totalAmount =-1)
        {
            string Field63_password = string.Empty;
            ALDEFENTransactionType = TransactionType.Purchase;
            if (!string.IsNullOrEmpty(PurchaseID))
            {
                if (PurchaseID.Length > 30)
                {
                    SSPpurchaseType= MultiPurchaseID.MultiPurchadeMID;
                    if (PurchaseID.Split(';').Count() - 1 < 1)
                    {
                        return ALDEFENRaiseError("12");
                    }
                    else
                    {
                        if (CheckPurchaseID(PurchaseID) != 0)
                        {
                            return ALDEFENRaiseError(Common.ALDEFENInvalidRes);
                        }
                    }
                }
                else
                {
                    SSPpurchaseType = MultiPurchaseID.PurchaseMD;
                }
            }
            if (string.IsNullOrEmpty(mainAmount))
            {
                ev.addMessage("main amount is null in PcStarterPurchase");
                logListener.log(ev, "10000");
                return ALDEFENRaiseError(Common.ALDEFENInvalidRes);
            }
            try
            {
                long main = long.Parse(mainAmount);
                if (main < Common.MinimumAmount)
                {
                    ev.addMessage("minimum amount not acepted in PcStarterPurchase");
                    logListener.log(ev, "10000");
                    return ALDEFENRaiseError("02");
                }
                // The plain comma-sum check applies only when there are no Sheba entries; with
                // entries, the pair mapping below checks the total instead.
                if (!string.IsNullOrEmpty(amounts) && ShebaRepository.Count <= 0)
                {
                    string[] _amounts = amounts.Split(',');
                    long sum = 0;
                    for (int i = 0; i < _amounts.Length; i++)
                    {
                        sum += long.Parse(_amounts[i]);
                    }
                    if (sum != main)
                    {
                        ev.addMessage("total amount is wrong in PcStarterPurchase");
                        logListener.log(ev, "10000");
                        return ALDEFENRaiseError(Common.ALDEFENInvalidRes);
                    }
                    if (sum < Common.MinimumAmount)
                    {
                        return ALDEFENRaiseError("02");
                    }
                }
            }
            catch (Exception)
            {
                ev.addMessage("ALDEFEN Error in exception PcStarterPurchase");
                logListener.log(ev, "10000");
                return ALDEFENRaiseError(Common.ALDEFENInvalidRes);
            }

            // This method does not move End back to Start first, so TransactionInitialization
            // changes the state only when it is already Start.
            if (!TransactionInitialization(DALLEVO.PcPos.Infrastructure.MsgState.ResultReceived))
            {
                return null;
            }

            int TermialId;
            // Same terminal ID rule as PosStarterPurchase: at most eight characters and a valid
            // Int32.
            bool TermialIdValidity = Int32.TryParse(ValidTerminalID, out TermialId);
            if (ValidTerminalID != null && ValidTerminalID.Trim() != string.Empty)
            {
                if (!TermialIdValidity || ValidTerminalID.Length > 8)
                {
                    ev.addMessage("Terminal Number is wrong in PcStarterPurchase");
                    logListener.log(ev, "10000");
                    return ALDEFENRaiseError("71");
                }
            }

            // Maps each account;amount pair onto the Sheba index whose stored value matches the
            // account, filling untouched indexes with 0. With the table {0:A, 1:B, 2:C} and
            // amounts C;500;A;700, the array becomes 700,0,500. The total, 1200 here, must equal
            // mainAmount.
            if (!string.IsNullOrEmpty(amounts) && ShebaRepository.Count > 0)
            {
                try
                {
                    long amount = 0;
                    long totalAmountTransaction = long.Parse(mainAmount);

                    string[] amountsList = amounts.Split(';');
                    Dictionary<string, string> ibans = new Dictionary<string, string>(); ;
                    int shebaAmountDescriptionCount = amountsList.Length / 2;
                    string[] amountsList1 = new string[ShebaRepository.Count];
                    for (int i = 0; i < amountsList1.Length; i++)
                    {
                        amountsList1[i] = "0";
                    }

                    for (int i = 0; i < amountsList.Length; i += 2)
                    {

                        // SingleOrDefault returns a default pair with a null Value when no account
                        // matches, which gives 73. Two matches throw and reach the catch, which
                        // also gives 73. An odd number of items, or a key outside the array,
                        // throws there as well.
                        var _sheba = ShebaRepository.SingleOrDefault(x => x.Value.CompareTo(amountsList[i]) == 0);
                        if (_sheba.Value == null || _sheba.Value == string.Empty)
                        {
                            return ALDEFENRaiseError("73");
                        }

                        amount += long.Parse(amountsList[i + 1]);
                        amountsList1[_sheba.Key] = amountsList[i + 1];
                    }
                    // The rebuilt comma list replaces the caller's pairs and is what
                    // CreatePcStarterPurchase puts in field 47.
                    amounts = string.Join(",", amountsList1);
                    if (amount != totalAmountTransaction)
                    {
                        return ALDEFENRaiseError(Common.ALDEFENInvalidRes);
                    }
                }
                catch (Exception)
                {
                    return ALDEFENRaiseError("73");
                }
            }

            if ((ReserveFlag != -1) && (ReserveFlag != 0) && (ReserveFlag != 1))
            {
                ev.addMessage("reserve flag is wrong in PcStarterPurchase");
                logListener.log(ev, "10000");
                return ALDEFENRaiseError("-1");
            }

            if (!string.IsNullOrEmpty(Amount_Iban))
            {
                int Verify = -1;
                Verify = amountIBanValidityCheck(Amount_Iban, totalAmount, ref Field63_password);
                if (Verify != 0)
                {
                    ev.addMessage("Amount_Iban is wrong in PcStarterPurchase");
                    logListener.log(ev, "10000");
                    return ALDEFENRaiseError(Verify.ToString());
                }
            }

            // Field63_password stays empty unless Amount_Iban passed, and the builder ignores a
            // blank field63.
            MessageEngine.PcPosMsg posMsg = CreatePcStarterPurchase(mainAmount, amounts, additionalData, referenceData, ValidTerminalID, PurchaseID, ReserveData, ReserveFlag,Field63_password);
            try
            {
                Channel.send(posMsg);
            }
            catch (Exception ex)
            {
                ALDEFENPosResult.ResponseDescription = ex.Message;
                ev.addMessage("exception occured in sending message in PcStarterPurchase = " + ex.Message);
                logListener.log(ev, "10000");
                return ALDEFENPosResult;
            }

            if (AsyncType == DALLEVO.PcPos.Infrastructure.AsyncType.Sync)
            {
                Thread _thread = new Thread(delegate()
                {
                    DoSyncOperation(true,false);
                });
                _thread.Start();
                _thread.Join();
            }
            else
            {
                DoSyncOperation(true,false);
            }
            if (!string.IsNullOrEmpty(ALDEFENPosResult.TerminalId))
            {
                ev.addMessage("PcStarterPurchase is : " + ALDEFENPosResult.ToString());
                logListener.log(ev, "10000");
            }
            return ALDEFENPosResult;
        }
        /// <summary>
        /// QR inquiry started from the PC, in the ResultReceived state, ending the transaction when
        /// the sync wait finishes.
        /// </summary>
        internal PosResult PcStarterInquery_QR(string QRCode)
        {
            ALDEFENTransactionType = TransactionType.QRInqueryTransaction;
            if (!TransactionInitialization(DALLEVO.PcPos.Infrastructure.MsgState.ResultReceived))
            {
                return null;
            }
            MessageEngine.PcPosMsg posMsg = CreatePcStarterPurchase_Inquery_QR(QRCode);
            try
            {
                Channel.send(posMsg);
            }
            catch (Exception ex)
            {
                ALDEFENPosResult.ResponseDescription = ex.Message;
                return ALDEFENPosResult;
            }
            if (AsyncType == DALLEVO.PcPos.Infrastructure.AsyncType.Sync)
            {
                Thread _thread = new Thread(delegate()
                {

                    DoSyncOperation(true, false);
                });
                _thread.Start();
                _thread.Join();
            }
            else
            {
                DoSyncOperation(true, false);
            }
            return ALDEFENPosResult;
        }

        /// <summary>
        /// Builds the QR inquiry. Field 4 is always sent as an empty string, and because the local
        /// terminal ID is empty, field 41 is never added. It also writes the operation type that
        /// PcStarterInquery_QR has already set.
        /// </summary>
        internal MessageEngine.PcPosMsg CreatePcStarterPurchase_Inquery_QR(string QRCode)
        {
            string mainAmount = string.Empty;
            string ValidTerminalID = string.Empty;

            WaitForAckNak = false;
            DataReceived = false;
            ALDEFENTransactionType = TransactionType.QRInqueryTransaction;
            MessageEngine.PcPosMsg posMsg = new MessageEngine.PcPosMsg(Common.ALDEFENMti);
            posMsg.set(new ISOField(3, Common.SSPQRInquery));
            posMsg.set(new ISOField(4, mainAmount));
            posMsg.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            posMsg.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            posMsg.set(new ISOField(25, "14"));
            if (ValidTerminalID != null && ValidTerminalID.Trim() != string.Empty)
            {
                posMsg.set(new ISOField(41, ValidTerminalID));
            }
            posMsg.set(new ISOField(46, "300"));
            
            posMsg.set(new ISOField(49, Common.ALDEFENCurrency));
            if (QRCode != null && QRCode.Trim() != string.Empty)
            {
                posMsg.set(new ISOField(62, QRCode));
            }
            posMsg.setPackager(Pack);
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, posMsg.mac_pack());
            posMsg.set(new ISOBinaryField(64, mac));


            posMsg.setHeader(new byte[0]);
            return posMsg;
        }



        /// <summary>
        /// Second form of the QR inquiry that builds its message inline, without fields 4, 41 and
        /// 46. Unlike the Create builders, it does not clear WaitForAckNak or DataReceived before
        /// sending.
        /// </summary>
        internal PosResult PcStarterInquery_QR_1(string QRCode)
        {
            ALDEFENTransactionType = TransactionType.QRInqueryTransaction;
            if (!TransactionInitialization(DALLEVO.PcPos.Infrastructure.MsgState.ResultReceived))
            {
                return null;
            }
            MessageEngine.PcPosMsg posMsg = new MessageEngine.PcPosMsg(Common.ALDEFENMti);
            posMsg.set(new ISOField(3, Common.SSPQRInquery));
            posMsg.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            posMsg.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            posMsg.set(new ISOField(25, "14"));
            posMsg.set(new ISOField(49, Common.ALDEFENCurrency));
            if (QRCode != null && QRCode.Trim() != string.Empty)
            {
                posMsg.set(new ISOField(62, QRCode));
            }
            posMsg.setPackager(Pack);
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, posMsg.mac_pack());
            posMsg.set(new ISOBinaryField(64, mac));

            posMsg.setHeader(new byte[0]);
            try
            {
                Channel.send(posMsg);
            }
            catch (Exception ex)
            {
                ALDEFENPosResult.ResponseDescription = ex.Message;
                return ALDEFENPosResult;
            }
            if (AsyncType == DALLEVO.PcPos.Infrastructure.AsyncType.Sync)
            {
                Thread _thread = new Thread(delegate()
                {
                    DoSyncOperation(true,false);
                });
                _thread.Start();
                _thread.Join();
            }
            else
            {
                DoSyncOperation(true,false);
            }
            return ALDEFENPosResult;
        }
        /// <summary>
        /// QR variant of PcStarterPurchase with the same amount, terminal ID and Sheba mapping
        /// checks, but no PurchaseID mode, reserve or Amount_Iban handling.
        /// </summary>
        internal PosResult PcStarterPurchase_QR(string mainAmount, string amounts, string additionalData, string referenceData,
            string QRCode, string ValidTerminalID = null, string PurchaseID = null)
        {
            ALDEFENTransactionType = TransactionType.Purchase;
            if (string.IsNullOrEmpty(mainAmount))
            {
                return ALDEFENRaiseError(Common.ALDEFENInvalidRes);
            }
            try
            {
                long main = long.Parse(mainAmount);
                if (main < Common.MinimumAmount)
                {
                    return ALDEFENRaiseError("02");
                }
                if (!string.IsNullOrEmpty(amounts) && ShebaRepository.Count <= 0)
                {
                    string[] _amounts = amounts.Split(',');
                    long sum = 0;
                    for (int i = 0; i < _amounts.Length; i++)
                    {
                        sum += long.Parse(_amounts[i]);
                    }
                    if (sum != main)
                    {
                        return ALDEFENRaiseError(Common.ALDEFENInvalidRes);
                    }
                    if (sum < Common.MinimumAmount)
                    {
                        return ALDEFENRaiseError("02");
                    }
                }
            }
            catch (Exception)
            {
                return ALDEFENRaiseError(Common.ALDEFENInvalidRes);
            }
           
            if (!TransactionInitialization(DALLEVO.PcPos.Infrastructure.MsgState.ResultReceived))
            {
                return null;
            }

            int TermialId;
            bool TermialIdValidity = Int32.TryParse(ValidTerminalID, out TermialId);
            if (ValidTerminalID != null && ValidTerminalID.Trim() != string.Empty)
            {
                if (!TermialIdValidity || ValidTerminalID.Length > 8)
                {
                    return ALDEFENRaiseError("71");
                }
            }

            if (!string.IsNullOrEmpty(amounts) && ShebaRepository.Count > 0)
            {
                try
                {
                    long amount = 0;
                    long totalAmountTransaction = long.Parse(mainAmount);

                    string[] amountsList = amounts.Split(';');
                    Dictionary<string, string> ibans = new Dictionary<string, string>(); ;
                    int shebaAmountDescriptionCount = amountsList.Length / 2;
                    string[] amountsList1 = new string[ShebaRepository.Count];
                    for (int i = 0; i < amountsList1.Length; i++)
                    {
                        amountsList1[i] = "0";
                    }

                    for (int i = 0; i < amountsList.Length; i += 2)
                    {

                        var _sheba = ShebaRepository.SingleOrDefault(x => x.Value.CompareTo(amountsList[i]) == 0);
                        if (_sheba.Value == null || _sheba.Value == string.Empty)
                        {
                            return ALDEFENRaiseError("73");
                        }

                        amount += long.Parse(amountsList[i + 1]);
                        amountsList1[_sheba.Key] = amountsList[i + 1];
                    }
                    amounts = string.Join(",", amountsList1);
                    if (amount != totalAmountTransaction)
                    {
                        return ALDEFENRaiseError(Common.ALDEFENInvalidRes);
                    }
                }
                catch (Exception)
                {
                    return ALDEFENRaiseError("73");
                }

            }

            MessageEngine.PcPosMsg posMsg = CreatePcStarterPurchase_QR(mainAmount, amounts, additionalData, referenceData, 
                QRCode, ValidTerminalID, PurchaseID);
            try
            {
                Channel.send(posMsg);
            }
            catch (Exception ex)
            {
                ALDEFENPosResult.ResponseDescription = ex.Message;
                return ALDEFENPosResult;
            }
            if (AsyncType == DALLEVO.PcPos.Infrastructure.AsyncType.Sync)
            {
                Thread _thread = new Thread(delegate()
                {
                    DoSyncOperation(true,false);
                });
                _thread.Start();
                _thread.Join();
            }
            else
            {
                DoSyncOperation(true,false);
            }
            return ALDEFENPosResult;
        }
        /// <summary>
        /// Bill payment. The connection is prepared first, and an invalid bill or payment ID
        /// reported by CreateBillPayment then returns the invalid response code without sending.
        /// </summary>
        internal PosResult BillPayment(string billId, string paymentId, string additionalData, string referenceData)
        {
            ALDEFENTransactionType = TransactionType.BillPay;
            if (!TransactionInitialization(DALLEVO.PcPos.Infrastructure.MsgState.CardSwiped))
            {
                return ALDEFENRaiseError("03");
            }
            bool validData = false;
            MessageEngine.PcPosMsg posMsg = CreateBillPayment(billId, paymentId, additionalData, referenceData, out validData);
            if (!validData)
            {
                return ALDEFENRaiseError(Common.ALDEFENInvalidRes);
            }
            try
            {
                Channel.send(posMsg);
            }
            catch (Exception ex)
            {
                ALDEFENPosResult.ResponseDescription = ex.Message;
                return ALDEFENPosResult;
            }
            if (AsyncType == DALLEVO.PcPos.Infrastructure.AsyncType.Sync)
            {
                Thread _thread = new Thread(delegate()
                {
                    DoSyncOperation(true,false);
                });
                _thread.Start();
                _thread.Join();
            }
            else
            {
                DoSyncOperation(true,false);
            }
            return ALDEFENPosResult;
        }
        /// <summary>
        /// Bill request in the CardSwiped state.
        /// </summary>
        internal PosResult BillRequest()
        {
            ALDEFENTransactionType = TransactionType.BillRequest;
            if (!TransactionInitialization(DALLEVO.PcPos.Infrastructure.MsgState.CardSwiped))
            {
                return ALDEFENRaiseError("03");
            }
            MessageEngine.PcPosMsg posMsg = CreateBillRequest();
            try
            {
                Channel.send(posMsg);
            }
            catch (Exception ex)
            {
                ALDEFENPosResult.ResponseDescription = ex.Message;
                return ALDEFENPosResult;
            }
            if (AsyncType == DALLEVO.PcPos.Infrastructure.AsyncType.Sync)
            {
                Thread _thread = new Thread(delegate()
                {
                    DoSyncOperation(true,false);
                });
                _thread.Start();
                _thread.Join();
            }
            else
            {
                DoSyncOperation(true,false);
            }
            return ALDEFENPosResult;
        }
        /// <summary>
        /// MCI bill inquiry. The number must be exactly eleven digits starting with 0, such as
        /// 01234567890; a ten-digit or twelve-digit value fails with the invalid response code
        /// before any connection is made.
        /// </summary>
        internal PosResult MCIBillInquery(string mciNumber, PhoneBillType mciBillType)
        {
            ALDEFENTransactionType = TransactionType.MCIBillInquery;
            if (string.IsNullOrEmpty(mciNumber))
            {
                return ALDEFENRaiseError(Common.ALDEFENInvalidRes);
            }
            Regex regEx = new Regex("^[0][0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9]$");
            if (!regEx.IsMatch(mciNumber))
            {
                return ALDEFENRaiseError(Common.ALDEFENInvalidRes);
            }
            try
            {
                long mciNumberint = long.Parse(mciNumber);
            }
            catch (Exception ex)
            {
                return ALDEFENRaiseError(Common.ALDEFENInvalidRes);
            }
            if (!TransactionInitialization(DALLEVO.PcPos.Infrastructure.MsgState.CardSwiped))
            {
                return ALDEFENRaiseError("03");
            }
            MessageEngine.PcPosMsg posMsg = CreateMCIBillInquery(mciNumber, mciBillType);
            try
            {
                Channel.send(posMsg);
            }
            catch (Exception ex)
            {
                ALDEFENPosResult.ResponseDescription = ex.Message;
                return ALDEFENPosResult;
            }
            if (AsyncType == DALLEVO.PcPos.Infrastructure.AsyncType.Sync)
            {
                Thread _thread = new Thread(delegate()
                {
                    DoSyncOperation(true,false);
                });
                _thread.Start();
                _thread.Join();
            }
            else
            {
                DoSyncOperation(true,false);
            }
            return ALDEFENPosResult;
        }
        /// <summary>
        /// MCI bill payment with the same eleven-digit number rule as the inquiry.
        /// </summary>
        internal PosResult MCIBillPayment(string mciNumber, PhoneBillType mciBillType, string additionalData, string referenceData)
        {
            ALDEFENTransactionType = TransactionType.MCIBillPay;
            if (string.IsNullOrEmpty(mciNumber))
            {
                return ALDEFENRaiseError(Common.ALDEFENInvalidRes);
            }
            Regex regEx = new Regex("^[0][0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9]$");
            if (!regEx.IsMatch(mciNumber))
            {
                return ALDEFENRaiseError(Common.ALDEFENInvalidRes);
            }
            try
            {
                long mciNumberint = long.Parse(mciNumber);
            }
            catch (Exception ex)
            {
                return ALDEFENRaiseError(Common.ALDEFENInvalidRes);
            }
            if (!TransactionInitialization(DALLEVO.PcPos.Infrastructure.MsgState.CardSwiped))
            {
                return ALDEFENRaiseError("03");
            }
            MessageEngine.PcPosMsg posMsg = CreateMCIBillPayment(mciNumber, mciBillType, additionalData, referenceData);
            try
            {
                Channel.send(posMsg);
            }
            catch (Exception ex)
            {
                ALDEFENPosResult.ResponseDescription = ex.Message;
                return ALDEFENPosResult;
            }
            if (AsyncType == DALLEVO.PcPos.Infrastructure.AsyncType.Sync)
            {
                Thread _thread = new Thread(delegate()
                {
                    DoSyncOperation(true,false);
                });
                _thread.Start();
                _thread.Join();
            }
            else
            {
                DoSyncOperation(true,false);
            }
            return ALDEFENPosResult;
        }
        /// <summary>
        /// MCI bill request in the CardSwiped state.
        /// </summary>
        internal PosResult MCIBillRequest()
        {
            ALDEFENTransactionType = TransactionType.MCIBillRequest;
            if (!TransactionInitialization(DALLEVO.PcPos.Infrastructure.MsgState.CardSwiped))
            {
                return ALDEFENRaiseError("03");
            }
            MessageEngine.PcPosMsg posMsg = CreateMCIBillRequest();
            try
            {
                Channel.send(posMsg);
            }
            catch (Exception ex)
            {
                ALDEFENPosResult.ResponseDescription = ex.Message;
                return ALDEFENPosResult;
            }
            if (AsyncType == DALLEVO.PcPos.Infrastructure.AsyncType.Sync)
            {
                Thread _thread = new Thread(delegate()
                {
                    DoSyncOperation(true,false);
                });
                _thread.Start();
                _thread.Join();
            }
            else
            {
                DoSyncOperation(true,false);
            }
            return ALDEFENPosResult;
        }
        /// <summary>
        /// PIN charge in the CardSwiped state.
        /// </summary>
        internal PosResult PinCharge(string additionalData, string referenceData)
        {
            ALDEFENTransactionType = TransactionType.PinCharge;
            if (!TransactionInitialization(DALLEVO.PcPos.Infrastructure.MsgState.CardSwiped))
            {
                return ALDEFENRaiseError("03");
            }
            MessageEngine.PcPosMsg posMsg = CreatePinCharge(additionalData, referenceData);
            try
            {
                Channel.send(posMsg);
            }
            catch (Exception ex)
            {
                ALDEFENPosResult.ResponseDescription = ex.Message;
                return ALDEFENPosResult;
            }
            if (AsyncType == DALLEVO.PcPos.Infrastructure.AsyncType.Sync)
            {
                Thread _thread = new Thread(delegate()
                {
                    DoSyncOperation(true,false);
                });
                _thread.Start();
                _thread.Join();
            }
            else
            {
                DoSyncOperation(true,false);
            }
            return ALDEFENPosResult;
        }
        /// <summary>
        /// Top-up charge. The mobile number must be eleven digits starting with 0, as for the MCI
        /// methods.
        /// </summary>
        internal PosResult TopupCharge(string mobileNumber, string additionalData, string referenceData)
        {
            ALDEFENTransactionType = TransactionType.TopupCarge;
            if (string.IsNullOrEmpty(mobileNumber))
            {
                return ALDEFENRaiseError(Common.ALDEFENInvalidRes);
            }
            Regex regEx = new Regex("^[0][0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9]$");
            if (!regEx.IsMatch(mobileNumber))
            {
                return ALDEFENRaiseError(Common.ALDEFENInvalidRes);
            }
            try
            {
                long mobileNumberInt = long.Parse(mobileNumber);
            }
            catch (Exception ex)
            {
                return ALDEFENRaiseError(Common.ALDEFENInvalidRes);
            }
            if (!TransactionInitialization(DALLEVO.PcPos.Infrastructure.MsgState.CardSwiped))
            {
                return ALDEFENRaiseError("03");
            }
            MessageEngine.PcPosMsg posMsg = CreateTopupCharge(mobileNumber, additionalData, referenceData);
            try
            {
                Channel.send(posMsg);
            }
            catch (Exception ex)
            {
                ALDEFENPosResult.ResponseDescription = ex.Message;
                return ALDEFENPosResult;
            }
            if (AsyncType == DALLEVO.PcPos.Infrastructure.AsyncType.Sync)
            {
                Thread _thread = new Thread(delegate()
                {
                    DoSyncOperation(true,false);
                });
                _thread.Start();
                _thread.Join();
            }
            else
            {
                DoSyncOperation(true,false);
            }
            return ALDEFENPosResult;
        }

        /// <summary>
        /// Report request with its own inline wait instead of DoSyncOperation. Time values must be
        /// between 00:00 and 23:59, and date values are read as Persian calendar dates. A by-date
        /// range whose start is after its end, an impossible date, or a by-serial request without a
        /// serial gives the invalid response code.
        /// </summary>
        internal PosResult GetReport(ReportAction reportType, ReportFilterType reportFilterType, string reportFromDate,
            string reportToDate, string serialId, string terminalPin, string fromTime, string toTime)
        {
            ALDEFENTransactionType = TransactionType.GetReport;
            // Date pattern: four digits, slash, two digits, slash, two digits. Whether the numbers
            // form a real date is checked only by the Persian calendar conversion below.
            Regex regEx = new Regex("^[0-9][0-9][0-9][0-9]/[0-9][0-9]/[0-9][0-9]$");
            if (reportFilterType == ReportFilterType.ByDate)
            {
                if (!regEx.IsMatch(reportFromDate) || !regEx.IsMatch(reportToDate))
                {
                    return ALDEFENRaiseError(Common.ALDEFENInvalidRes);
                }
            }

            // Matches 00:00 to 23:59 with two-digit hours and minutes, so 24:00 and 9:30 both
            // fail.
            Regex regEx1 = new Regex("^(([2][0-3]:[0-5][0-9])|([0-1][0-9]:[0-5][0-9]))$");
            if (reportFilterType == ReportFilterType.ByTime)
            {
                // The time filter also needs a well-formed day in reportFromDate, which
                // CreateGetReport sends in field 62.
                if (!regEx.IsMatch(reportFromDate) || !regEx1.IsMatch(fromTime) || !regEx1.IsMatch(toTime))
                {
                    return ALDEFENRaiseError(Common.ALDEFENInvalidRes);
                }
            }
            if (reportFilterType == ReportFilterType.ByDate)
            {
                try
                {
                    // PersianCalendar.ToDateTime throws on a month or day out of range, such as a
                    // month of 13, and the catch turns that into the invalid response code.
                    PersianCalendar _pc = new PersianCalendar();
                    PersianCalendar _pc1 = new PersianCalendar();
                    DateTime dt = _pc.ToDateTime(int.Parse(reportFromDate.Substring(0, 4)), int.Parse(reportFromDate.Substring(5, 2)), int.Parse(reportFromDate.Substring(8, 2)), 0, 0, 0, 0);
                    DateTime dt1 = _pc1.ToDateTime(int.Parse(reportToDate.Substring(0, 4)), int.Parse(reportToDate.Substring(5, 2)), int.Parse(reportToDate.Substring(8, 2)), 0, 0, 0, 0);
                    if (dt > dt1)
                    {
                        return ALDEFENRaiseError(Common.ALDEFENInvalidRes);
                    }
                }
                catch (Exception ex)
                {
                    return ALDEFENRaiseError(Common.ALDEFENInvalidRes);
                }
            }
            if (reportFilterType == ReportFilterType.BySerial && string.IsNullOrEmpty(serialId))
            {
                return ALDEFENRaiseError(Common.ALDEFENInvalidRes);
            }
            if (!TransactionInitialization(DALLEVO.PcPos.Infrastructure.MsgState.CardSwiped))
            {
                return ALDEFENRaiseError("03");
            }
            MessageEngine.PcPosMsg posMsg = CreateGetReport(reportType, reportFilterType, reportFromDate, reportToDate, serialId, terminalPin, fromTime, toTime);
            if (Channel == null)
            {
                return ALDEFENRaiseError("03");
            }
            try
            {
                Channel.send(posMsg);
            }
            catch (Exception ex)
            {
                ALDEFENPosResult.ResponseDescription = ex.Message;
                return ALDEFENPosResult;
            }
            // The ACK/NAK timer gets 5000 here, while DoSyncOperation uses 10000.
            AckNakTimer.SetTimer(5000); 
            if (AsyncType == DALLEVO.PcPos.Infrastructure.AsyncType.Sync)
            {
                PcPosMsg _posMsg = null;
                // Polls every 100 ms until the handler has the last report chunk or SepTimer runs
                // out. In Async mode none of this runs, and the method returns at once.
                while (!DataReceived && !SepTimer.EndofTimer)
                {
                    Thread.Sleep(100);
                }
                // On timeout the timeout notice is sent and its conversion becomes the result,
                // unless a later branch replaces it.
                if (SepTimer != null && SepTimer.EndofTimer)
                {
                    _posMsg = CreateTimeoutPcPosMsg(Pack);
                    if (Channel != null)
                    {
                        Channel.send(_posMsg);
                    }
                    ALDEFENPosResult = Pack.ConvertValidatedPosResult(_posMsg, _language);
                }
                // If data arrived while the channel holds no message, a NAK is sent and becomes
                // the result. Otherwise a finished exchange converts PcPosMsgResult.
                if (DataReceived && Channel != null && Channel.PosMsg == null)
                {
                    _posMsg = CreateNakPcPosMsg(Pack, null);
                    Channel.send(_posMsg);
                    ALDEFENPosResult = Pack.ConvertValidatedPosResult(_posMsg, _language);
                }
                else if (ALDEFENMsgState == DALLEVO.PcPos.Infrastructure.MsgState.End)
                {
                    _posMsg = PcPosMsgResult;
                    ALDEFENPosResult = Pack.ConvertValidatedPosResult(_posMsg, _language);
                }
                EndOfTransaction();
            }
            return ALDEFENPosResult;
        }

        /// <summary>
        /// Reads which operations the terminal allows, bypassing TransactionInitialization: a null
        /// channel returns null and the state is forced to ResultReceived. The sync wait mirrors
        /// GetReport, but it has no branch converting PcPosMsgResult. The decoded flags therefore
        /// stay in the ALDEFENPosResult that the handler wrote.
        /// </summary>
        internal PosResult GetAuthorizedOperations()
        {
            
            if (Channel == null)
            {
                return null;
            }
            ALDEFENTransactionType = TransactionType.GetAuthorizedOperations;
            if (ALDEFENMediaType == DALLEVO.PcPos.Infrastructure.MediaType.Network && !Channel.isConnected())
            {
                Channel.connect();
            }
            ALDEFENMsgState = DALLEVO.PcPos.Infrastructure.MsgState.ResultReceived;
            MessageEngine.PcPosMsg posMsg = CreateAuthorizedOperations();
            try
            {
                Channel.send(posMsg);
            }
            catch (Exception ex)
            {
                ALDEFENPosResult.ResponseDescription = ex.Message;
                return ALDEFENPosResult;
            }
            AckNakTimer.SetTimer(5000); 
            if (AsyncType == DALLEVO.PcPos.Infrastructure.AsyncType.Sync)
            {
                PcPosMsg _posMsg = null;
                while (!DataReceived && !SepTimer.EndofTimer)
                {
                    Thread.Sleep(100);
                }
                if (SepTimer != null && SepTimer.EndofTimer)
                {
                    _posMsg = CreateTimeoutPcPosMsg(Pack);
                    if (Channel != null)
                    {
                        Channel.send(_posMsg);
                    }
                    ALDEFENPosResult = Pack.ConvertValidatedPosResult(_posMsg, _language);
                }
                if (DataReceived)
                {
                    if (Channel != null)
                    {
                        if (Channel.PosMsg == null)
                        {
                            _posMsg = CreateNakPcPosMsg(Pack, null);
                            Channel.send(_posMsg);
                            ALDEFENPosResult = Pack.ConvertValidatedPosResult(_posMsg, _language);
                        }
                    }

                }

                EndOfTransaction();
            }
            return ALDEFENPosResult;
        }

        /// <summary>
        /// Echo test. Any exception from connecting, sending or waiting is caught and reported as
        /// code 100.
        /// </summary>
        internal PosResult ConnectionTest()
        {
            try
            {

                if (Channel == null)
                {
                    return null;
                }
                ALDEFENTransactionType = TransactionType.EchoTest;
                if (ALDEFENMediaType == DALLEVO.PcPos.Infrastructure.MediaType.Network && !Channel.isConnected())
                {
                    Channel.connect();
                }
                ALDEFENMsgState = DALLEVO.PcPos.Infrastructure.MsgState.ResultReceived;
                // The state was just set to ResultReceived, so this call only checks and opens the
                // connection.
                if (!TransactionInitialization(ALDEFENMsgState))
                {
                    return ALDEFENRaiseError("03");
                }

                MessageEngine.PcPosMsg posMsg = CreateConnectionTest();
                try
                {
                    Channel.send(posMsg);
                }
                catch (Exception ex)
                {
                    ALDEFENPosResult.ResponseDescription = ex.Message;
                    return ALDEFENPosResult;
                }
                AckNakTimer.SetTimer(0);

                if (AsyncType == DALLEVO.PcPos.Infrastructure.AsyncType.Sync)
                {
                    PcPosMsg _posMsg = null;
                    // The three outcomes are exclusive here: the timeout notice, a NAK when data
                    // arrived without a channel message, or the conversion of PcPosMsgResult.
                    while (!DataReceived && !SepTimer.EndofTimer)
                    {
                        Thread.Sleep(100);
                    }
                    if (SepTimer != null && SepTimer.EndofTimer)
                    {
                        _posMsg = CreateTimeoutPcPosMsg(Pack);
                        if (Channel != null)
                        {
                            Channel.send(_posMsg);
                        }
                        ALDEFENPosResult = Pack.ConvertValidatedPosResult(_posMsg, _language);
                    }
                    else if (DataReceived && Channel != null && Channel.PosMsg == null)
                    {
                        _posMsg = CreateNakPcPosMsg(Pack, null);
                        Channel.send(_posMsg);
                        ALDEFENPosResult = Pack.ConvertValidatedPosResult(_posMsg, _language);
                    }
                    else
                    {
                        ALDEFENPosResult = Pack.ConvertValidatedPosResult(PcPosMsgResult, _language);
                    }
                    EndOfTransaction();
                }
                return ALDEFENPosResult;
            }
            catch (Exception ex)
            {
                return ALDEFENRaiseError("100");
            }
        }

        /// <summary>
        /// Asks the terminal for its ID, using the same flow and outcomes as ConnectionTest.
        /// </summary>
        internal PosResult GetTerminalNumber()
        {
            try
            {

                if (Channel == null)
                {
                    return null;
                }
                ALDEFENTransactionType = TransactionType.getTerminalID;
                if (ALDEFENMediaType == DALLEVO.PcPos.Infrastructure.MediaType.Network && !Channel.isConnected())
                {
                    Channel.connect();
                }
                ALDEFENMsgState = DALLEVO.PcPos.Infrastructure.MsgState.ResultReceived;
                if (!TransactionInitialization(ALDEFENMsgState))
                {
                    return ALDEFENRaiseError("03");
                }

                MessageEngine.PcPosMsg posMsg = CreateTerminalIDMessage();
                try
                {
                    Channel.send(posMsg);
                }
                catch (Exception ex)
                {
                    ALDEFENPosResult.ResponseDescription = ex.Message;
                    return ALDEFENPosResult;
                }
                AckNakTimer.SetTimer(0);

                if (AsyncType == DALLEVO.PcPos.Infrastructure.AsyncType.Sync)
                {
                    PcPosMsg _posMsg = null;
                    while (!DataReceived && !SepTimer.EndofTimer)
                    {
                        Thread.Sleep(100);
                    }
                    if (SepTimer != null && SepTimer.EndofTimer)
                    {
                        _posMsg = CreateTimeoutPcPosMsg(Pack);
                        if (Channel != null)
                        {
                            Channel.send(_posMsg);
                        }
                        ALDEFENPosResult = Pack.ConvertValidatedPosResult(_posMsg, _language);
                    }
                    else if (DataReceived && Channel != null && Channel.PosMsg == null)
                    {
                        _posMsg = CreateNakPcPosMsg(Pack, null);
                        Channel.send(_posMsg);
                        ALDEFENPosResult = Pack.ConvertValidatedPosResult(_posMsg, _language);
                    }
                    else
                    {
                        ALDEFENPosResult = Pack.ConvertValidatedPosResult(PcPosMsgResult, _language);
                    }
                    EndOfTransaction();
                }
                return ALDEFENPosResult;
            }
            catch (Exception ex)
            {
                return ALDEFENRaiseError("100");
            }
        }

        /// <summary>
        /// TCI bill inquiry. The phone number only needs to parse as a long, with no length or
        /// leading-zero rule.
        /// </summary>
        internal PosResult TCIBillInquery(string phoneNumber, PhoneBillType phoneBillType)
        {
            ALDEFENTransactionType = TransactionType.TCIBillInquery;
            if (string.IsNullOrEmpty(phoneNumber))
            {
                return ALDEFENRaiseError(Common.ALDEFENInvalidRes);
            }
            try
            {
                long tciBillNumber = long.Parse(phoneNumber);
            }
            catch (Exception ex)
            {
                return ALDEFENRaiseError(Common.ALDEFENInvalidRes);
            }
            if (!TransactionInitialization(DALLEVO.PcPos.Infrastructure.MsgState.CardSwiped))
            {
                return ALDEFENRaiseError("03");
            }
            MessageEngine.PcPosMsg posMsg = CreateTCIBillInquery(phoneNumber, phoneBillType);
            try
            {
                Channel.send(posMsg);
            }
            catch (Exception ex)
            {
                ALDEFENPosResult.ResponseDescription = ex.Message;
                return ALDEFENPosResult;
            }
            if (AsyncType == DALLEVO.PcPos.Infrastructure.AsyncType.Sync)
            {
                Thread _thread = new Thread(delegate()
                {
                    DoSyncOperation(true,false);
                });
                _thread.Start();
                _thread.Join();
            }
            else
            {
                DoSyncOperation(true,false);
            }
            return ALDEFENPosResult;
        }
        /// <summary>
        /// TCI bill payment with the same number check as the inquiry.
        /// </summary>
        internal PosResult TCIBillPayment(string phoneNumber, PhoneBillType phoneBillType, string additionalData, string referenceData)
        {
            ALDEFENTransactionType = TransactionType.TCIBillPay;
            if (string.IsNullOrEmpty(phoneNumber))
            {
                return ALDEFENRaiseError(Common.ALDEFENInvalidRes);
            }
            try
            {
                long tciBillNumber = long.Parse(phoneNumber);
            }
            catch (Exception ex)
            {
                return ALDEFENRaiseError(Common.ALDEFENInvalidRes);
            }
            if (!TransactionInitialization(DALLEVO.PcPos.Infrastructure.MsgState.CardSwiped))
            {
                return ALDEFENRaiseError("03");
            }
            MessageEngine.PcPosMsg posMsg = CreateTCIBillPayment(phoneNumber, phoneBillType, additionalData, referenceData);
            try
            {
                Channel.send(posMsg);
            }
            catch (Exception ex)
            {
                ALDEFENPosResult.ResponseDescription = ex.Message;
                return ALDEFENPosResult;
            }
            if (AsyncType == DALLEVO.PcPos.Infrastructure.AsyncType.Sync)
            {
                Thread _thread = new Thread(delegate()
                {
                    DoSyncOperation(true, false);
                });
                _thread.Start();
                _thread.Join();
            }
            else
            {
                DoSyncOperation(true, false);
            }
            return ALDEFENPosResult;
        }

        /// <summary>
        /// TCI bill request in the CardSwiped state.
        /// </summary>
        internal PosResult TCIBillRequest()
        {
            ALDEFENTransactionType = TransactionType.TCIBillRequest;
            if (!TransactionInitialization(DALLEVO.PcPos.Infrastructure.MsgState.CardSwiped))
            {
                return ALDEFENRaiseError("03");
            }
            MessageEngine.PcPosMsg posMsg = CreateTCIBillRequest();
            try
            {
                Channel.send(posMsg);
            }
            catch (Exception ex)
            {
                ALDEFENPosResult.ResponseDescription = ex.Message;
                return ALDEFENPosResult;
            }
            if (AsyncType == DALLEVO.PcPos.Infrastructure.AsyncType.Sync)
            {
                Thread _thread = new Thread(delegate()
                {
                    DoSyncOperation(true,false);
                });
                _thread.Start();
                _thread.Join();
            }
            else
            {
                DoSyncOperation(true,false);
            }
            return ALDEFENPosResult;
        }
        /// <summary>
        /// Turns the collected report chunks into XML under a Transactions root and stores it in
        /// ReportXml. A first chunk whose first *-separated item is 4 is a summary read from fixed
        /// positions 1 to 12. Otherwise each chunk is read in groups of ten *-separated items, one
        /// Transation element per group. A null list writes nothing.
        /// </summary>
        private void ConvertReportStringToXml()
        {
            if (ALDEFENPosResult.ReportList != null)
            {
                XmlDocument xDoc = new XmlDocument();
                XmlDeclaration xDec = xDoc.CreateXmlDeclaration("1.0", "UTF-8", null);
                XmlElement root = xDoc.DocumentElement;
                xDoc.InsertBefore(xDec, root);
                XmlElement newElem = xDoc.CreateElement(string.Empty, "Transactions", string.Empty);
                xDoc.AppendChild(newElem);

                string reportTypeValue;

                try
                {
                    // An empty ReportList throws here, and the method returns without setting
                    // ReportXml.
                    reportTypeValue = ALDEFENPosResult.ReportList[0].Split('*')[0];
                }
                catch (Exception ex)
                {
                    return;
                }
                // Summary layout:
                // 4*billCount*billSum*chargeCount*chargeSum*topupCount*topupSum*buyCount*buySum*multiCount*multiSum*serviceCount*serviceSum.
                // Fewer items throw out to the caller's catch.
                if (reportTypeValue == "4")
                {
                    string[] reportItems = ALDEFENPosResult.ReportList[0].Split('*');
                    XmlElement newChildElem = xDoc.CreateElement(string.Empty, "BillCount", string.Empty);
                    XmlText newChildElemText = xDoc.CreateTextNode(reportItems[1]);
                    newChildElem.AppendChild(newChildElemText);
                    newElem.AppendChild(newChildElem);

                    newChildElem = xDoc.CreateElement(string.Empty, "BillSum", string.Empty);
                    newChildElemText = xDoc.CreateTextNode(reportItems[2]);
                    newChildElem.AppendChild(newChildElemText);
                    newElem.AppendChild(newChildElem);

                    newChildElem = xDoc.CreateElement(string.Empty, "ChargeCount", string.Empty);
                    newChildElemText = xDoc.CreateTextNode(reportItems[3]);
                    newChildElem.AppendChild(newChildElemText);
                    newElem.AppendChild(newChildElem);

                    newChildElem = xDoc.CreateElement(string.Empty, "ChargeSum", string.Empty);
                    newChildElemText = xDoc.CreateTextNode(reportItems[4]);
                    newChildElem.AppendChild(newChildElemText);
                    newElem.AppendChild(newChildElem);

                    newChildElem = xDoc.CreateElement(string.Empty, "TopupChargeCount", string.Empty);
                    newChildElemText = xDoc.CreateTextNode(reportItems[5]);
                    newChildElem.AppendChild(newChildElemText);
                    newElem.AppendChild(newChildElem);

                    newChildElem = xDoc.CreateElement(string.Empty, "TopupChargeSum", string.Empty);
                    newChildElemText = xDoc.CreateTextNode(reportItems[6]);
                    newChildElem.AppendChild(newChildElemText);
                    newElem.AppendChild(newChildElem);

                    newChildElem = xDoc.CreateElement(string.Empty, "BuyCount", string.Empty);
                    newChildElemText = xDoc.CreateTextNode(reportItems[7]);
                    newChildElem.AppendChild(newChildElemText);
                    newElem.AppendChild(newChildElem);

                    newChildElem = xDoc.CreateElement(string.Empty, "BuySum", string.Empty);
                    newChildElemText = xDoc.CreateTextNode(reportItems[8]);
                    newChildElem.AppendChild(newChildElemText);
                    newElem.AppendChild(newChildElem);

                    newChildElem = xDoc.CreateElement(string.Empty, "MultiChargeCount", string.Empty);
                    newChildElemText = xDoc.CreateTextNode(reportItems[9]);
                    newChildElem.AppendChild(newChildElemText);
                    newElem.AppendChild(newChildElem);

                    newChildElem = xDoc.CreateElement(string.Empty, "MultiChargeSum", string.Empty);
                    newChildElemText = xDoc.CreateTextNode(reportItems[10]);
                    newChildElem.AppendChild(newChildElemText);
                    newElem.AppendChild(newChildElem);

                    newChildElem = xDoc.CreateElement(string.Empty, "PaymentServiceCount", string.Empty);
                    newChildElemText = xDoc.CreateTextNode(reportItems[11]);
                    newChildElem.AppendChild(newChildElemText);
                    newElem.AppendChild(newChildElem);

                    newChildElem = xDoc.CreateElement(string.Empty, "PaymentServiceSum", string.Empty);
                    newChildElemText = xDoc.CreateTextNode(reportItems[12]);
                    newChildElem.AppendChild(newChildElemText);
                    newElem.AppendChild(newChildElem);

                }
                else
                {
                    // counter numbers transactions across all chunks, so the second chunk's first
                    // group continues from the first chunk's last number.
                    int counter = 1;
                    int itemsCount = 10;
                    foreach (string item in ALDEFENPosResult.ReportList)
                    {
                        string[] reportItems = item.Split('*');

                        // Integer division drops a trailing partial group: 25 items give two
                        // transactions.
                        for (int j = 0; j < reportItems.Length / itemsCount; counter++, j++)
                        {
                            XmlElement newChild = xDoc.CreateElement(string.Empty, "Transation" + counter.ToString(), string.Empty);
                            newElem.AppendChild(newChild);
                            XmlElement newChildElem = xDoc.CreateElement(string.Empty, "TransationType", string.Empty);
                            string value = string.Empty;
                            // Item 0 of a group is the type code: 0 Purchase, 1 Bill, 2 PinCharge,
                            // 3 TopupCarge, 6 PaymentService. Any other code leaves the
                            // TransationType text empty.
                            switch (reportItems[j * itemsCount])
                            {
                                case "0":
                                    {
                                        value = "Purchase";
                                    }
                                    break;
                                case "1":
                                    {
                                        value = "Bill";
                                    }
                                    break;
                                case "2":
                                    {
                                        value = "PinCharge";
                                    }
                                    break;
                                case "3":
                                    {
                                        value = "TopupCarge";
                                    }
                                    break;
                                case "6":
                                    {
                                        value = "PaymentService";
                                    }
                                    break;
                            }
                            XmlText newText = xDoc.CreateTextNode(value);
                            newChildElem.AppendChild(newText);
                            newChild.AppendChild(newChildElem);

                            XmlElement newDateElem = xDoc.CreateElement(string.Empty, "Date", string.Empty);
                            // Item 1 holds a date part and a time part separated by a space, split
                            // into Date and Time; a value without a space throws.
                            newText = xDoc.CreateTextNode(reportItems[j * itemsCount + 1].Split(' ')[0]);
                            newDateElem.AppendChild(newText);
                            newChild.AppendChild(newDateElem);

                            XmlElement newTimeElem = xDoc.CreateElement(string.Empty, "Time", string.Empty);
                            newText = xDoc.CreateTextNode(reportItems[j * itemsCount + 1].Split(' ')[1]);
                            newTimeElem.AppendChild(newText);
                            newChild.AppendChild(newTimeElem);

                            XmlElement newShiftElem = xDoc.CreateElement(string.Empty, "ShiftNum", string.Empty);
                            newText = xDoc.CreateTextNode(reportItems[j * itemsCount + 2]);
                            newShiftElem.AppendChild(newText);
                            newChild.AppendChild(newShiftElem);

                            XmlElement newTraceElem = xDoc.CreateElement(string.Empty, "TraceNo", string.Empty);
                            newText = xDoc.CreateTextNode(reportItems[j * itemsCount + 3]);
                            newTraceElem.AppendChild(newText);
                            newChild.AppendChild(newTraceElem);

                            XmlElement newAmountElem = xDoc.CreateElement(string.Empty, "Amount", string.Empty);
                            newText = xDoc.CreateTextNode(reportItems[j * itemsCount + 4]);
                            newAmountElem.AppendChild(newText);
                            newChild.AppendChild(newAmountElem);

                            XmlElement newRRNElem = xDoc.CreateElement(string.Empty, "RRN", string.Empty);
                            newText = xDoc.CreateTextNode(reportItems[j * itemsCount + 5]);
                            newRRNElem.AppendChild(newText);
                            newChild.AppendChild(newRRNElem);

                            XmlElement newBankElem = xDoc.CreateElement(string.Empty, "Bank", string.Empty);
                            newText = xDoc.CreateTextNode(reportItems[j * itemsCount + 6]);
                            newBankElem.AppendChild(newText);
                            newChild.AppendChild(newBankElem);

                            XmlElement newMaskElem = xDoc.CreateElement(string.Empty, "MaskPan", string.Empty);
                            newText = xDoc.CreateTextNode(reportItems[j * itemsCount + 7]);
                            newMaskElem.AppendChild(newText);
                            newChild.AppendChild(newMaskElem);

                            XmlElement newPanHashElem = xDoc.CreateElement(string.Empty, "HashPan", string.Empty);
                            // A Bill item 8 of the form hash=billId=payId is split into HashPan,
                            // BillId and PayId, followed by the terminal ID from item 9. Errors in
                            // this part are swallowed and leave a partial element.
                            if (value == "Bill" && reportItems[j * itemsCount + 8].Contains("="))
                            {
                                try
                                {
                                    string[] pandBillPayIds = reportItems[j * itemsCount + 8].Split('=');
                                    newText = xDoc.CreateTextNode(pandBillPayIds[0]);
                                    newPanHashElem.AppendChild(newText);
                                    newChild.AppendChild(newPanHashElem);

                                    XmlElement newBillIdElem = xDoc.CreateElement(string.Empty, "BillId", string.Empty);
                                    newText = xDoc.CreateTextNode(pandBillPayIds[1]);
                                    newBillIdElem.AppendChild(newText);
                                    newChild.AppendChild(newBillIdElem);

                                    XmlElement newPayIdElem = xDoc.CreateElement(string.Empty, "PayId", string.Empty);
                                    newText = xDoc.CreateTextNode(pandBillPayIds[2]);
                                    newPayIdElem.AppendChild(newText);
                                    newChild.AppendChild(newPayIdElem);

                                    XmlElement newTerminalIdElem = xDoc.CreateElement(string.Empty, "TerminalId", string.Empty);
                                    newText = xDoc.CreateTextNode(reportItems[j * itemsCount + 9]);
                                    newTerminalIdElem.AppendChild(newText);
                                    newChild.AppendChild(newTerminalIdElem);

                                }
                                catch (Exception ex)
                                {

                                }
                            }
                            else if (value == "PaymentService")
                            {
                                // For PaymentService, item 8 is hash=items and item 9 holds the
                                // amounts. The terminal ID is item 10 when item 9 is empty,
                                // otherwise item 11. If item 11 does not exist, the Amounts
                                // element is removed and item 9 becomes the terminal ID.
                                string[] HashPanItemsString = reportItems[j * itemsCount + 8].Split('=');
                                XmlElement newHashPANelem = xDoc.CreateElement(string.Empty, "HashPAN", string.Empty);
                                newText = xDoc.CreateTextNode(HashPanItemsString[0]);
                                newHashPANelem.AppendChild(newText);
                                newChild.AppendChild(newHashPANelem);

                                XmlElement newitemselem = xDoc.CreateElement(string.Empty, "Items", string.Empty);
                                newText = xDoc.CreateTextNode(HashPanItemsString[1]);
                                newitemselem.AppendChild(newText);
                                newChild.AppendChild(newitemselem);

                                XmlElement newamountselem = xDoc.CreateElement(string.Empty, "Amounts", string.Empty);
                                newText = xDoc.CreateTextNode(reportItems[j * itemsCount + 9]);
                                newamountselem.AppendChild(newText);
                                newChild.AppendChild(newamountselem);


                                XmlElement newTerminalIdElem = xDoc.CreateElement(string.Empty, "TerminalId", string.Empty);
                                if (reportItems[j * itemsCount + 9] == string.Empty)
                                {
                                    newText = xDoc.CreateTextNode(reportItems[j * itemsCount + 10]);
                                }
                                else
                                {
                                    try
                                    {
                                        string temp = reportItems[j * itemsCount + 11];

                                        newText = xDoc.CreateTextNode(reportItems[j * itemsCount + 11]);
                                    }
                                    catch
                                    {
                                        newChild.RemoveChild(newamountselem);
                                        string temp = reportItems[j * itemsCount + 9];

                                        newText = xDoc.CreateTextNode(reportItems[j * itemsCount + 9]);
                                    }
                                }
                                newTerminalIdElem.AppendChild(newText);
                                newChild.AppendChild(newTerminalIdElem);
                            }
                            else
                            {
                                // Other types: item 8 is the hashed card number and item 9 the
                                // terminal ID.
                                newText = xDoc.CreateTextNode(reportItems[j * itemsCount + 8]);
                                newPanHashElem.AppendChild(newText);
                                newChild.AppendChild(newPanHashElem);

                                XmlElement newTerminalIdElem = xDoc.CreateElement(string.Empty, "TerminalId", string.Empty);
                                newText = xDoc.CreateTextNode(reportItems[j * itemsCount + 9]);
                                newTerminalIdElem.AppendChild(newText);
                                newChild.AppendChild(newTerminalIdElem);
                            }
                        }
                    }
                }
                // Only the summary or transaction elements built above end up in ReportXml, with
                // the XML declaration placed first.
                ALDEFENPosResult.ReportXml = xDoc.InnerXml;
            }
        }
        /// <summary>
        /// Reads nine *-separated flags in a fixed order: balance, bill, report, MCI bill, PIN
        /// charge, purchase, top-up, TCI bill and payment service. 0 sets false, 1 sets true, and
        /// any other value leaves the property as it was. Fewer than nine flags throws to the
        /// handler, which reports code 100. Example: 1*1*0*0*1*1*0*0*1.
        /// </summary>
        private void ConvertAuthorizedOperations(string validStr)
        {
            string[] trans = validStr.Split('*');
            if (trans[0] == "0")
            {
                ALDEFENPosResult.IsBalanceValidOperation = false;
            }
            else if (trans[0] == "1")
            {
                ALDEFENPosResult.IsBalanceValidOperation = true;
            }

            if (trans[1] == "0")
            {
                ALDEFENPosResult.IsBillValidOperation = false;
            }
            else if (trans[1] == "1")
            {
                ALDEFENPosResult.IsBillValidOperation = true;
            }

            if (trans[2] == "0")
            {
                ALDEFENPosResult.IsGetReportValidOperation = false;
            }
            else if (trans[2] == "1")
            {
                ALDEFENPosResult.IsGetReportValidOperation = true;
            }
            if (trans[3] == "0")
            {
                ALDEFENPosResult.IsMCIBillValidOperation = false;
            }
            else if (trans[3] == "1")
            {
                ALDEFENPosResult.IsMCIBillValidOperation = true;
            }
            if (trans[4] == "0")
            {
                ALDEFENPosResult.IsPinChargeValidOperation = false;
            }
            else if (trans[4] == "1")
            {
                ALDEFENPosResult.IsPinChargeValidOperation = true;
            }
            if (trans[5] == "0")
            {
                ALDEFENPosResult.IsPurchaseValidOperation = false;
            }
            else if (trans[5] == "1")
            {
                ALDEFENPosResult.IsPurchaseValidOperation = true;
            }
            if (trans[6] == "0")
            {
                ALDEFENPosResult.IsTopupChargeValidOperation = false;
            }
            else if (trans[6] == "1")
            {
                ALDEFENPosResult.IsTopupChargeValidOperation = true;
            }
            if (trans[7] == "0")
            {
                ALDEFENPosResult.IsTCIBillValidOperation = false;
            }
            else if (trans[7] == "1")
            {
                ALDEFENPosResult.IsTCIBillValidOperation = true;
            }
            if (trans[8] == "0")
            {
                ALDEFENPosResult.IsPaymentServiceOperation = false;
            }
            else if (trans[8] == "1")
            {
                ALDEFENPosResult.IsPaymentServiceOperation = true;
            }
        }
        /// <summary>
        /// Sync wait with no send, used by WaitForResult. It arms the ACK/NAK timer with 0 and
        /// then, like DoSyncOperation, polls, picks the message to convert and optionally ends the
        /// transaction. In Async mode only the timer is armed.
        /// </summary>
        private void Wait_For_Result(bool closeConnection, bool MultiStepTransaction = false)
        {
            PcPosMsg _posMsg = null;

            AckNakTimer.SetTimer(0);
            if (AsyncType == DALLEVO.PcPos.Infrastructure.AsyncType.Sync)
            {
                while (!DataReceived && !SepTimer.EndofTimer)
                {
                    Thread.Sleep(100);
                }
                if (SepTimer != null && SepTimer.EndofTimer)
                {
                    _posMsg = CreateTimeoutPcPosMsg(Pack);
                    Channel.send(_posMsg);
                }
                if (DataReceived && Channel != null && Channel.PosMsg == null)
                {
                    _posMsg = CreateNakPcPosMsg(Pack, null);
                    Channel.send(_posMsg);
                }
                else if (ALDEFENMsgState == DALLEVO.PcPos.Infrastructure.MsgState.End)
                {
                    _posMsg = PcPosMsgResult;
                }
                ALDEFENPosResult = Pack.ConvertValidatedPosResult(_posMsg, _language);
                if (closeConnection && !MultiStepTransaction)
                {
                    EndOfTransaction();
                }
            }
        }
        /// <summary>
        /// Sync wait after a send. It arms the ACK/NAK timer with 10000 and polls every 100 ms
        /// until DataReceived or the end of SepTimer, then chooses the message to convert. Later
        /// choices override earlier ones: a timeout notice is sent first, but a NAK, or
        /// PcPosMsgResult in the End state, replaces it. With none of these, null goes to
        /// ConvertValidatedPosResult.
        /// </summary>
        private void DoSyncOperation(bool closeConnection, bool MultiStepTransaction = false)
        {
            AckNakTimer.SetTimer(10000);
            if (AsyncType == DALLEVO.PcPos.Infrastructure.AsyncType.Sync)
            {
                PcPosMsg _posMsg = null;
                while (!DataReceived && !SepTimer.EndofTimer)
                {
                    Thread.Sleep(100);
                }
                if (SepTimer != null && SepTimer.EndofTimer)
                {
                    _posMsg = CreateTimeoutPcPosMsg(Pack);
                    Channel.send(_posMsg);
                }
                // A reply flagged as received while Channel.PosMsg is null gets a NAK, and that
                // NAK is what the caller's result is built from.
                if (DataReceived && Channel != null && Channel.PosMsg == null)
                {
                    _posMsg = CreateNakPcPosMsg(Pack, null);
                    Channel.send(_posMsg);
                }
                else if (ALDEFENMsgState == DALLEVO.PcPos.Infrastructure.MsgState.End)
                {
                    _posMsg = PcPosMsgResult;
                }
                ALDEFENPosResult = Pack.ConvertValidatedPosResult(_posMsg, _language);
                // The transaction ends only when closeConnection is true and MultiStepTransaction
                // is false, so first steps keep the connection and the state for the next call.
                if (closeConnection && !MultiStepTransaction)
                {
                    EndOfTransaction();
                }
            }
        }
        /// <summary>
        /// Prepares a transaction. A missing channel fails only on network media. Start becomes the
        /// requested state while any other state is kept, and a disconnected network channel must
        /// connect successfully. A null channel on other media passes, and the later send then
        /// throws inside its try.
        /// </summary>
        private bool TransactionInitialization(DALLEVO.PcPos.Infrastructure.MsgState msgStatePcStart)
        {
            if (Channel == null && ALDEFENMediaType == DALLEVO.PcPos.Infrastructure.MediaType.Network)
            {
                return false;
            }
            if (ALDEFENMsgState == DALLEVO.PcPos.Infrastructure.MsgState.Start)
            {
                ALDEFENMsgState = msgStatePcStart;
            }
            if (ALDEFENMediaType == DALLEVO.PcPos.Infrastructure.MediaType.Network && (!Channel.isConnected() && !Channel.connect()))
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Resets the state to Start before Dispose, which closes a network socket and stops both
        /// timers.
        /// </summary>
        private void EndOfTransaction()
        {
            ALDEFENMsgState = DALLEVO.PcPos.Infrastructure.MsgState.Start;
            Dispose();
        }
        /// <summary>
        /// Records responseCode and its description in ALDEFENPosResult, creating the result if
        /// needed. In Sync mode it logs and returns that result. In Async mode it delivers the
        /// result unconverted through PosResultReceived, which raises ALDEFENPosResultReceived and
        /// ends the transaction, and then returns null.
        /// </summary>
        private PosResult ALDEFENRaiseError(string responseCode)
        {
            if (ALDEFENPosResult == null)
            {
                ALDEFENPosResult = new PosResult();
            }
            ALDEFENPosResult.ResponseCode = responseCode;
            ALDEFENPosResult.ResponseDescription = Common.GetResponseMessage(_language, ALDEFENPosResult.ResponseCode);
            if (AsyncType == DALLEVO.PcPos.Infrastructure.AsyncType.Sync)
            {
                ev.addMessage("ALDEFENRaiseError : " + ALDEFENPosResult.ToString());
                logListener.log(ev, "10000");
                return ALDEFENPosResult;
            }
            if (AsyncType == DALLEVO.PcPos.Infrastructure.AsyncType.Async)
            {
                PosResultReceived(null, false);
            }
            return null;
        }
        /// <summary>
        /// Cleans reference data for field 56. Null or empty gives null, and more than 150
        /// characters gives null so the field is left out. Otherwise @ and = become spaces, so
        /// a@b=c is sent as a b c.
        /// </summary>
        private string CheckReferenceData(string referenceData)
        {
            if (string.IsNullOrEmpty(referenceData))
            {
                return null;
            }
            if (referenceData.Length > 150)
            {
                return null;
            }
            else
            {
                return referenceData.Replace('@', ' ').Replace('=', ' ');
            }
        }
        /// <summary>
        /// Handles a first-step message in Async mode: it converts the message into the result,
        /// keeps the PurchaseTypesDictionary gathered by the handler, and raises ALDEFENCardSwiped.
        /// It returns null when there is no packager, or after an exception, in which case the
        /// result holds code 100.
        /// </summary>
        internal PosResult CardSwipedReceived(MessageEngine.PcPosMsg posMsg)
        {
            try
            {
                if (Pack == null)
                {
                    return null;
                }

                // Saved first, because the assignment below replaces ALDEFENPosResult with the
                // converter's return value, and the dictionary is then copied onto it.
                Dictionary<string, string> keyValue = ALDEFENPosResult.PurchaseTypesDictionary;

                ALDEFENPosResult = Pack.ConvertValidatedPosResult(posMsg, _language);
                ALDEFENPosResult.PurchaseTypesDictionary = keyValue;
                if (ALDEFENCardSwiped != null)
                {
                    ALDEFENCardSwiped(ALDEFENPosResult);
                }
                return ALDEFENPosResult;
            }
            catch (Exception e)
            {
                ALDEFENPosResult = new PosResult
                {
                    ResponseCode = "100"
                };
                ALDEFENPosResult.ResponseDescription = Common.GetResponseMessage(_language, ALDEFENPosResult.ResponseCode);
                return null;
            }
        }
        /// <summary>
        /// Delivers the final result. It converts posMsg when convert is true and otherwise keeps
        /// the current result, raises ALDEFENPosResultReceived, ends the transaction and logs. The
        /// event runs before EndOfTransaction, so handlers see the connection and timers still in
        /// place. Exceptions leave code 100 and return null.
        /// </summary>
        internal PosResult PosResultReceived(MessageEngine.PcPosMsg posMsg, bool convert)
        {
            try
            {
                if (Pack == null)
                {
                    return null;
                }
                if (convert)
                {
                    ALDEFENPosResult = Pack.ConvertValidatedPosResult(posMsg, _language);
                }
                if (ALDEFENPosResultReceived != null)
                {
                    ALDEFENPosResultReceived(ALDEFENPosResult);
                }
                EndOfTransaction();
                if (!string.IsNullOrEmpty(ALDEFENPosResult.TerminalId))
                {
                    ev.addMessage("result is : " + ALDEFENPosResult.ToString());
                    logListener.log(ev, "10000");
                }
                if (!convert)
                {
                    ev.addMessage("ALDEFENRaiseError : " + ALDEFENPosResult.ToString());
                    logListener.log(ev, "10000");
                }
                return ALDEFENPosResult;
            }
            catch (Exception e)
            {
                ev.addMessage("exception occured in pos result : " + e.Message);
                logListener.log(ev, "10000");
                ALDEFENPosResult = new PosResult
                {
                    ResponseCode = "100"
                };
                ALDEFENPosResult.ResponseDescription = Common.GetResponseMessage(_language, ALDEFENPosResult.ResponseCode);
                return null;
            }
        }
        public delegate void ALDEFENPosTimeoutDelegate();
        /// <summary>
        /// SepTimer callback. In Async mode the timeout notice becomes the final result. In Sync
        /// mode setting DataReceived lets the wait loop exit, and the loop then checks EndofTimer
        /// to decide whether to send the notice.
        /// </summary>
        internal void RaiseTimeoutPcPosMsg()
        {
            MessageEngine.PcPosMsg _posMsg = CreateTimeoutPcPosMsg(Pack);
            if (AsyncType == DALLEVO.PcPos.Infrastructure.AsyncType.Async)
            {
                PosResultReceived(_posMsg, true);
            }
            else
            {
                DataReceived = true;
            }
        }
        /// <summary>
        /// ACK/NAK timer callback. If no ACK or NAK has arrived, a locally built NAK is the message
        /// converted in Async mode; if one has, null is passed instead. In Sync mode it only sets
        /// DataReceived, ending the wait loop. The NAK built here is never sent.
        /// </summary>
        internal void AckNakResultReceived()
        {
            MessageEngine.PcPosMsg _posMsg = null;
            
            if (!WaitForAckNak)
            {
                _posMsg = CreateNakPcPosMsg(Pack, null);
            }
            if (AsyncType == DALLEVO.PcPos.Infrastructure.AsyncType.Async)
            {
                PosResultReceived(_posMsg, true);
            }
            else
            {
                DataReceived = true;
            }
        }
        /// <summary>
        /// Handles every message from the terminal and decides, from fields 39 and 3, whether it is
        /// an acknowledgement, a final result, a report chunk or a step of the purchase flow. Final
        /// results set DataReceived and the End state. In Sync mode they are kept in PcPosMsgResult
        /// for the wait loop; in Async mode they are delivered through PosResultReceived. Any
        /// exception leaves code 100 in the result.
        /// </summary>
        protected DALLEVO.PcPos.Infrastructure.PosResult ALDEFENSerialResultReceived(PcPosMsg posMsg)
        {
            try
            {
                if (posMsg == null)
                {
                    return null;
                }
                // Pauses 200 ms and clears DataReceived before reading the message, so only a
                // branch below that sets it again ends a sync wait.
                Thread.Sleep(200);
                DataReceived = false;
                // An ACK marks the request as acknowledged, stops the ACK/NAK timer and calls
                // SepTimer.SetTimer(0). A NAK does the first two only.
                if (posMsg.hasField(39) && posMsg.getString(39) == Common.ALDEFENAckRes)
                {
                    WaitForAckNak = true;
                    AckNakTimer.UnSetTimer();
                    SepTimer.SetTimer(0);
                }
                else if (posMsg.hasField(39) && posMsg.getString(39) == Common.ALDEFENNackRes)
                {
                    WaitForAckNak = true;
                    AckNakTimer.UnSetTimer();
                }
                else if (posMsg.hasField(39) && posMsg.getString(39) == Common.ALDEFENInvalidRes)
                {
                    // The invalid response code ends the exchange in any state.
                    DataReceived = true;
                    ALDEFENMsgState = DALLEVO.PcPos.Infrastructure.MsgState.End;
                    if (AsyncType == DALLEVO.PcPos.Infrastructure.AsyncType.Async)
                    {
                        PosResultReceived(posMsg, true);
                    }
                    else
                    {
                        PcPosMsgResult = Channel.PosMsg;
                    }
                }
                else if (posMsg.getMTI() == Common.ALDEFENMti && posMsg.getString(39) == Common.ALDEFENCancleRes || (posMsg.getString(39) == Common.ALDEFENTimeOutRes && ALDEFENMsgState != DALLEVO.PcPos.Infrastructure.MsgState.Start || (posMsg.getMTI() == Common.ALDEFENMti && posMsg.getString(39) == Common.ALDEFENCancleRes || (posMsg.getString(39) == Common.ALDEFENTimeOutRes && ALDEFENMsgState == DALLEVO.PcPos.Infrastructure.MsgState.Start && ALDEFENTransactionType == DALLEVO.PcPos.Infrastructure.TransactionType.Purchase || (posMsg.getMTI() == Common.ALDEFENMti && posMsg.getString(39) == Common.ALDEFENCancleRes || (posMsg.getString(39) == Common.ALDEFENTimeOutRes && ALDEFENMsgState == DALLEVO.PcPos.Infrastructure.MsgState.Start && ALDEFENTransactionType == DALLEVO.PcPos.Infrastructure.TransactionType.QRTransaction || posMsg.getMTI() == Common.ALDEFENMti && posMsg.getString(39) == Common.ALDEFENPrintError  ))))))
                {
                    // Reached for a cancel code, a print error, a timeout code in any state but
                    // Start, or a timeout code in Start during a Purchase or QRTransaction. &&
                    // binds tighter than ||, so each of these alternatives stands alone. A timeout
                    // code in Start for other operations falls through to the later branches.
                    DataReceived = true;
                    ALDEFENMsgState = DALLEVO.PcPos.Infrastructure.MsgState.End;
                    if (AsyncType == DALLEVO.PcPos.Infrastructure.AsyncType.Async)
                    {
                        PosResultReceived(posMsg, true);
                    }
                    else
                    {
                        PcPosMsgResult = Channel.PosMsg;
                    }
                }
                else if (posMsg.getMTI() == Common.ALDEFENMti && posMsg.getString(39) == Common.ALDEFENNoTransactionRes)
                {
                    // The no-transaction and invalid-account codes end the exchange in any state;
                    // the access code does so only outside Start.
                    DataReceived = true;
                    ALDEFENMsgState = DALLEVO.PcPos.Infrastructure.MsgState.End;
                    if (AsyncType == DALLEVO.PcPos.Infrastructure.AsyncType.Async)
                    {
                        PosResultReceived(posMsg, true);
                    }
                    else
                    {
                        PcPosMsgResult = Channel.PosMsg;
                    }
                }
                else if (posMsg.getMTI() == Common.ALDEFENMti && posMsg.getString(39) == Common.ALDEFENInvalidAccountType)
                {
                    DataReceived = true;
                    ALDEFENMsgState = DALLEVO.PcPos.Infrastructure.MsgState.End;
                    if (AsyncType == DALLEVO.PcPos.Infrastructure.AsyncType.Async)
                    {
                        PosResultReceived(posMsg, true);
                    }
                    else
                    {
                        PcPosMsgResult = Channel.PosMsg;
                    }
                }
                else if (posMsg.getMTI() == Common.ALDEFENMti && (posMsg.getString(39) == Common.ALDEFENAccessRes) && ALDEFENMsgState != DALLEVO.PcPos.Infrastructure.MsgState.Start)
                {
                    DataReceived = true;
                    ALDEFENMsgState = DALLEVO.PcPos.Infrastructure.MsgState.End;
                    if (AsyncType == DALLEVO.PcPos.Infrastructure.AsyncType.Async)
                    {
                        PosResultReceived(posMsg, true);
                    }
                    else
                    {
                        PcPosMsgResult = Channel.PosMsg;
                    }
                }
                else if (posMsg.hasField(3) && posMsg.getString(3) == Common.ALDEFENReportResult)
                {
                    // Report chunks: a field 60 value of 100 marks the last one. The last chunk
                    // sets code 00, adds its field 48, builds the XML and ends the wait. Every
                    // other chunk is acknowledged and its field 48 appended, so three chunks give
                    // two ACKs and a ReportList of three entries.
                    if (posMsg.hasField(60) && posMsg.getString(60) == "100")
                    {
                        ALDEFENPosResult.ResponseCode = "00";
                        
                        ALDEFENPosResult.ResponseDescription = Common.GetResponseMessage(_language, ALDEFENPosResult.ResponseCode);
                        if (posMsg.hasField(48))
                        {
                            if (ALDEFENPosResult.ReportList == null)
                            {
                                ALDEFENPosResult.ReportList = new List<string>();
                            }
                            ALDEFENPosResult.ReportList.Add(posMsg.getString(48));
                        }
                        ConvertReportStringToXml();
                        DataReceived = true;
                        if (AsyncType == DALLEVO.PcPos.Infrastructure.AsyncType.Async)
                        {
                            // convert is false, so the report result built here is delivered as it
                            // stands.
                            PosResultReceived(PcPosMsgResult, false);
                        }
                        
                    }
                    else
                    {
                        MessageEngine.PcPosMsg _posMsg = CreateAckPcPosMsg(Pack, posMsg);
                        try
                        {
                            Channel.send(_posMsg);
                        }
                        catch (Exception ex)
                        {
                            ALDEFENPosResult.ResponseDescription = ex.Message;
                            return ALDEFENPosResult;
                        }

                        if (posMsg.hasField(48))
                        {
                            if (ALDEFENPosResult.ReportList == null)
                            {
                                ALDEFENPosResult.ReportList = new List<string>();
                            }
                            ALDEFENPosResult.ReportList.Add(posMsg.getString(48));
                        }

                    }
                }
                else if (posMsg.hasField(3) && posMsg.getString(3) == Common.ALDEFENAuthOpResult)
                {
                    // Authorized-operations reply: sets code 00, decodes the flags in field 48 and
                    // the version in field 57, then ends the wait.
                    ALDEFENPosResult.ResponseCode = "00";
                    ALDEFENPosResult.ResponseDescription = Common.GetResponseMessage(_language, ALDEFENPosResult.ResponseCode);
                    if (posMsg.hasField(48))
                    {
                        ConvertAuthorizedOperations(posMsg.getString(48));
                    }
                    if (posMsg.hasField(57))
                    {
                        ALDEFENPosResult.POS_Version = posMsg.getString(57);
                    }
                    DataReceived = true;
                    if (AsyncType == DALLEVO.PcPos.Infrastructure.AsyncType.Async)
                    {
                        PosResultReceived(PcPosMsgResult, false);
                    }
                }
                else if (posMsg.hasField(3) && posMsg.getString(3) == Common.SSPQRInqueryRes)
                {
                    // A QR inquiry reply ends the exchange in both modes.
                    DataReceived = true;
                    if (AsyncType == DALLEVO.PcPos.Infrastructure.AsyncType.Async)
                    {
                        PcPosMsgResult = Channel.PosMsg;
                        ALDEFENMsgState = DALLEVO.PcPos.Infrastructure.MsgState.End;
                        PosResultReceived(posMsg, true);
                    }
                    else
                    {
                        ALDEFENMsgState = DALLEVO.PcPos.Infrastructure.MsgState.End;
                        PcPosMsgResult = Channel.PosMsg;
                    }
                }

            
                else
                {
                    // Sync first step. A card-swiped or payment-service reply ends the wait in the
                    // End state, and a QR purchase ID reply only stores its text. A QR result ends
                    // the wait and retypes the operation as QRTransaction, and anything else moves
                    // the state to ResultReceived. Every one of these replies is acknowledged.
                    if (AsyncType == DALLEVO.PcPos.Infrastructure.AsyncType.Sync && ALDEFENMsgState == DALLEVO.PcPos.Infrastructure.MsgState.CardSwiped)
                    {
                        if ((posMsg.hasField(3) && posMsg.getString(3) == Common.ALDEFENPurchaseSwiped) 
                            || (posMsg.hasField(3) && posMsg.getString(3) == Common.ALDEFENPaymentServiceResult)
                            )
                        {
                            // Purchase types from field 57 are kept only when field 57 equals
                            // Common.ALDEFENPurchase.
                            if (posMsg.hasField(57) && posMsg.getString(57).CompareTo(Common.ALDEFENPurchase)==0)
                            {
                                ALDEFENPosResult.PurchaseTypesDictionary = Common.ConvertPurchaseTypes(posMsg.getString(57));
                            }
                            
                            DataReceived = true;
                            PcPosMsgResult = Channel.PosMsg;
                            ALDEFENMsgState = DALLEVO.PcPos.Infrastructure.MsgState.End;
                        }
                        else if (posMsg.hasField(3) && posMsg.getString(3) == Common.SSPQRPurchaseIDResult)
                        {
                            ALDEFENPosResult.QRIDText = posMsg.getString(57);
                        }
                        else if (posMsg.hasField(3) && posMsg.getString(3) == Common.SSPQRresult)
                        {
                            DataReceived = true;
                            PcPosMsgResult = Channel.PosMsg;
                            
                            ALDEFENMsgState = DALLEVO.PcPos.Infrastructure.MsgState.End;
                            ALDEFENTransactionType = DALLEVO.PcPos.Infrastructure.TransactionType.QRTransaction;
                        }
                        else
                        {
                            ALDEFENMsgState = DALLEVO.PcPos.Infrastructure.MsgState.ResultReceived;
                        }
                        MessageEngine.PcPosMsg _posMsg = CreateAckPcPosMsg(Pack, posMsg);
                        try
                        {
                            Channel.send(_posMsg);
                        }
                        catch (Exception ex)
                        {
                            ALDEFENPosResult.ResponseDescription = ex.Message;
                            return ALDEFENPosResult;
                        }
                    }
                    else if (AsyncType == DALLEVO.PcPos.Infrastructure.AsyncType.Sync && ALDEFENMsgState == DALLEVO.PcPos.Infrastructure.MsgState.ResultReceived)
                    {
                        // Sync, awaiting a result: the message is kept and acknowledged and the
                        // state moves to End, but DataReceived stays false. The sequence is
                        // result, ACK, end-of-transaction reply, and only then does the loop exit.
                        PcPosMsgResult = Channel.PosMsg;
                        ALDEFENMsgState = DALLEVO.PcPos.Infrastructure.MsgState.End;
                        MessageEngine.PcPosMsg _posMsg = CreateAckPcPosMsg(Pack, posMsg);
                        try
                        {
                            Channel.send(_posMsg);
                        }
                        catch (Exception ex)
                        {
                            ALDEFENPosResult.ResponseDescription = ex.Message;
                            return ALDEFENPosResult;
                        }
                    }
                    else if (AsyncType == DALLEVO.PcPos.Infrastructure.AsyncType.Sync && ALDEFENMsgState == DALLEVO.PcPos.Infrastructure.MsgState.End && posMsg.hasField(39) && posMsg.getString(39) == Common.SSPEOTRes)
                    {
                        // An end-of-transaction code in the End state releases the sync wait.
                        DataReceived = true;
                    }
                    else
                    {
                        if (AsyncType == DALLEVO.PcPos.Infrastructure.AsyncType.Async && ALDEFENMsgState == DALLEVO.PcPos.Infrastructure.MsgState.ResultReceived)
                        {
                            // Async counterpart of the ResultReceived step: keep the message, move
                            // to End and acknowledge, then deliver once the end-of-transaction
                            // reply arrives.
                            PcPosMsgResult = Channel.PosMsg;
                            ALDEFENMsgState = DALLEVO.PcPos.Infrastructure.MsgState.End;
                            MessageEngine.PcPosMsg _posMsg = CreateAckPcPosMsg(Pack, posMsg);
                            try
                            {
                                Channel.send(_posMsg);
                            }
                            catch (Exception ex)
                            {
                                ALDEFENPosResult.ResponseDescription = ex.Message;
                                return ALDEFENPosResult;
                            }
                        }
                        else if (AsyncType == DALLEVO.PcPos.Infrastructure.AsyncType.Async && ALDEFENMsgState == DALLEVO.PcPos.Infrastructure.MsgState.CardSwiped)
                        {
                            // Async first step: moves to ResultReceived and records purchase
                            // types, QR ID text or the QR operation type from the message. It then
                            // acknowledges the message and raises ALDEFENCardSwiped through
                            // CardSwipedReceived.
                            ALDEFENMsgState = DALLEVO.PcPos.Infrastructure.MsgState.ResultReceived;
                            if (posMsg.hasField(3))
                            {
                                if ((posMsg.getString(3) == Common.ALDEFENPurchaseSwiped) 
                                    || (posMsg.getString(3) == Common.ALDEFENPaymentServiceResult)
                                    )
                                {
                                    ALDEFENPosResult.PurchaseTypesDictionary = Common.ConvertPurchaseTypes(posMsg.getString(57));
                                }
                            }

                            if (posMsg.hasField(3) && posMsg.getString(3) == Common.SSPQRPurchaseIDResult)
                            {
                                ALDEFENPosResult.QRIDText = posMsg.getString(57);
                            }
                            if (posMsg.hasField(3) && posMsg.getString(3) == Common.SSPQRresult)
                            {
                                
                                ALDEFENTransactionType = DALLEVO.PcPos.Infrastructure.TransactionType.QRTransaction;
                            }
                            MessageEngine.PcPosMsg _posMsg = CreateAckPcPosMsg(Pack, posMsg);
                            try
                            {
                                Channel.send(_posMsg);
                            }
                            catch (Exception ex)
                            {
                                ALDEFENPosResult.ResponseDescription = ex.Message;
                                return ALDEFENPosResult;
                            }
                            CardSwipedReceived(posMsg);
                        }
                        else if (AsyncType == DALLEVO.PcPos.Infrastructure.AsyncType.Async && ALDEFENMsgState == DALLEVO.PcPos.Infrastructure.MsgState.End && posMsg.hasField(39) && posMsg.getString(39) == Common.SSPEOTRes)
                        {
                            // Async end-of-transaction: delivers the message kept at the
                            // ResultReceived step.
                            DataReceived = true;
                            PosResultReceived(PcPosMsgResult, true);
                        }
                        else
                        {
                            // Any other message ends the exchange as a final result.
                            DataReceived = true;
                            ALDEFENMsgState = DALLEVO.PcPos.Infrastructure.MsgState.End;
                            if (AsyncType == DALLEVO.PcPos.Infrastructure.AsyncType.Async)
                            {
                                PosResultReceived(posMsg, true);
                            }
                            else
                            {
                                PcPosMsgResult = Channel.PosMsg;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A failure in any branch, including report XML building and flag decoding, is
                // reported as code 100, and null is returned.
                ALDEFENPosResult = new PosResult
                {
                    ResponseCode = "100"
                };
                ALDEFENPosResult.ResponseDescription = Common.GetResponseMessage(_language, ALDEFENPosResult.ResponseCode);
                return null;
            }
            return null;
        }
    }
}
