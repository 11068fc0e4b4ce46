/*
 * Turns a parsed terminal message (PcPosMsg) into a PosResult, and defines the ISO 8583 field
 * layout used to pack and unpack those messages. ConvertValidatedPosResult screens each message
 * first. Some ALDEFENMti replies go straight to ConvertMsgToResult, others get a fixed response
 * code, and a message without field 3 gets code "20". ConvertMsgToResult copies each field that is
 * present into its PosResult property. It decrypts field 61 and keeps it as the plain card number
 * only when it matches a pattern held, encrypted, in an app setting whose key starts with "pan".
 * The constructor hands the fld table to the base packager, so that each array index describes the
 * field with that number.
 */
using MessageEngine.ISOFields;
using System;
using System.Text;
using DALLEVO.PcPos.Infrastructure;
using System.Configuration;


namespace MessageEngine
{
    /// <summary>
    /// Subclass of ISOBasePackager that supplies its own field table and also converts unpacked
    /// messages into PosResult objects for the caller.
    /// </summary>
    class HypercomPackager : ISOBasePackager
    {
        /// <summary>
        /// Read while the instance field initializer builds fld, so each packager that takes it
        /// gets the value current at construction. A static bool with no initializer starts as
        /// false.
        /// </summary>
        private static bool pad;

        /// <summary>
        /// Returns null for a null message. The branches are tested from top to bottom and the
        /// first match wins, so their order matters. For example, an ALDEFENMti reply whose field
        /// 39 equals ALDEFENCancleRes is converted in full even if its field 3 also equals
        /// ALDEFENTimeout.
        /// </summary>
        internal PosResult ConvertValidatedPosResult(PcPosMsg pcPosMsg, ResponseLanguage language)
        {

            if (pcPosMsg == null)
                return null;
            else if (pcPosMsg.getMTI() == Common.ALDEFENMti && pcPosMsg.getString(39) == Common.ALDEFENCancleRes)
            {
                return ConvertMsgToResult(pcPosMsg, language);
            }
            else if (pcPosMsg.getMTI() == Common.ALDEFENMti && pcPosMsg.getString(3) == Common.ALDEFENTimeout)
            {
                // A timeout in field 3 yields only code "68" and its text in the requested
                // language. No other field of the message is copied into the result.
                PosResult result = new PosResult
                {
                    ResponseCode = "68",
                    ResponseDescription = Common.GetResponseMessage(language, "68")
                };
                return result;
            }
            else if (pcPosMsg.getMTI() == Common.ALDEFENMti && pcPosMsg.getString(3) == Common.ALDEFENNack)
            {
                // As with the timeout case, a Nack in field 3 gives only code "72" and its
                // localized description, with all message fields dropped.
                PosResult result = new PosResult
                {
                    ResponseCode = "72",
                    ResponseDescription = Common.GetResponseMessage(language,"72")
                };
                return result;
            }
            else if (pcPosMsg.getMTI() == Common.ALDEFENMti && pcPosMsg.getString(39) == Common.ALDEFENNoTransactionRes)
            {
                // A no-transaction code in field 39 is reported as "08" with no copied fields,
                // even though the message may carry other data.
                PosResult result = new PosResult
                {
                    ResponseCode = "08",
                    ResponseDescription = Common.GetResponseMessage(language,"08")
                };
                return result;
            }
            else if (pcPosMsg.getMTI() == Common.ALDEFENMti && pcPosMsg.getString(3) != null && pcPosMsg.getString(3).EndsWith("0003"))
            {
                // A field 3 value ending in "0003", such as "000003", takes this branch. The null
                // check keeps EndsWith from throwing when field 3 is absent. ConvertMsgToResult
                // later uses the same suffix test to read field 60 as a SHA-2 hash.
                PosResult result = ConvertMsgToResult(pcPosMsg, language);
                return result;
            }
            else if (pcPosMsg.getMTI() == Common.ALDEFENMti && pcPosMsg.getString(39) == Common.ALDEFENAckRes)
            {
                // These acknowledgement-type replies are converted in full, so their own field 39
                // supplies the response code and description.
                PosResult result = ConvertMsgToResult(pcPosMsg, language);
                return result;
            }
            else if (pcPosMsg.getMTI() == Common.ALDEFENMti && pcPosMsg.getString(39) == Common.ALDEFENNackRes)
            {
                PosResult result = ConvertMsgToResult(pcPosMsg, language);
                return result;
            }
            else if (pcPosMsg.getMTI() == Common.ALDEFENMti && pcPosMsg.getString(39) == Common.ALDEFENInvalidRes)
            {
                PosResult result = ConvertMsgToResult(pcPosMsg, language);
                return result;
            }
            else if (pcPosMsg.getMTI() == Common.ALDEFENMti && pcPosMsg.getString(39) == Common.ALDEFENAccessRes)
            {
                PosResult result = ConvertMsgToResult(pcPosMsg, language);
                return result;
            }
            else if (pcPosMsg.getMTI() == Common.ALDEFENMti && pcPosMsg.getString(39) == Common.ALDEFENNoTransactionRes)
            {
                PosResult result = ConvertMsgToResult(pcPosMsg, language);
                return result;
            }
            else if (!pcPosMsg.hasField(3))
            {
                // Outside the ALDEFENMti cases above, a message without field 3 is reported as
                // code "20" and none of its fields are copied.
                PosResult result = new PosResult
                {
                    ResponseCode = "20",
                    ResponseDescription = Common.GetResponseMessage(language,"20")
                };
                return result;
            }
            // Any message that has field 3 and matched no special case is converted in full.
            return ConvertMsgToResult(pcPosMsg, language);
        }

