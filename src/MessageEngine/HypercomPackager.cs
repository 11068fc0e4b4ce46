/*
 * Defines the field layout the base packager uses to pack and unpack ISO-style bitmap messages for
 * a terminal, and turns an unpacked PcPosMsg into a PosResult. The constructor hands the 129-entry
 * field table to the base class, so a field number indexes straight into it.
 * ConvertValidatedPosResult is the entry point. It screens the message type, the processing code
 * (field 3) and the response code (field 39), then either builds a fixed result or delegates to
 * ConvertMsgToResult. ConvertMsgToResult copies each present field into a result property and, for
 * field 61, decrypts a card number and checks it against configured settings.
 */
using System;
using System.Linq;
using System.Text;
using System.Configuration;

using DALLEVO.PcPos.Infrastructure;

namespace MessageEngine
{
    /// <summary>
    /// Packager whose only behaviour beyond the base class is its field table and the two
    /// conversion methods. The base class does the actual packing and unpacking.
    /// </summary>
    class HypercomPackager : ISOBasePackager
    {
        /// <summary>
        /// Instance field initializers run before the base constructor call, so fld is already
        /// built when it is registered here. A subclass that replaces fld after construction does
        /// not affect the packager already registered.
        /// </summary>
        internal HypercomPackager() : base()
        {
            setFieldPackager(fld);
        }
        /// <summary>
        /// Array position equals field number: entry 0 is the message type, entry 1 is the bitmap,
        /// and entries 2 to 128 are data fields. Inserting or removing an entry shifts every later
        /// field, so edits must keep exactly one entry per number in order. The numeric trailing
        /// comments mirror the index.
        /// </summary>
        protected ISOFieldPackager[] fld =
            {
            new MessageEngine.ISOFields.IFB_NUMERIC(4, "MESSAGE TYPE INDICATOR",true),// 0
            new MessageEngine.ISOFields.IFB_BITMAP(16, "BIT MAP"),// 1
            new MessageEngine.ISOFields.IFB_LLNUM(20, "PAN - PRIMARY ACCOUNT NUMBER",true),// 2
            new MessageEngine.ISOFields.IFB_NUMERIC(6, "PROCESSING CODE",true), // 3
            new MessageEngine.ISOFields.IFB_NUMERIC(12, "AMOUNT, TRANSACTION",true),  // 4
            new MessageEngine.ISOFields.IFB_NUMERIC(12, "AMOUNT, SETTLEMENT",true),// 5
            new MessageEngine.ISOFields.IFB_NUMERIC(12, "AMOUNT, CARDHOLDER BILLING",true),// 6
            new MessageEngine.ISOFields.IFB_NUMERIC(10, "TRANSMISSION DATE AND TIME",true),// 7
            new MessageEngine.ISOFields.IFB_NUMERIC(8, "AMOUNT, CARDHOLDER BILLING FEE",true),// 8
            new MessageEngine.ISOFields.IF_CHAR(8, "CONVERSION RATE, SETTLEMENT"),// 9
            new MessageEngine.ISOFields.IF_CHAR(8, "CONVERSION RATE, CARDHOLDER BILLING"),// 10
            new MessageEngine.ISOFields.IFB_NUMERIC(6, "SYSTEM TRACE AUDIT NUMBER",true),// 11
            new MessageEngine.ISOFields.IFB_NUMERIC(6, "TIME, LOCAL TRANSACTION",true),// 12
            new MessageEngine.ISOFields.IFB_NUMERIC(4, "DATE, LOCAL TRANSACTION",true),// 13
            new MessageEngine.ISOFields.IFB_NUMERIC(4, "DATE, EXPIRATION",true),// 14
            new MessageEngine.ISOFields.IFB_NUMERIC(4, "DATE, SETTLEMENT",true),// 15
            new MessageEngine.ISOFields.IFB_NUMERIC(4, "DATE, CONVERSION",true),// 16
            new MessageEngine.ISOFields.IFB_NUMERIC(4, "DATE, CAPTURE",true),// 17
            new MessageEngine.ISOFields.IFB_NUMERIC(4, "MERCHANTS TYPE",true),// 18
            new MessageEngine.ISOFields.IFB_NUMERIC(3, "ACQUIRING INSTITUTION COUNTRY CODE",true),// 19
            new MessageEngine.ISOFields.IFB_NUMERIC(3, "PAN EXTENDED COUNTRY CODE",true),// 20
            new MessageEngine.ISOFields.IFB_NUMERIC(3, "FORWARDING INSTITUTION COUNTRY CODE",true),// 21
            new MessageEngine.ISOFields.IFB_NUMERIC(3, "POINT OF SERVICE ENTRY MODE",true),// 22
            new MessageEngine.ISOFields.IFB_NUMERIC(3, "CARD SEQUENCE NUMBER",true),// 23
            new MessageEngine.ISOFields.IFB_NUMERIC(3, "NETWORK INTERNATIONAL IDENTIFIEER",true),// 24
            new MessageEngine.ISOFields.IFB_NUMERIC(2, "POINT OF SERVICE CONDITION CODE",true),// 25
            new MessageEngine.ISOFields.IFB_NUMERIC(2, "POINT OF SERVICE PIN CAPTURE CODE",true),// 26
            new MessageEngine.ISOFields.IFB_NUMERIC(1, "AUTHORIZATION IDENTIFICATION RESP LEN",true),//27
            new MessageEngine.ISOFields.IFB_AMOUNT(9, "AMOUNT, TRANSACTION FEE",true),// 28
            new MessageEngine.ISOFields.IFB_AMOUNT(9, "AMOUNT, SETTLEMENT FEE",true),// 29
            new MessageEngine.ISOFields.IFB_AMOUNT(9, "AMOUNT, TRANSACTION PROCESSING FEE",true),// 30
            new MessageEngine.ISOFields.IFB_AMOUNT(9, "AMOUNT, SETTLEMENT PROCESSING FEE",true),// 31
            new MessageEngine.ISOFields.IFB_LLNUM(11, "ACQUIRING INSTITUTION IDENT CODE",pad),// 32
            new MessageEngine.ISOFields.IFB_LLNUM(11, "FORWARDING INSTITUTION IDENT CODE",pad),// 33
            new MessageEngine.ISOFields.IFB_LLCHAR(28, "PAN EXTENDED"),// 34
            new MessageEngine.ISOFields.IFB_LLNUM(37, "TRACK 2 DATA",pad, true),// 35
            new MessageEngine.ISOFields.IFB_LLLCHAR(104, "TRACK 3 DATA"),// 36
            new MessageEngine.ISOFields.IF_CHAR(12, "RETRIEVAL REFERENCE NUMBER",false),// 37
            new MessageEngine.ISOFields.IF_CHAR(6, "AUTHORIZATION IDENTIFICATION RESPONSE"),// 38
            new MessageEngine.ISOFields.IF_CHAR(2, "RESPONSE CODE",true),// 39
            new MessageEngine.ISOFields.IF_CHAR(3, "SERVICE RESTRICTION CODE"),// 40
            new MessageEngine.ISOFields.IF_CHAR(8, "CARD ACCEPTOR TERMINAL IDENTIFICACION",true),// 41
            new MessageEngine.ISOFields.IF_CHAR(15, "CARD ACCEPTOR IDENTIFICATION CODE"),// 42
            new MessageEngine.ISOFields.IF_CHAR(40, "CARD ACCEPTOR NAME/LOCATION"),// 43
            new MessageEngine.ISOFields.IFB_LLCHAR(99, "ADITIONAL RESPONSE DATA"),// 44
            new MessageEngine.ISOFields.IFB_LLCHAR(76, "TRACK 1 DATA"),// 45
            new MessageEngine.ISOFields.IFB_LLLCHAR(999, "ADITIONAL DATA - ISO"),// 46
            new MessageEngine.ISOFields.IFB_LLLCHAR(999, "ADITIONAL DATA - NATIONAL"),// 47
            new MessageEngine.ISOFields.IFB_LLLCHAR(999, "ADITIONAL DATA - PRIVATE"),// 48
            new MessageEngine.ISOFields.IF_CHAR(3, "CURRENCY CODE, TRANSACTION"),// 49
            new MessageEngine.ISOFields.IF_CHAR(3, "CURRENCY CODE, SETTLEMENT"),// 50
            new MessageEngine.ISOFields.IF_CHAR(3, "CURRENCY CODE, CARDHOLDER BILLING"),// 51
            new MessageEngine.ISOFields.IFB_BINARY(8, "PIN DATA"),// 52
            new MessageEngine.ISOFields.IFB_NUMERIC(16, "SECURITY RELATED CONTROL INFORMATION",true),// 53
            new MessageEngine.ISOFields.IFB_LLLCHAR(120, "ADDITIONAL AMOUNTS"),// 54
            new MessageEngine.ISOFields.IFB_LLLCHAR(999, "RESERVED ISO"),// 55
            new MessageEngine.ISOFields.IFB_LLLCHAR(999, "RESERVED ISO"),// 56
            new MessageEngine.ISOFields.IFB_LLLCHAR(999, "RESERVED NATIONAL"),// 57
            new MessageEngine.ISOFields.IFB_LLLCHAR(999, "RESERVED NATIONAL"),// 58
            new MessageEngine.ISOFields.IFB_LLLCHAR(999, "RESERVED NATIONAL"),// 59
            new MessageEngine.ISOFields.IFB_LLLCHAR(999, "RESERVED PRIVATE"),// 60
            new MessageEngine.ISOFields.IFB_LLLCHAR(999, "RESERVED PRIVATE"),// 61
            new MessageEngine.ISOFields.IFB_LLLCHAR(999, "RESERVED PRIVATE"),// 62
            new MessageEngine.ISOFields.IFB_LLLCHAR(999, "RESERVED PRIVATE"),// 63
            new MessageEngine.ISOFields.IFB_BINARY(8, "MESSAGE AUTHENTICATION CODE FIELD"),// 64
            new MessageEngine.ISOFields.IFB_BINARY(1, "BITMAP, EXTENDED"),//65
            new MessageEngine.ISOFields.IFB_NUMERIC(1, "SETTLEMENT CODE",true),// 66
            new MessageEngine.ISOFields.IFB_NUMERIC(2, "EXTENDED PAYMENT CODE",true),// 67
            new MessageEngine.ISOFields.IFB_NUMERIC(3, "RECEIVING INSTITUTION COUNTRY CODE",true),// 68
            new MessageEngine.ISOFields.IFB_NUMERIC(3, "SETTLEMENT INSTITUTION COUNTRY CODE",true),// 69
            new MessageEngine.ISOFields.IFB_NUMERIC(3, "NETWORK MANAGEMENT INFORMATION CODE",true),// 70
            new MessageEngine.ISOFields.IFB_NUMERIC(4, "MESSAGE NUMBER",true),// 71
            new MessageEngine.ISOFields.IFB_NUMERIC(4, "MESSAGE NUMBER LAST",true),// 72
            new MessageEngine.ISOFields.IFB_NUMERIC(6, "DATE ACTION",true),// 73
            new MessageEngine.ISOFields.IFB_NUMERIC(10, "CREDITS NUMBER",true),// 74
            new MessageEngine.ISOFields.IFB_NUMERIC(10, "CREDITS REVERSAL NUMBER",true),//75
            new MessageEngine.ISOFields.IFB_NUMERIC(10, "DEBITS NUMBER",true),// 76
            new MessageEngine.ISOFields.IFB_NUMERIC(10, "DEBITS REVERSAL NUMBER",true),//77
            new MessageEngine.ISOFields.IFB_NUMERIC(10, "TRANSFER NUMBER",true),// 78
            new MessageEngine.ISOFields.IFB_NUMERIC(10, "TRANSFER REVERSAL NUMBER",true),// 79
            new MessageEngine.ISOFields.IFB_NUMERIC(10, "INQUIRIES NUMBER",true),// 80
            new MessageEngine.ISOFields.IFB_NUMERIC(10, "AUTHORIZATION NUMBER",true),// 81
            new MessageEngine.ISOFields.IFB_NUMERIC(12, "CREDITS, PROCESSING FEE AMOUNT",true),// 82
            new MessageEngine.ISOFields.IFB_NUMERIC(12, "CREDITS, TRANSACTION FEE AMOUNT",true),//83
            new MessageEngine.ISOFields.IFB_NUMERIC(12, "DEBITS, PROCESSING FEE AMOUNT",true),//84
            new MessageEngine.ISOFields.IFB_NUMERIC(12, "DEBITS, TRANSACTION FEE AMOUNT",true),//85
            new MessageEngine.ISOFields.IFB_NUMERIC(16, "CREDITS, AMOUNT",true),// 86
            new MessageEngine.ISOFields.IFB_NUMERIC(16, "CREDITS, REVERSAL AMOUNT",true),// 87
            new MessageEngine.ISOFields.IFB_NUMERIC(16, "DEBITS, AMOUNT",true),// 88
            new MessageEngine.ISOFields.IFB_NUMERIC(16, "DEBITS, REVERSAL AMOUNT",true),// 89
            new MessageEngine.ISOFields.IFB_NUMERIC(42, "ORIGINAL DATA ELEMENTS",true),// 90
            new MessageEngine.ISOFields.IF_CHAR(1, "FILE UPDATE CODE"),// 91
            new MessageEngine.ISOFields.IF_CHAR(2, "FILE SECURITY CODE"),// 92
            new MessageEngine.ISOFields.IF_CHAR(6, "RESPONSE INDICATOR"),// 93
            new MessageEngine.ISOFields.IF_CHAR(7, "SERVICE INDICATOR"),// 94
            new MessageEngine.ISOFields.IF_CHAR(42, "REPLACEMENT AMOUNTS"),// 95
            new MessageEngine.ISOFields.IFB_BINARY(16, "MESSAGE SECURITY CODE"),// 96
            new MessageEngine.ISOFields.IFB_AMOUNT(17, "AMOUNT, NET SETTLEMENT",pad ),// 97
            new MessageEngine.ISOFields.IF_CHAR(25, "PAYEE"),// 98
            new MessageEngine.ISOFields.IFB_LLNUM(11, "SETTLEMENT INSTITUTION IDENT CODE",pad),// 99
            new MessageEngine.ISOFields.IFB_LLNUM(11, "RECEIVING INSTITUTION IDENT CODE",pad),// 100
            new MessageEngine.ISOFields.IFB_LLCHAR(17, "FILE NAME"),// 101
            new MessageEngine.ISOFields.IFB_LLCHAR(28, "ACCOUNT IDENTIFICATION 1"),// 102
            new MessageEngine.ISOFields.IFB_LLNUM(99, "ACCOUNT IDENTIFICATION 2",true),// 103
            new MessageEngine.ISOFields.IFB_LLLCHAR(100, "TRANSACTION DESCRIPTION"),// 104
            new MessageEngine.ISOFields.IFB_LLLCHAR(999, "RESERVED ISO USE"),// 105
            new MessageEngine.ISOFields.IFB_LLLCHAR(999, "RESERVED ISO USE"),// 106
            new MessageEngine.ISOFields.IFB_LLLCHAR(999, "RESERVED ISO USE"),// 107
            new MessageEngine.ISOFields.IFB_LLLCHAR(999, "RESERVED ISO USE"),// 108
            new MessageEngine.ISOFields.IFB_LLLCHAR(999, "RESERVED ISO USE"),// 109
            new MessageEngine.ISOFields.IFB_LLLCHAR(999, "RESERVED ISO USE"),// 110
            new MessageEngine.ISOFields.IFB_LLLCHAR(999, "RESERVED ISO USE"),// 111
            new MessageEngine.ISOFields.IFB_LLLCHAR(999, "RESERVED NATIONAL USE"),// 112
            new MessageEngine.ISOFields.IFB_LLLCHAR(999, "RESERVED NATIONAL USE"),// 113
            new MessageEngine.ISOFields.IFB_LLLCHAR(999, "RESERVED NATIONAL USE"),// 114
            new MessageEngine.ISOFields.IFB_LLLCHAR(999, "RESERVED NATIONAL USE"),// 115
            new MessageEngine.ISOFields.IFB_LLLCHAR(999, "RESERVED NATIONAL USE"),// 116
            new MessageEngine.ISOFields.IFB_LLLCHAR(999, "RESERVED NATIONAL USE"),// 117
            new MessageEngine.ISOFields.IFB_LLLCHAR(999, "RESERVED NATIONAL USE"),// 118
            new MessageEngine.ISOFields.IFB_LLLCHAR(999, "RESERVED NATIONAL USE"),// 119
            new MessageEngine.ISOFields.IFB_LLLCHAR(999, "RESERVED PRIVATE USE"),// 120
            new MessageEngine.ISOFields.IFB_LLLCHAR(999, "RESERVED PRIVATE USE"),// 121
            new MessageEngine.ISOFields.IFB_LLLCHAR(999, "RESERVED PRIVATE USE"),// 122
            new MessageEngine.ISOFields.IFB_LLLCHAR(999, "RESERVED PRIVATE USE"),// 123
            new MessageEngine.ISOFields.IFB_LLLCHAR(999, "RESERVED PRIVATE USE"),// 124
            new MessageEngine.ISOFields.IFB_LLLCHAR(999, "RESERVED PRIVATE USE"),// 125
            new MessageEngine.ISOFields.IFB_LLLCHAR(999, "RESERVED PRIVATE USE"),// 126
            new MessageEngine.ISOFields.IFB_LLLCHAR(999, "RESERVED PRIVATE USE"),// 127
            new MessageEngine.ISOFields.IFB_BINARY(8, "MAC 2")// 128
            };