        /// <summary>
        /// Builds a PosResult that holds only the fields present in the message; properties for
        /// absent fields keep their defaults. Every value is read as a string through getString.
        /// The description is looked up only when field 39 exists, so a message without it yields
        /// neither a code nor a text.
        /// </summary>
        internal PosResult ConvertMsgToResult(PcPosMsg pcPosMsg, ResponseLanguage language)
        {
            PosResult result = new PosResult();
            if (pcPosMsg.hasField(6))
                result.AffectiveAmount = pcPosMsg.getString(6);
            if (pcPosMsg.hasField(5))
                result.SettelAmount = pcPosMsg.getString(5);
            if (pcPosMsg.hasField(11))
                result.SerialId = pcPosMsg.getString(11);
            if (pcPosMsg.hasField(37))
                result.RRN = pcPosMsg.getString(37);
            if (pcPosMsg.hasField(38))
                result.TraceNumber = pcPosMsg.getString(38);
            if (pcPosMsg.hasField(39))
            {
                result.ResponseCode = pcPosMsg.getString(39);
                result.ResponseDescription = Common.GetResponseMessage(language,result.ResponseCode);
            }
            if (pcPosMsg.hasField(41))
                result.TerminalId = pcPosMsg.getString(41);
            if (pcPosMsg.hasField(46))
                result.TxnDate = pcPosMsg.getString(46);
            if (pcPosMsg.hasField(47))
                result.POS_Version = pcPosMsg.getString(47);
            if (pcPosMsg.hasField(54))
                result.ReqAmount = pcPosMsg.getString(54);
            if (pcPosMsg.hasField(57))
            {
                // Field 57 is read as QR ID text only when the processing code equals
                // SSPQRPurchaseIDResult. Otherwise it is kept raw in PurchaseTypes and also parsed
                // into PurchaseTypesDictionary.
                if (pcPosMsg.hasField(3) && pcPosMsg.getString(3) == Common.SSPQRPurchaseIDResult)
                    result.QRIDText = pcPosMsg.getString(57);
                else
                {
                    result.PurchaseTypes = pcPosMsg.getString(57);
                    result.PurchaseTypesDictionary = Common.ConvertPurchaseTypes(pcPosMsg.getString(57));
                }
            }
            if (pcPosMsg.hasField(58))
                result.ChargePin = pcPosMsg.getString(58);
            if (pcPosMsg.hasField(59))
                result.ChargeSerial = pcPosMsg.getString(59);
            if (pcPosMsg.hasField(60))
            {
                // hasField(3) is tested before EndsWith. A processing code ending in "0003" makes
                // field 60 the SHA-2 card hash; any other code makes it the charge emergency
                // number.
                if (pcPosMsg.hasField(3) && pcPosMsg.getString(3).EndsWith("0003"))
                {
                    result.CardNumberHash_Sha2 = pcPosMsg.getString(60);
                }
                else
                {
                    result.ChargeEmergencyNumber = pcPosMsg.getString(60);
                }
            }

            //Card Number
            if (pcPosMsg.hasField(61))
            {
                // The same eight-byte array is passed as the second argument to every
                // Common.Decryption call in this block, for field 61 and for each setting alike.
                byte[] index = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
                byte[] cryBytes;

                int i = 0;
                string s = pcPosMsg.getString(61);
                // Field 61 carries bytes as decimal numbers joined by '-', so "12-200-7" becomes
                // {12, 200, 7}. byte.Parse runs outside the try block, so a part that is not a
                // number from 0 to 255 throws out of this method.
                string[] array = s.Split('-');
                cryBytes = new byte[array.Length];

                foreach (string str in array)
                {
                    cryBytes[i++] = byte.Parse(str);
                }
                // The decrypted bytes are read as ASCII to give the candidate card number that
                // each pan setting is tested against.
                string deString = System.Text.Encoding.ASCII.GetString(Common.Decryption(cryBytes, index));

                bool flag = false;

                // Enumerating AppSettings yields its keys. Only keys that start with "pan" in any
                // letter case are candidates, and they are tried in configuration order until the
                // first one matches.
                foreach (object key in ConfigurationManager.AppSettings)
                {
                    if (key.ToString().ToLower().StartsWith("pan"))
                    {
                        // An exception while handling one setting skips only that setting, and the
                        // loop moves on to the next key. Examples are a value with fewer than
                        // three parts or a part that is not a byte.
                        try
                        {
                            string value = ConfigurationManager.AppSettings[key.ToString()];
                            string[] value_array = value.Split('-');
                            byte[] cryBytes_pan = new byte[value_array.Length];

                            // i still holds the count from the field 61 loop, so it must be reset
                            // before filling the setting's byte array.
                            i = 0;

                            foreach (string str in value_array)
                            {
                                cryBytes_pan[i++] = Convert.ToByte(str);
                            }

                            // The decrypted setting must split on '-' into at least three parts.
                            // The first is not used in the comparison, the second is the start
                            // offset, and the third is the text to match.
                            string[] PAN1 = System.Text.Encoding.ASCII.GetString(Common.Decryption(cryBytes_pan, index)).Split('-');

                            int start_place = 0;

                            string beml = PAN1[0];
                            // If the offset does not parse, TryParse leaves start_place at 0, and
                            // the match is then tested from the start of the card number.
                            int.TryParse(PAN1[1], out start_place);
                            string end_str = PAN1[2];
                            // The match text is cut at its first NUL character, so any trailing
                            // NULs left after decryption are excluded from the comparison.
                            string[] pan_array = end_str.Split('\0');

                            // Compares pan_array[0].Length characters of deString, starting at
                            // start_place, with the pattern. For example, with deString
                            // "ABCDEF1234XYZ" and parts "A", "6", "1234", the characters "1234" at
                            // offset 6 are compared with "1234". They are equal, so the number is
                            // kept. If no setting matches, CardNumberPlain stays unset.
                            if (string.Compare(deString, start_place, pan_array[0], 0, pan_array[0].Length) == 0)
                            {
                                result.CardNumberPlain = deString;
                                break;
                            }
                        }
                        catch (Exception ex)
                        {

                        }
                    }


                }
            }


            // Fields 62 and 63 are copied whether or not field 61 matched a setting, so the mask
            // and SHA-1 hash are always available when sent.
            if (pcPosMsg.hasField(62))
                result.CardNumberMask = pcPosMsg.getString(62);
            if (pcPosMsg.hasField(63))
                result.CardNumberHash_Sha1 = pcPosMsg.getString(63);
            return result;
        }