        /// <summary>
        /// Returns null for a null message. Otherwise it tests the conditions below in order and
        /// the first match wins, so reordering the branches changes which result a message gets.
        /// Matches on the special MTI either produce a result carrying only a fixed response code
        /// and its localized description, or go through full field conversion.
        /// </summary>
        internal DALLEVO.PcPos.Infrastructure.PosResult ConvertValidatedPosResult(PcPosMsg pcPosMsg, DALLEVO.PcPos.Infrastructure.ResponseLanguage language)
        {
            if (pcPosMsg == null)
                return null;


            // Every special branch compares both the MTI and a single field by string equality. If
            // the field is absent, getString presumably yields a value that matches none of these
            // constants, and the next branch is tried.
            if (pcPosMsg.getMTI() == DALLEVO.PcPos.Infrastructure.Common.ALDEFENMti &&
                pcPosMsg.getString(39) == DALLEVO.PcPos.Infrastructure.Common.ALDEFENCancleRes)
            {
                return this.ConvertMsgToResult(pcPosMsg, language);
            }
            else if (pcPosMsg.getMTI() == DALLEVO.PcPos.Infrastructure.Common.ALDEFENMti &&
            pcPosMsg.getString(3) == DALLEVO.PcPos.Infrastructure.Common.ALDEFENTimeout)
            {
                // In this branch and the two like it, the fresh PosResult is filled only with
                // ResponseCode and ResponseDescription. Every other property keeps its default,
                // and no message field is copied.
                DALLEVO.PcPos.Infrastructure.PosResult res = new DALLEVO.PcPos.Infrastructure.PosResult();
                res.ResponseCode = "68";
                // The description comes from the shared lookup keyed by the response code and the
                // caller's language, not from the message.
                res.ResponseDescription = DALLEVO.PcPos.Infrastructure.Common.GetResponseMessage(language, res.ResponseCode);
                return res;
            }
            else if (pcPosMsg.getMTI() == DALLEVO.PcPos.Infrastructure.Common.ALDEFENMti &&
            pcPosMsg.getString(3) == DALLEVO.PcPos.Infrastructure.Common.ALDEFENNack)
            {
                DALLEVO.PcPos.Infrastructure.PosResult res = new DALLEVO.PcPos.Infrastructure.PosResult();
                res.ResponseCode = "72";
                res.ResponseDescription = DALLEVO.PcPos.Infrastructure.Common.GetResponseMessage(language, res.ResponseCode);
                return res;
            }
            else if (pcPosMsg.getMTI() == DALLEVO.PcPos.Infrastructure.Common.ALDEFENMti &&
                pcPosMsg.getString(39) == DALLEVO.PcPos.Infrastructure.Common.ALDEFENNoTransactionRes)
            {
                DALLEVO.PcPos.Infrastructure.PosResult res = new DALLEVO.PcPos.Infrastructure.PosResult();
                res.ResponseCode = DALLEVO.PcPos.Infrastructure.Common.ALDEFENNoTransactionRes;
                res.ResponseDescription = DALLEVO.PcPos.Infrastructure.Common.GetResponseMessage(language, res.ResponseCode);
                return res;
            }
            else if (pcPosMsg.getMTI() == DALLEVO.PcPos.Infrastructure.Common.ALDEFENMti &&
                pcPosMsg.getString(3) != null &&
                pcPosMsg.getString(3).EndsWith("0003"))
            {
                return this.ConvertMsgToResult(pcPosMsg, language);
            }
            else if (pcPosMsg.getMTI() == DALLEVO.PcPos.Infrastructure.Common.ALDEFENMti &&
                pcPosMsg.getString(39) == DALLEVO.PcPos.Infrastructure.Common.ALDEFENAckRes)
            {
                return this.ConvertMsgToResult(pcPosMsg, language);
            }
            else if (pcPosMsg.getMTI() == DALLEVO.PcPos.Infrastructure.Common.ALDEFENMti &&
                pcPosMsg.getString(39) == DALLEVO.PcPos.Infrastructure.Common.ALDEFENNackRes)
            {
                return this.ConvertMsgToResult(pcPosMsg, language);
            }
            else if (pcPosMsg.getMTI() == DALLEVO.PcPos.Infrastructure.Common.ALDEFENMti &&
                pcPosMsg.getString(39) == DALLEVO.PcPos.Infrastructure.Common.ALDEFENInvalidRes)
            {
                return this.ConvertMsgToResult(pcPosMsg, language);
            }
            else if (pcPosMsg.getMTI() == DALLEVO.PcPos.Infrastructure.Common.ALDEFENMti &&
                pcPosMsg.getString(39) == DALLEVO.PcPos.Infrastructure.Common.ALDEFENAccessRes)
            {
                return this.ConvertMsgToResult(pcPosMsg, language);
            }
            else if (pcPosMsg.getMTI() == DALLEVO.PcPos.Infrastructure.Common.ALDEFENMti &&
                pcPosMsg.getString(39) == DALLEVO.PcPos.Infrastructure.Common.ALDEFENNoTransactionRes)
            {
                return this.ConvertMsgToResult(pcPosMsg, language);
            }
            else if (!pcPosMsg.hasField(3))
            {
                DALLEVO.PcPos.Infrastructure.PosResult res = new DALLEVO.PcPos.Infrastructure.PosResult();
                res.ResponseCode = "20";
                res.ResponseDescription = DALLEVO.PcPos.Infrastructure.Common.GetResponseMessage(language, res.ResponseCode);
                return res;
            }
            else
            {
                // Messages with a processing code and no special-case match are converted field by
                // field.
                return this.ConvertMsgToResult(pcPosMsg, language);
            }
        }

        /// <summary>
        /// Builds a PosResult by copying each field that is present into its property. Properties
        /// for absent fields keep their defaults, except ENC_NationalCode, which is always
        /// assigned. Several fields land in different properties depending on the processing code
        /// in field 3. Callers reach this method directly from ConvertValidatedPosResult and must
        /// not pass null.
        /// </summary>
        internal DALLEVO.PcPos.Infrastructure.PosResult ConvertMsgToResult(PcPosMsg pcPosMsg, DALLEVO.PcPos.Infrastructure.ResponseLanguage language)
        {
            DALLEVO.PcPos.Infrastructure.PosResult res = new DALLEVO.PcPos.Infrastructure.PosResult();
            if (pcPosMsg.hasField(6))
            {
                res.AffectiveAmount = pcPosMsg.getString(6);
            }
            if (pcPosMsg.hasField(5))
            {
                res.SettelAmount = pcPosMsg.getString(5);
            }
            if (pcPosMsg.hasField(11))
            {
                res.SerialId = pcPosMsg.getString(11);
            }
            if (pcPosMsg.hasField(37))
            {
                res.RRN = pcPosMsg.getString(37);
            }
            if (pcPosMsg.hasField(38))
            {
                res.TraceNumber = pcPosMsg.getString(38);
            }
            // A response description is set only when field 39 exists. Field 105 overrides the
            // localized lookup when present.
            if (pcPosMsg.hasField(39))
            {
                res.ResponseCode = pcPosMsg.getString(39);
                if (pcPosMsg.hasField(105))
                {
                    res.ResponseDescription = pcPosMsg.getString(105);
                }
                else
                {
                    res.ResponseDescription = DALLEVO.PcPos.Infrastructure.Common.GetResponseMessage(language, res.ResponseCode);
                }
            }
            if (pcPosMsg.hasField(41))
            {
                res.TerminalId = pcPosMsg.getString(41);
            }
            if (pcPosMsg.hasField(46))
            {
                res.TxnDate = pcPosMsg.getString(46);
            }
            if (pcPosMsg.hasField(47))
            {
                res.POS_Version = pcPosMsg.getString(47);
            }
            // paymentType may be absent. The comparison below is then simply false, and the
            // national code is set to an empty string.
            string paymentType = pcPosMsg.getString(3);
            if (pcPosMsg.hasField(48) && paymentType == DALLEVO.PcPos.Infrastructure.Common.ALDEFENPurchaseSwiped)
            {
                res.ENC_NationalCode = pcPosMsg.getString(48);
            }
            else
            {
                res.ENC_NationalCode = "";
            }
            if (pcPosMsg.hasField(54))
            {
                res.ReqAmount = pcPosMsg.getString(54);
            }
            // Field 55 is copied only for the processing code equal to Common.SSPQR. For other
            // codes it is ignored.
            if (pcPosMsg.hasField(55) && pcPosMsg.hasField(3) && pcPosMsg.getString(3) == DALLEVO.PcPos.Infrastructure.Common.SSPQR)
            {
                res.ShowListFromPos = pcPosMsg.getString(55);
            }
            // Field 56 holds ';'-separated amounts whose position selects the property. Empty
            // segments are skipped, leaving that property unset. For example, "1000;;250" sets
            // OrginalAmount to "1000", leaves SubsidiseAmount untouched and sets ReservedAmount1
            // to "250".
            if (pcPosMsg.hasField(56))
            {
                int i = 0;
                string[] amounts = pcPosMsg.getString(56).Split(';');
                for (i = 0; i < amounts.Length; i++)
                {
                    if (!string.IsNullOrEmpty(amounts[i]))
                    {
                        switch (i)
                        {
                            case 0:
                                res.OrginalAmount = amounts[i];
                                break;

                            case 1:
                                res.SubsidiseAmount = amounts[i];
                                break;

                            case 2:
                                res.ReservedAmount1 = amounts[i];
                                break;

                            case 3:
                                res.ReservedAmount2 = amounts[i];
                                break;

                            case 4:
                                res.ReservedAmount3 = amounts[i];
                                break;

                            case 5:
                                res.ReservedAmount4 = amounts[i];
                                break;

                            case 6:
                                res.ReservedAmount5 = amounts[i];
                                break;

                            case 7:
                                res.ReservedAmount6 = amounts[i];
                                break;

                            case 8:
                                res.ReservedAmount7 = amounts[i];
                                break;

                            // Segments at position 9 and beyond all write ReservedAmount8, so the
                            // last non-empty one wins.
                            default:
                                res.ReservedAmount8 = amounts[i];
                                break;
                        }
                    }
                }
            }
            // With the processing code Common.SSPQRPurchaseIDResult, field 57 is taken as QR ID
            // text. Otherwise it is stored raw and also parsed into PurchaseTypesDictionary by
            // Common.ConvertPurchaseTypes.
            if (pcPosMsg.hasField(57))
            {
                if (pcPosMsg.hasField(3) && pcPosMsg.getString(3) == DALLEVO.PcPos.Infrastructure.Common.SSPQRPurchaseIDResult)
                {
                    res.QRIDText = pcPosMsg.getString(57);
                }
                else
                {
                    res.PurchaseTypes = pcPosMsg.getString(57);
                    res.PurchaseTypesDictionary = DALLEVO.PcPos.Infrastructure.Common.ConvertPurchaseTypes(pcPosMsg.getString(57));
                }

            }
            if (pcPosMsg.hasField(58))
            {
                res.ChargePin = pcPosMsg.getString(58);
            }
            if (pcPosMsg.hasField(59))
            {
                res.ChargeSerial = pcPosMsg.getString(59);
            }
            if (pcPosMsg.hasField(60))
            {
                // The same suffix test used in ConvertValidatedPosResult decides whether field 60
                // is a SHA-2 card hash or a charge emergency number. The hasField check comes
                // first because EndsWith would throw on a missing field.
                if (pcPosMsg.hasField(3) &&  pcPosMsg.getString(3).EndsWith("0003"))
                {
                    res.CardNumberHash_Sha2 = pcPosMsg.getString(60);
                }
                else
                {
                    res.ChargeEmergencyNumber = pcPosMsg.getString(60);
                }
            }
            // Field 61 carries an encrypted card number as decimal byte values joined by '-'. It
            // is decrypted, and then matched against every configured setting whose key starts
            // with "pan". CardNumberPlain is set only on a match, so a card matching no setting
            // leaves it unset.
            if (pcPosMsg.hasField(61))
            {
                byte[] Text;
                byte[] bKey = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
                int pos = 0;
                // Each token becomes one byte, for example "65-66-67" gives three bytes 65, 66 and
                // 67. A token that is not a number from 0 to 255 makes byte.Parse throw outside
                // the try block below, which aborts the whole conversion.
                string[] strVal = pcPosMsg.getString(61).Split('-');
                Text = new byte[strVal.Length];
                byte[] decTex;
                foreach (string s in strVal)
                    Text[pos++] = byte.Parse(s);
                // The same key is used to decrypt both the field bytes and each setting value
                // below.
                decTex = DALLEVO.PcPos.Infrastructure.Common.Decryption(Text, bKey);
                // ASCII decoding maps each byte to one character, so offsets into decText are byte
                // offsets.
                string decText = System.Text.Encoding.ASCII.GetString(decTex);
                // Enumerating AppSettings yields its keys. The key test lowercases first, so
                // "PAN1" and "pan1" both qualify.
                foreach (string k in ConfigurationManager.AppSettings)
                {
                    if (k.ToLower().StartsWith("pan"))
                    {
                        try
                        {
                            byte[] Text1;
                            // Setting values use the same '-'-joined decimal byte format as field
                            // 61. Here Convert.ToByte throws on bad input, but inside the try, so
                            // only that setting is skipped.
                            string[] tval = ConfigurationManager.AppSettings[k.ToString()].Split('-');
                            Text1 = tval.Select(s => Convert.ToByte(s)).ToArray();
                            byte[] decTex1 = DALLEVO.PcPos.Infrastructure.Common.Decryption(Text1, bKey);

                            // The decrypted setting text is split on '-'. Part 1 is a start offset
                            // into the card text, and part 2 is the string to compare. With fewer
                            // than three parts, the indexing throws and the setting is skipped.
                            string[] val = System.Text.Encoding.ASCII.GetString(decTex1).Split('-');
                            int from = 0;
                            // An unparsable offset leaves from at 0, so comparison starts at the
                            // beginning of the card text.
                            int.TryParse(val[1], out from);
                            // Only the text before the first '\0' in part 2 is compared, so
                            // trailing NUL padding from decryption does not count.
                            string[] comparString = val[2].Split('\0');
                            // Compares comparString[0].Length characters of decText starting at
                            // from. For example, with from 6 and "1234", characters 6 to 9 must
                            // equal "1234". An offset past the end of decText throws, and that
                            // setting is skipped.
                            if (string.Compare(decText, from, comparString[0], 0, comparString[0].Length) == 0)
                            {
                                // The first matching setting wins, and break stops checking the
                                // remaining settings.
                                res.CardNumberPlain = decText;
                                break;
                            }

                        }
                        catch (Exception)
                        {

                        }
                    }
                }
            }
            // Fields 62 and 63 are copied as is, with no dependence on the processing code.
            if (pcPosMsg.hasField(62))
            {
                res.CardNumberMask = pcPosMsg.getString(62);
            }
            if (pcPosMsg.hasField(63))
            {
                res.CardNumberHash_Sha1 = pcPosMsg.getString(63);
            }
            return res;
        }
        /// <summary>
        /// Static, so it is set before the instance initializer of fld reads it. It is passed to
        /// the variable-length numeric and amount packagers that take a padding flag.
        /// </summary>
        static bool pad = false;
        public byte[] DecodeBuffer2 { get; set; }
    }
}