        /// <summary>
        /// fld is filled by its instance field initializer before the constructor body runs, so the
        /// table is complete when it is handed to setFieldPackager.
        /// </summary>
        internal HypercomPackager()
        {
            setFieldPackager(fld);
        }

        public byte[] DecodeBuffer2 { get; set; }

        /// <summary>
        /// Hides the base member with new. The array position equals the field number: index 0 is
        /// the message type, index 1 the bitmap, and index 39 the two-character response code that
        /// both conversion methods read. Entries built with pad get the value that the static pad
        /// held when this instance was created.
        /// </summary>
        new protected ISOFieldPackager[] fld = {
new          IFB_NUMERIC(4,"MESSAGE TYPE INDICATOR",true),
new          IFB_BITMAP(16,"BIT MAP"),
new          IFB_LLNUM(20,"PAN - PRIMARY ACCOUNT NUMBER",true),
new          IFB_NUMERIC(6,"PROCESSING CODE",true),
new          IFB_NUMERIC(12,"AMOUNT, TRANSACTION",true),
new          IFB_NUMERIC(12,"AMOUNT, SETTLEMENT",true),
new          IFB_NUMERIC(12,"AMOUNT, CARDHOLDER BILLING",true),
new          IFB_NUMERIC(10,"TRANSMISSION DATE AND TIME",true),
new          IFB_NUMERIC(8,"AMOUNT, CARDHOLDER BILLING FEE",true),
            new IF_CHAR  (8,"CONVERSION RATE, SETTLEMENT"),
                new IF_CHAR  (8, "CONVERSION RATE, CARDHOLDER BILLING"),
                new IFB_NUMERIC(6,"SYSTEM TRACE AUDIT NUMBER",true),
                new IFB_NUMERIC(6,"TIME, LOCAL TRANSACTION",true),
                new IFB_NUMERIC(4,"DATE, LOCAL TRANSACTION",true),
                new IFB_NUMERIC(4,"DATE, EXPIRATION",true),
                new IFB_NUMERIC(4,"DATE, SETTLEMENT",true),
                new IFB_NUMERIC(4,"DATE, CONVERSION",true),
                new IFB_NUMERIC(4,"DATE, CAPTURE",true),
                new IFB_NUMERIC(4,"MERCHANTS TYPE",true),
                new IFB_NUMERIC(3,"ACQUIRING INSTITUTION COUNTRY CODE",true),
                new IFB_NUMERIC(3,"PAN EXTENDED COUNTRY CODE",true),
                new IFB_NUMERIC(3,"FORWARDING INSTITUTION COUNTRY CODE",true),
                new IFB_NUMERIC(3,"POINT OF SERVICE ENTRY MODE",true),
                new IFB_NUMERIC(3,"CARD SEQUENCE NUMBER",true),
                new IFB_NUMERIC(3,"NETWORK INTERNATIONAL IDENTIFIEER",true),
                new IFB_NUMERIC(2,"POINT OF SERVICE CONDITION CODE",true),
                new IFB_NUMERIC(2,"POINT OF SERVICE PIN CAPTURE CODE",true),
                new IFB_NUMERIC(1,"AUTHORIZATION IDENTIFICATION RESP LEN",true),
                new IFB_AMOUNT(9, "AMOUNT, TRANSACTION FEE",true),
                new IFB_AMOUNT(9, "AMOUNT, SETTLEMENT FEE",true),
                new IFB_AMOUNT(9, "AMOUNT, TRANSACTION PROCESSING FEE",true),
                new IFB_AMOUNT(9, "AMOUNT, SETTLEMENT PROCESSING FEE",true),

                new IFB_LLNUM(11,"ACQUIRING INSTITUTION IDENT CODE",pad),
                new IFB_LLNUM(11,"FORWARDING INSTITUTION IDENT CODE",pad),
                new IFB_LLCHAR(28,"PAN EXTENDED"),

                new IFB_LLNUM(37,"TRACK 2 DATA",pad, true),
                new IFB_LLLCHAR(104,"TRACK 3 DATA"),

                new IF_CHAR  (12,"RETRIEVAL REFERENCE NUMBER",false),
                new IF_CHAR  (6, "AUTHORIZATION IDENTIFICATION RESPONSE"),
                new IF_CHAR  (2, "RESPONSE CODE",true),
                new IF_CHAR  (3, "SERVICE RESTRICTION CODE"),
                new IF_CHAR  (8, "CARD ACCEPTOR TERMINAL IDENTIFICACION",true),
                new IF_CHAR  (15,"CARD ACCEPTOR IDENTIFICATION CODE"),
                new IF_CHAR  (40,"CARD ACCEPTOR NAME/LOCATION"),
                new IFB_LLCHAR(99,"ADITIONAL RESPONSE DATA"),
                new IFB_LLCHAR(76,"TRACK 1 DATA"),
                new IFB_LLLCHAR(999,"ADITIONAL DATA - ISO"),
                new IFB_LLLCHAR(999,"ADITIONAL DATA - NATIONAL"),
                new IFB_LLLCHAR(999,"ADITIONAL DATA - PRIVATE"),
      
                new IF_CHAR  (3,"CURRENCY CODE, TRANSACTION"),
                new IF_CHAR  (3,"CURRENCY CODE, SETTLEMENT"),
                new IF_CHAR  (3,"CURRENCY CODE, CARDHOLDER BILLING"),
                new IFB_BINARY  (8,"PIN DATA"),
                new IFB_NUMERIC(16,"SECURITY RELATED CONTROL INFORMATION",true),
                new IFB_LLLCHAR(120,"ADDITIONAL AMOUNTS"),
                new IFB_LLLCHAR(999,"RESERVED ISO"),
                new IFB_LLLCHAR(999,"RESERVED ISO"),
                new IFB_LLLCHAR(999,"RESERVED NATIONAL"),
                new IFB_LLLCHAR(999,"RESERVED NATIONAL"),
                new IFB_LLLCHAR(999,"RESERVED NATIONAL"),
                new IFB_LLLCHAR(999,"RESERVED PRIVATE"),
                new IFB_LLLCHAR(999,"RESERVED PRIVATE"),
                new IFB_LLLCHAR(999,"RESERVED PRIVATE"),
                new IFB_LLLCHAR(999,"RESERVED PRIVATE"),
                new IFB_BINARY(8,"MESSAGE AUTHENTICATION CODE FIELD"),
      
                new IFB_BINARY (1,"BITMAP, EXTENDED"),
                new IFB_NUMERIC(1,"SETTLEMENT CODE",true),
                new IFB_NUMERIC(2,"EXTENDED PAYMENT CODE",true),
                new IFB_NUMERIC(3,"RECEIVING INSTITUTION COUNTRY CODE",true),
                new IFB_NUMERIC(3,"SETTLEMENT INSTITUTION COUNTRY CODE",true),
                new IFB_NUMERIC(3,"NETWORK MANAGEMENT INFORMATION CODE",true),
                new IFB_NUMERIC(4,"MESSAGE NUMBER",true),
                new IFB_NUMERIC(4,"MESSAGE NUMBER LAST",true),
                new IFB_NUMERIC(6,"DATE ACTION",true),
                new IFB_NUMERIC(10,"CREDITS NUMBER",true),
                new IFB_NUMERIC(10,"CREDITS REVERSAL NUMBER",true),
                new IFB_NUMERIC(10,"DEBITS NUMBER",true),
                new IFB_NUMERIC(10,"DEBITS REVERSAL NUMBER",true),
                new IFB_NUMERIC(10,"TRANSFER NUMBER",true),
                new IFB_NUMERIC(10,"TRANSFER REVERSAL NUMBER",true),
                new IFB_NUMERIC(10,"INQUIRIES NUMBER",true),
                new IFB_NUMERIC(10,"AUTHORIZATION NUMBER",true),
                new IFB_NUMERIC(12,"CREDITS, PROCESSING FEE AMOUNT",true),
                new IFB_NUMERIC(12,"CREDITS, TRANSACTION FEE AMOUNT",true),
                new IFB_NUMERIC(12,"DEBITS, PROCESSING FEE AMOUNT",true),
                new IFB_NUMERIC(12,"DEBITS, TRANSACTION FEE AMOUNT",true),
                new IFB_NUMERIC(16,"CREDITS, AMOUNT",true),
                new IFB_NUMERIC(16,"CREDITS, REVERSAL AMOUNT",true),
                new IFB_NUMERIC(16,"DEBITS, AMOUNT",true),
                new IFB_NUMERIC(16,"DEBITS, REVERSAL AMOUNT",true),
                new IFB_NUMERIC(42,"ORIGINAL DATA ELEMENTS",true),
                new IF_CHAR  (1,"FILE UPDATE CODE"),
                new IF_CHAR  (2,"FILE SECURITY CODE"),
                new IF_CHAR  (6,"RESPONSE INDICATOR"),
                new IF_CHAR  (7,"SERVICE INDICATOR"),
                new IF_CHAR  (42,"REPLACEMENT AMOUNTS"),
                new IFB_BINARY(16,"MESSAGE SECURITY CODE"),
                new IFB_AMOUNT(17, "AMOUNT, NET SETTLEMENT",pad),
                new IF_CHAR(25,"PAYEE"),
                new IFB_LLNUM(11,"SETTLEMENT INSTITUTION IDENT CODE",pad),
                new IFB_LLNUM(11,"RECEIVING INSTITUTION IDENT CODE",pad),
                new IFB_LLCHAR(17,"FILE NAME"),
                new IFB_LLCHAR(28,"ACCOUNT IDENTIFICATION 1"),
                new IFB_LLNUM(99,"ACCOUNT IDENTIFICATION 2",true),
                new IFB_LLLCHAR(100,"TRANSACTION DESCRIPTION"),
                new IFB_LLLCHAR(999,"RESERVED ISO USE"),
                new IFB_LLLCHAR(999,"RESERVED ISO USE"),
                new IFB_LLLCHAR(999,"RESERVED ISO USE"),
                new IFB_LLLCHAR(999,"RESERVED ISO USE"),
                new IFB_LLLCHAR(999,"RESERVED ISO USE"),
                new IFB_LLLCHAR(999,"RESERVED ISO USE"),
                new IFB_LLLCHAR(999,"RESERVED ISO USE"),
                new IFB_LLLCHAR(999,"RESERVED NATIONAL USE"),
                new IFB_LLLCHAR(999,"RESERVED NATIONAL USE"),
                new IFB_LLLCHAR(999,"RESERVED NATIONAL USE"),
                new IFB_LLLCHAR(999,"RESERVED NATIONAL USE"),
                new IFB_LLLCHAR(999,"RESERVED NATIONAL USE"),
                new IFB_LLLCHAR(999,"RESERVED NATIONAL USE"),
                new IFB_LLLCHAR(999,"RESERVED NATIONAL USE"),
                new IFB_LLLCHAR(999,"RESERVED NATIONAL USE"),
                new IFB_LLLCHAR(999,"RESERVED PRIVATE USE"),
                new IFB_LLLCHAR(999,"RESERVED PRIVATE USE"),
                new IFB_LLLCHAR(999,"RESERVED PRIVATE USE"),
                new IFB_LLLCHAR(999,"RESERVED PRIVATE USE"),
                new IFB_LLLCHAR(999,"RESERVED PRIVATE USE"),
                new IFB_LLLCHAR(999,"RESERVED PRIVATE USE"),
                new IFB_LLLCHAR(999,"RESERVED PRIVATE USE"),
                new IFB_LLLCHAR(999,"RESERVED PRIVATE USE"),
                new IFB_BINARY(8,"MAC 2")
};
    }
}
