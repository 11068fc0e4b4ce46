/*
 * Holds the shared helpers and settings for the PC-POS layer. It keeps the message-type and
 * response-code strings, checks receipt XML, checks bill and payment IDs with a mod-11 check
 * digit, and does DES and SHA-1 work. It also maps terminal response codes to English or Farsi
 * text. ConvertXmlToPrintResult checks caller XML and builds PrintItemResult objects, which
 * CreatePrintMessage then packs into one length-prefixed string. LogPath and MinimumAmount read
 * their values on first use from app settings and then from the config file at MainConfigPath.
 * Both keep the result in static fields that the whole process shares.
 */
namespace DALLEVO.PcPos.Infrastructure
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;
    using System.Xml;

    /// <summary>
    /// Static helper class; every member is static, and the lazily filled fields (BillTypes,
    /// _logPath, _minimumAmount) are shared by all callers in the process.
    /// </summary>
    public class Common
    {
        /// <summary>
        /// Maps the bill-type digit taken from a bill ID to its Farsi label; GetBillType fills it
        /// on first use.
        /// </summary>
        private static readonly Dictionary<int, string> BillTypes = new Dictionary<int, string>();
        /// <summary>
        /// Eight bytes, the key length DES needs in Encryption and Decryption.
        /// </summary>
        internal static byte[] SSPkey = new byte[] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08 };
        /// <summary>
        /// Cache for LogPath; stays null until the getter first runs, then holds whichever source
        /// answered.
        /// </summary>
        private static string _logPath;
        /// <summary>
        /// Cache for MinimumAmount; zero means not loaded yet, since the getter never stores a
        /// value below 1.
        /// </summary>
        private static int _minimumAmount;
        /// <summary>
        /// Fallback config file read by LogPath and MinimumAmount when the application's own
        /// appSettings lack the key.
        /// </summary>
        internal static readonly string MainConfigPath = @"D:\Sep.PcPos.config";
        /// <summary>
        /// Config template whose layout matches the positional lookups in LogPath and
        /// MinimumAmount: root child 1 is appSettings, whose children 0 and 2 are MinimumAmount and
        /// LogPath, and attribute 1 of each is value.
        /// </summary>
        internal static readonly string InitialConfigValue = "<?xml version=\"1.0\"?>  <configuration>    <configSections>      <section name=\"log4net\" type=\"log4net.Config.Log4NetConfigurationSectionHandler, log4net\" />    </configSections>    <appSettings>      <add key=\"MinimumAmount\" value=\"1000\" />      <add key=\"AuthorizationId\" value=\"000001\"/>      <add key=\"LogPath\" value=\"D:\\Log\\\"/>    </appSettings>  </configuration> ";
        internal static int AldeFenPort = 0x4ad;
        internal static string MPK = "1122334455667788";
        /// <summary>
        /// The string constants below are protocol codes; most request codes end in 0000 and are
        /// paired with a result code ending in 0003 or 0001.
        /// </summary>
        internal static string ALDEFENStep1 = "100";
        internal static string ALDEFENStep2 = "200";
        internal static string ALDEFENMti = "0300";
        internal static string ALDEFENCurrency = "364";
        internal static string ALDEFENPurchase = "000000";
        internal static string ALDEFENCancle = "000001";
        internal static string ALDEFENTimeout = "000002";
        internal static string ALDEFENPurchaseSwiped = "000003";
        internal static string ALDEFENAck = "000004";
        internal static string ALDEFENNack = "000005";
        internal static string ALDEFENInvalid = "000006";
        internal static string SSPEOT = "000007";
        internal static string SSPQR = "000008";
        internal static string SSPQRInquery = "000009";
        internal static string SSPQRInqueryRes = "900003";
        internal static int SSPQRFlag = 0;
        internal static string SSPQRresult = "800003";
        internal static string ALDEFENNoTransaction = "000010";
        internal static string SSPMCIBill = "170000";
        internal static string SSPMCIBillResult = "170003";
        internal static string SSPTCIBill = "180000";
        internal static string SSPTCIBillResult = "180003";
        internal static string ALDEFENPinCharge = "300000";
        internal static string ALDEFENPinChargeResult = "300003";
        internal static string ALDEFENBalance = "310000";
        internal static string ALDEFENBalanceResult = "310003";
        internal static string ALDEFENTopup = "370000";
        internal static string ALDEFENTopupResult = "370003";
        internal static string ALDEFENReport = "380000";
        internal static string ALDEFENReportResult = "380001";
        internal static string ALDEFENAuthOp = "390000";
        internal static string ALDEFENAuthOpResult = "390001";
        internal static string ALDEFENTransactionInquery = "395000";
        internal static string ALDEFENTransactionInqueryResponse = "395001";
        internal static string ALDEFENBill = "400000";
        internal static string ALDEFENBillResult = "400003";
        internal static string ALDEFENConnection = "410000";
        internal static string ALDEFENConnectionResult = "410003";
        internal static string ALDEFENPaymentService = "600000";
        internal static string ALDEFENPaymentServiceResult = "600003";
        internal static string ALDEFENPrintLastReciept = "700000";
        internal static string ALDEFENPrintLastRecieptResponse = "700001";
        internal static string ALDEFENGetTerminalID = "810000";
        internal static string ALDEFENGetTerminalIDResult = "810003";
        internal static string SSPQRPurchase = "910000";
        internal static string SSPQRPurchaseIDResult = "910003";
        internal static string SSPQR724StartPayment = "920000";
        internal static string SSPQR724StartPaymentResult = "920003";
        internal static string SSPQR724Inquery = "930000";
        /// <summary>
        /// The two-character codes below are response codes; GetResponseMessage maps 35, 07, 98,
        /// 99, 08, 04 and A1 to text, returns null for 15, 16 and 17, and gives Unknown Error for
        /// 18.
        /// </summary>
        internal static string ALDEFENPrintError = "35";
        internal static string ALDEFENAccessRes = "07";
        internal static string ALDEFENCancleRes = "98";
        internal static string ALDEFENTimeOutRes = "99";
        internal static string ALDEFENAckRes = "15";
        internal static string ALDEFENNackRes = "16";
        internal static string SSPEOTRes = "17";
        internal static string ALDEFENAmountRecieved = "18";
        internal static string ALDEFENNoTransactionRes = "08";
        internal static string ALDEFENInvalidRes = "04";
        internal static string ALDEFENInvalidAccountType = "A1";

        /// <summary>
        /// Parses receipt XML into printItemResults: each child of the root element is one item,
        /// and its children named item, value, alignment and receipttype (case-insensitive) set the
        /// fields. It returns false on bad XML or on any limit broken, and printItemResults then
        /// keeps only the items added so far. Null or empty input returns true with an empty list.
        /// </summary>
        internal static bool ConvertXmlToPrintResult(string printList, out List<PrintItemResult> printItemResults)
        {
            printItemResults = new List<PrintItemResult>();
            if (!string.IsNullOrEmpty(printList))
            {
                try
                {
                    // Running total across all items, not per item, so the 1000 limit applies to
                    // the whole receipt.
                    int totalLength = 0;
                    XmlDocument document = new XmlDocument();
                    document.LoadXml(printList);
                    if (document.DocumentElement != null)
                    {
                        foreach (XmlNode node in document.DocumentElement.ChildNodes)
                        {
                            PrintItemResult result = new PrintItemResult();
                            foreach (XmlNode field in node)
                            {
                                if (field.Name.ToLower() == "item")
                                {
                                    result.Item = field.InnerText;
                                    // 0x19 is 25: an item text longer than 25 characters rejects
                                    // the whole list.
                                    if (result.Item.Length > 0x19)
                                    {
                                        return false;
                                    }
                                    totalLength += result.Item.Length;
                                    continue;
                                }
                                if (field.Name.ToLower() == "value")
                                {
                                    result.Value = field.InnerText;
                                    if (result.Value.Length > 0x19)
                                    {
                                        return false;
                                    }
                                    totalLength += result.Value.Length;
                                    continue;
                                }
                                if (field.Name.ToLower() == "alignment")
                                {
                                    // Each alignment can be given as a word or as a digit: right
                                    // or 0, left or 1, center or 2. Any other text makes the call
                                    // fail.
                                    if ((field.InnerText.ToLower() == "right") || (field.InnerText == "0"))
                                    {
                                        result.Alignment = Alignment.Right;
                                    }
                                    else if ((field.InnerText.ToLower() == "left") || (field.InnerText == "1"))
                                    {
                                        result.Alignment = Alignment.Left;
                                    }
                                    else
                                    {
                                        if ((field.InnerText.ToLower() != "center") && (field.InnerText != "2"))
                                        {
                                            return false;
                                        }
                                        result.Alignment = Alignment.Center;
                                    }
                                    continue;
                                }
                                // Receipt type works the same way: customer or 0, merchant or 1,
                                // both or 2. Other child names are ignored.
                                if (field.Name.ToLower() == "receipttype")
                                {
                                    if ((field.InnerText.ToLower() == "customer") || (field.InnerText == "0"))
                                    {
                                        result.ReceiptType = ReceiptType.Customer;
                                        continue;
                                    }
                                    if ((field.InnerText.ToLower() == "merchant") || (field.InnerText == "1"))
                                    {
                                        result.ReceiptType = ReceiptType.Merchant;
                                        continue;
                                    }
                                    if ((field.InnerText.ToLower() != "both") && (field.InnerText != "2"))
                                    {
                                        return false;
                                    }
                                    result.ReceiptType = ReceiptType.Both;
                                }
                            }
                            // 0x3e8 is 1000; the check runs after each item, so the summed item
                            // and value lengths must stay below 1000.
                            if (totalLength >= 0x3e8)
                            {
                                return false;
                            }
                            printItemResults.Add(result);
                            // 0x1f is 31 and the check follows the Add, so a list that reaches 31
                            // items fails; at most 30 items are accepted.
                            if (printItemResults.Count >= 0x1f)
                            {
                                return false;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Computes a mod-11 check digit over a digit string and returns it as a character code
        /// ('0' + digit) so callers can compare it directly with a char. Weights 2 through 7 are
        /// applied from the rightmost digit and repeat. Example "123": 3*2 + 2*3 + 1*4 = 16, 16 %
        /// 11 = 5, 11 - 5 = 6, returns '6'.
        /// </summary>
        private static int CalcCheckDigitBillId(string inp)
        {
            int weight = 2;
            int sum = 0;
            for (int i = inp.Length - 1; i >= 0; i--)
            {
                sum += (inp[i] - '0') * weight;
                weight++;
                if (weight > 7)
                {
                    weight = 2;
                }
            }
            sum %= 11;
            // Remainders 0 and 1 both give check digit 0, so the result is always a single digit
            // 0–9.
            if ((sum == 1) || (sum == 0))
            {
                sum = 0;
            }
            else
            {
                sum = 11 - sum;
            }
            return (sum + 0x30);
        }

        /// <summary>
        /// Serialises items into one string: the item count, then for each item its alignment and
        /// receipt-type enum values as integers, the item as a 3-digit length plus text, and the
        /// value the same way, or 000 when Value is null. Returns empty for a null list and null
        /// when the result exceeds 1000 characters. Example: one item "Total"/"1200" gives "1", the
        /// two enum digits, "005Total", "0041200".
        /// </summary>
        internal static string CreatePrintMessage(List<PrintItemResult> printList)
        {
            string printMessage = string.Empty;
            if (printList == null)
            {
                return string.Empty;
            }
            printMessage = printMessage + printList.Count;
            foreach (PrintItemResult result in printList)
            {
                printMessage = printMessage + ((int)result.Alignment);
                printMessage = printMessage + ((int)result.ReceiptType);
                // Pipes are replaced by spaces on the caller's objects themselves, so the passed
                // list is modified; Item must not be null.
                result.Item = result.Item.Replace('|', ' ');
                if (result.Value != null)
                {
                    result.Value = result.Value.Replace('|', ' ');
                }
                // Pads the length to three digits: a 1-digit length gets 00, a 2-digit length gets
                // 0, so 5 becomes 005 and 25 becomes 025.
                if (result.Item.Length.ToString().Length == 1)
                {
                    printMessage = printMessage + "00";
                }
                else if (result.Item.Length.ToString().Length == 2)
                {
                    printMessage = printMessage + "0";
                }
                printMessage = printMessage + result.Item.Length;
                printMessage = printMessage + result.Item;
                if (result.Value == null)
                {
                    printMessage = printMessage + "000";
                    continue;
                }
                if (result.Value.Length.ToString().Length == 1)
                {
                    printMessage = printMessage + "00";
                }
                else if (result.Value.Length.ToString().Length == 2)
                {
                    printMessage = printMessage + "0";
                }
                printMessage = printMessage + result.Value.Length;
                printMessage = printMessage + result.Value;
            }
            // The 1000-character ceiling is checked only after the whole string is built.
            if (printMessage.Length > 1000)
            {
                return null;
            }
            return printMessage;
        }

        /// <summary>
        /// DES-decrypts in ECB mode with the given 8-byte key. The output buffer is the same size
        /// as the input, so the input length should be a multiple of 8. Zero padding is not
        /// stripped, so trailing zero bytes from Encryption remain.
        /// </summary>
        public static byte[] Decryption(byte[] InputText, byte[] KeyCode)
        {
            // An all-zero IV is supplied because CreateDecryptor takes one; ECB mode does not use
            // it.
            byte[] rgbIV = new byte[8];
            DESCryptoServiceProvider provider = new DESCryptoServiceProvider
            {
                Padding = PaddingMode.Zeros,
                Mode = CipherMode.ECB
            };
            byte[] outputBuffer = new byte[InputText.Length];
            provider.CreateDecryptor(KeyCode, rgbIV).TransformBlock(InputText, 0, InputText.Length, outputBuffer, 0);
            return outputBuffer;
        }

        /// <summary>
        /// ASCII-encodes the text and DES-encrypts it in ECB mode. Zero padding rounds the output
        /// up to whole 8-byte blocks, so 10 characters give 16 bytes.
        /// </summary>
        public static byte[] Encryption(string TextInput, byte[] KeyCode)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(TextInput);
            byte[] rgbIV = new byte[8];
            DESCryptoServiceProvider provider = new DESCryptoServiceProvider
            {
                Padding = PaddingMode.Zeros,
                Mode = CipherMode.ECB
            };
            // TextInput.Length is used as the byte count; for ASCII that equals bytes.Length,
            // since each character encodes to one byte.
            return provider.CreateEncryptor(KeyCode, rgbIV).TransformFinalBlock(bytes, 0, TextInput.Length);
        }

        /// <summary>
        /// Parses a '*'-separated list of alternating keys and values into a dictionary, so
        /// "A*1*B*2" gives {A:1, B:2}. A trailing unpaired element is ignored and pairs with an
        /// empty key are skipped. A duplicate key or null input throws inside the try, and the
        /// method then returns null.
        /// </summary>
        public static Dictionary<string, string> ConvertPurchaseTypes(string purchaseTypes)
        {
            try
            {
                string[] items = purchaseTypes.Split(new char[] { '*' });
                Dictionary<string, string> dictionary = new Dictionary<string, string>();
                for (int i = 0; i < (items.Length / 2); i++)
                {
                    if (!string.IsNullOrEmpty(items[i * 2]))
                    {
                        dictionary.Add(items[i * 2], items[(i * 2) + 1]);
                    }
                }
                return dictionary;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// SHA-1 digest (20 bytes) of the UTF-8 bytes of the input.
        /// </summary>
        public static byte[] GetHash(string inputString)
        {
            return SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(inputString));
        }

        /// <summary>
        /// Formats the SHA-1 digest as 40 upper-case hex characters, two per byte.
        /// </summary>
        public static string GetHashString(string inputString)
        {
            StringBuilder builder = new StringBuilder();
            foreach (byte b in GetHash(inputString))
            {
                builder.Append(b.ToString("X2"));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Maps a response code to a user message, in Farsi when language is Farsi and in English
        /// for any other value. Null input and codes not listed fall through to Unknown Error.
        /// Codes 15, 16 and 17 return null, so callers must handle a null message.
        /// </summary>
        public static string GetResponseMessage(ResponseLanguage language, string responseCode)
        {
            if (responseCode != null)
            {
                if (!(responseCode == "00"))
                {
                    if (responseCode == "01")
                    {
                        if (language != ResponseLanguage.Farsi)
                        {
                            return "Card Swiped";
                        }
                        return "کارت کشیده شد";
                    }
                    if (responseCode == "02")
                    {
                        if (language != ResponseLanguage.Farsi)
                        {
                            return string.Format("Amount can not be less than \"{0}\"", MinimumAmount);
                        }
                        return string.Format("مبلغ تراکنش نمی تواند از \"{0}\" کوچکتر باشد", MinimumAmount);
                    }
                    // Both "3" and "03" are accepted for the no-connection case; every other code
                    // must match its exact string.
                    if ((responseCode == "3") || (responseCode == "03"))
                    {
                        if (language != ResponseLanguage.Farsi)
                        {
                            return "No Connection";
                        }
                        return "عدم ارتباط با دستگاه";
                    }
                    if (responseCode == "04")
                    {
                        if (language != ResponseLanguage.Farsi)
                        {
                            return "Invalid Data";
                        }
                        return "اطلاعات نامعتبر";
                    }
                    if (responseCode == "05")
                    {
                        if (language != ResponseLanguage.Farsi)
                        {
                            return "No Debt";
                        }
                        return "صفر ریال بدهی";
                    }
                    if (responseCode == "06")
                    {
                        if (language != ResponseLanguage.Farsi)
                        {
                            return "Error Receiving Data";
                        }
                        return "خطا در دریافت اطلاعات";
                    }
                    if (responseCode == "07")
                    {
                        if (language != ResponseLanguage.Farsi)
                        {
                            return "Access Restricted";
                        }
                        return "عدم دسترسی به این عملیات";
                    }
                    if (responseCode == "08")
                    {
                        if (language != ResponseLanguage.Farsi)
                        {
                            return "No Transaction Found";
                        }
                        return "تراکنش یافت نشد";
                    }
                    if (responseCode == "09")
                    {
                        if (language != ResponseLanguage.Farsi)
                        {
                            return "Invalid Terminal";
                        }
                        return "ترمینال نامعتبر";
                    }
                    if (responseCode == "10")
                    {
                        if (language != ResponseLanguage.Farsi)
                        {
                            return "Response Error";
                        }
                        return "خطا در پاسخ";
                    }
                    if (responseCode == "12")
                    {
                        if (language != ResponseLanguage.Farsi)
                        {
                            return "Invalid Transaction";
                        }
                        return "تراکنش نامعتبر";
                    }
                    if (responseCode == "14")
                    {
                        if (language != ResponseLanguage.Farsi)
                        {
                            return "Initialization Error";
                        }
                        return "خطا در مقداردهی";
                    }
                    // 15, 16 and 17 are the Ack, Nack and EOT response codes declared above; they
                    // skip every message below and reach the null return.
                    if (((responseCode != "15") && (responseCode != "16")) && (responseCode != "17"))
                    {
                        if (responseCode == "20")
                        {
                            if (language != ResponseLanguage.Farsi)
                            {
                                return "Invalid Response";
                            }
                            return "پاسخ نامعتبر";
                        }
                        if (responseCode == "26")
                        {
                            if (language != ResponseLanguage.Farsi)
                            {
                                return "Transaction Error";
                            }
                            return "خطا در تراکنش";
                        }
                        if (responseCode == "25")
                        {
                            if (language != ResponseLanguage.Farsi)
                            {
                                return "Transaction Not Payed";
                            }
                            return "پرداخت انجام نشده است";
                        }
                        if (responseCode == "27")
                        {
                            if (language != ResponseLanguage.Farsi)
                            {
                                return "Bill was paid already";
                            }
                            return "این قبض قبلا پرداخت شده است";
                        }
                        if (responseCode == "28")
                        {
                            if (language != ResponseLanguage.Farsi)
                            {
                                return "Not Payable";
                            }
                            return "غیرقابل پرداخت";
                        }
                        if (responseCode == "30")
                        {
                            if (language != ResponseLanguage.Farsi)
                            {
                                return "Format Error";
                            }
                            return "خطا در قالب اطلاعات";
                        }
                        if (responseCode == "33")
                        {
                            if (language != ResponseLanguage.Farsi)
                            {
                                return "Expired Card";
                            }
                            return "تاریخ انقضای کارت سپری شده است";
                        }
                        if (responseCode == "35")
                        {
                            if (language != ResponseLanguage.Farsi)
                            {
                                return "Please check printer";
                            }
                            return "لطفا پرینتر را چک نمایید";
                        }
                        if (responseCode == "38")
                        {
                            if (language != ResponseLanguage.Farsi)
                            {
                                return "Pin Try Exceeded";
                            }
                            return "تعداد دفعات ورود رمز غلط بیش از حدمجاز است";
                        }
                        if (responseCode == "51")
                        {
                            if (language != ResponseLanguage.Farsi)
                            {
                                return "Insufficient Funds";
                            }
                            return "موجودی کافی نمی باشد";
                        }
                        if (responseCode == "55")
                        {
                            if (language != ResponseLanguage.Farsi)
                            {
                                return "Incorrect Pin";
                            }
                            return "رمز کارت نا معتبر است";
                        }
                        if (responseCode == "57")
                        {
                            if (language != ResponseLanguage.Farsi)
                            {
                                return "Not Permitted By Card Holder";
                            }
                            return "انجام تراکنش مربوطه توسط دارنده ی کارت مجاز نمی باشد";
                        }
                        if (responseCode == "58")
                        {
                            if (language != ResponseLanguage.Farsi)
                            {
                                return "Not Permitted By Terminal";
                            }
                            return "انجام تراکنش مربوطه توسط پایانه ی انجام دهنده مجاز نمی باشد";
                        }
                        if (responseCode == "61")
                        {
                            if (language != ResponseLanguage.Farsi)
                            {
                                return "Pay Amount Exceeds Withdraw";
                            }
                            return "مبلغ تراکنش بیش از حد مجاز می باشد";
                        }
                        // 34, 43 and 63 share one warning message; 13 and 79, and 80, 84 and 91,
                        // are grouped the same way further down.
                        if (((responseCode == "34") || (responseCode == "43")) || (responseCode == "63"))
                        {
                            if (language != ResponseLanguage.Farsi)
                            {
                                return "Warning";
                            }
                            return "اخطار امنیتی";
                        }
                        if (responseCode == "68")
                        {
                            if (language != ResponseLanguage.Farsi)
                            {
                                return "Late Response";
                            }
                            return "عدم دریافت پاسخ در زمان مناسب";
                        }
                        if (responseCode == "69")
                        {
                            if (language != ResponseLanguage.Farsi)
                            {
                                return "Pin Try Exceeded";
                            }
                            return "تعداد دفعات ورود رمزغلط بیش از حدمجاز است";
                        }
                        if (responseCode == "71")
                        {
                            if (language != ResponseLanguage.Farsi)
                            {
                                return "Use Of Invalid Terminal";
                            }
                            return " استفاده از ترمینال نامعتبر";
                        }
                        if (responseCode == "72")
                        {
                            if (language != ResponseLanguage.Farsi)
                            {
                                return "Late Response";
                            }
                            return "عدم دریافت پاسخ در زمان مناسب از دستگاه کارتخوان";
                        }
                        if (responseCode == "73")
                        {
                            if (language != ResponseLanguage.Farsi)
                            {
                                return "Error in Accounts Number";
                            }
                            return "خطا در شماره شبای وارد شده";
                        }
                        if (responseCode == "75")
                        {
                            if (language != ResponseLanguage.Farsi)
                            {
                                return "Pin Try Exceeded";
                            }
                            return "تعداد دفعات ورود رمزغلط بیش از حدمجاز است";
                        }
                        if (responseCode == "78")
                        {
                            if (language != ResponseLanguage.Farsi)
                            {
                                return "CARD IS INACTIVE";
                            }
                            return "کارت غیرفعال می  باشد";
                        }
                        if ((responseCode == "13") || (responseCode == "79"))
                        {
                            if (language != ResponseLanguage.Farsi)
                            {
                                return "Invalid Amount";
                            }
                            return "مبلغ نامعتبر";
                        }
                        if (((responseCode == "80") || (responseCode == "84")) || (responseCode == "91"))
                        {
                            if (language != ResponseLanguage.Farsi)
                            {
                                return "Issuer Is Down";
                            }
                            return "عدم پاسخ از سوی صادرکننده ی کارت";
                        }
                        if (responseCode == "92")
                        {
                            if (language != ResponseLanguage.Farsi)
                            {
                                return "Different Amounts";
                            }
                            return "مبالغ متفاوت";
                        }
                        if (responseCode == "97")
                        {
                            if (language != ResponseLanguage.Farsi)
                            {
                                return "No Connection";
                            }
                            return "عدم ارتباط با مرکز";
                        }
                        if (responseCode == "98")
                        {
                            if (language != ResponseLanguage.Farsi)
                            {
                                return "Canceled By User";
                            }
                            return "لغو عملیات توسط کاربر";
                        }
                        if (responseCode == "99")
                        {
                            if (language != ResponseLanguage.Farsi)
                            {
                                return "POS Timeout";
                            }
                            return "عدم دریافت پاسخ در زمان مناسب در کارتخوان";
                        }
                        // Codes from 100 to 105 have three digits, so a caller that always sends
                        // two-character codes never reaches them.
                        if (responseCode == "100")
                        {
                            if (language != ResponseLanguage.Farsi)
                            {
                                return "Invalid IBAN";
                            }
                            return "شماره حساب اشتباه وارد شده است";
                        }
                        if (responseCode == "101")
                        {
                            if (language != ResponseLanguage.Farsi)
                            {
                                return "Invalid IBAN Count";
                            }
                            return "تعداد شماره حساب وارد شده بیشتر از حد مجاز است";
                        }
                        if (responseCode == "102")
                        {
                            if (language != ResponseLanguage.Farsi)
                            {
                                return "Invalid Amount";
                            }
                            return "مبلغ وارد شده اشتباه است";
                        }
                        if (responseCode == "103")
                        {
                            if (language != ResponseLanguage.Farsi)
                            {
                                return "Invalid Amount Count";
                            }
                            return "تعداد مبلغ وارد شده اشتباه است";
                        }
                        if (responseCode == "104")
                        {
                            if (language != ResponseLanguage.Farsi)
                            {
                                return "Invalid TotalAmount";
                            }
                            return "جمع مبالغ درست نمی باشد";
                        }
                        if (responseCode == "105")
                        {
                            if (language != ResponseLanguage.Farsi)
                            {
                                return "No Such Transaction";
                            }
                            return "تراکنشی یافت نشد";
                        }
                        if (responseCode == "A1")
                        {
                            if (language != ResponseLanguage.Farsi)
                            {
                                return "Invalid AccountType";
                            }
                            return "وضعیت حساب نامعتبر";
                        }
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    if (language != ResponseLanguage.Farsi)
                    {
                        return "Successful Transaction";
                    }
                    return "عملیات موفق";
                }
            }
            // Reached for a null code and for any code not matched above.
            if (language != ResponseLanguage.Farsi)
            {
                return "Unknown Error";
            }
            return "خطای نامشخص";
        }

        /// <summary>
        /// Derives the amount from a payment ID: the last five digits are dropped and the rest is
        /// multiplied by 1000. Example: "12345678" gives 123 * 1000 = "123000". An ID of five
        /// characters or fewer, or one with non-digits in the kept part, makes long.Parse throw to
        /// the caller.
        /// </summary>
        internal static string GetBillAmount(string payId)
        {
            if (
                (long.Parse(payId.Substring(0, payId.Length - 5)) * 1000).ToString() !=
                string.Empty)
            {
                return
                    (long.Parse(payId.Substring(0, payId.Length - 5)) * 1000).ToString();
            }
            return "0";
        }

        /// <summary>
        /// The bill type is the second-to-last digit of the bill ID, returned as its numeric value;
        /// the ID must have at least two characters.
        /// </summary>
        private static int GetBillTypeWithoutLanguage(string billId)
        {
            return (billId[billId.Length - 2] - '0');
        }

        /// <summary>
        /// Returns the Farsi label for the bill's type digit. The table is filled only while empty,
        /// so later calls reuse it. Digits 0 and 8 have no entry, and TryGetValue then sets
        /// billType to null, so null is returned.
        /// </summary>
        internal static string GetBillType(string billId)
        {
            if (BillTypes.Count == 0)
            {
                BillTypes.Add(1, "قبض آب");
                BillTypes.Add(2, "قبض برق");
                BillTypes.Add(3, "قبض  گاز");
                BillTypes.Add(4, "قبض  تلفن");
                BillTypes.Add(5, "قبض موبایل");
                BillTypes.Add(6, "قبض شهرداری قدیم");
                BillTypes.Add(7, "قبض  شهرداری");
                BillTypes.Add(9, "جرایم راهنمایی و رانندگی");
            }
            int billTypeWithoutLanguage = GetBillTypeWithoutLanguage(billId);
            string billType = string.Empty;
            if (BillTypes.TryGetValue(billTypeWithoutLanguage, out billType))
            {
                return billType;
            }
            return billType;
        }

        /// <summary>
        /// Checks a bill/payment ID pair with two mod-11 check digits and returns the payment ID
        /// with leading zeros removed, or empty on failure. Both IDs must be 6 to 13 characters
        /// long after trimming. Example: for payId "12364", the second-to-last digit 6 must equal
        /// the check digit of "123".
        /// </summary>
        internal static string ValidatePaymentId(string billId, string payId)
        {
            // Leading zeros are removed before the length rule and the check-digit sums, so
            // "000123456" counts as six digits.
            billId = billId.TrimStart(new char[] { '0' });
            payId = payId.TrimStart(new char[] { '0' });
            try
            {
                if ((((string.IsNullOrEmpty(billId) || (billId.Length < 6)) || (billId.Length > 13)) || string.IsNullOrEmpty(payId)) || ((payId.Length < 6) || (payId.Length > 13)))
                {
                    return string.Empty;
                }
                // The second-to-last payment digit checks the payment ID without its last two
                // digits.
                bool payCheckDigitValid = CalcCheckDigitBillId(payId.Substring(0, payId.Length - 2)) == payId[payId.Length - 2];
                // The last payment digit checks the bill ID joined with the payment ID minus its
                // last digit, which ties the payment to that bill.
                bool combinedCheckDigitValid = CalcCheckDigitBillId(billId + payId.Substring(0, payId.Length - 1)) == payId[payId.Length - 1];
                if (payCheckDigitValid && combinedCheckDigitValid)
                {
                    return payId;
                }
                return string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Log directory, resolved once: the cached value, then the LogPath app setting, then the
        /// file at MainConfigPath. If reading that file fails, the application base directory is
        /// used. Whatever is found is cached for the rest of the process.
        /// </summary>
        public static string LogPath
        {
            get
            {
                if (!string.IsNullOrEmpty(_logPath))
                {
                    return _logPath;
                }
                _logPath = ConfigurationManager.AppSettings["LogPath"];
                if (!string.IsNullOrEmpty(_logPath))
                {
                    return _logPath;
                }
                try
                {
                    string xml = File.ReadAllText(MainConfigPath);
                    XmlDocument document = new XmlDocument();
                    document.LoadXml(xml);
                    // The lookup is by position, not by key: appSettings must be the root's second
                    // child and LogPath its third entry, as in InitialConfigValue. Any other
                    // layout either throws, giving the base-directory fallback, or returns the
                    // wrong setting.
                    _logPath = document.DocumentElement.ChildNodes[1].ChildNodes[2].Attributes[1].Value;
                    return _logPath;
                }
                catch (Exception)
                {
                    _logPath = AppDomain.CurrentDomain.BaseDirectory;
                    return _logPath;
                }
            }
        }

        /// <summary>
        /// Smallest accepted transaction amount, shown in response code 02's message. It is
        /// resolved once from the MinimumAmount app setting, then from MainConfigPath, and is
        /// always at least 1. A non-numeric app setting makes int.Parse throw to the caller,
        /// because that parse is outside the try.
        /// </summary>
        public static int MinimumAmount
        {
            get
            {
                // Any cached value is at least 1, so zero means the value has not been loaded yet.
                if (_minimumAmount >= 1)
                {
                    return _minimumAmount;
                }
                string setting = ConfigurationManager.AppSettings["MinimumAmount"];
                if (!string.IsNullOrEmpty(setting))
                {
                    _minimumAmount = int.Parse(setting);
                    if (_minimumAmount < 1)
                    {
                        _minimumAmount = 1;
                    }
                    return _minimumAmount;
                }
                try
                {
                    string xml = File.ReadAllText(MainConfigPath);
                    XmlDocument document = new XmlDocument();
                    document.LoadXml(xml);
                    // Also read by position: the first entry under the second root child must be
                    // MinimumAmount, whose second attribute is its value.
                    setting = document.DocumentElement.ChildNodes[1].ChildNodes[0].Attributes[1].Value;
                    _minimumAmount = int.Parse(setting);
                    if (_minimumAmount < 1)
                    {
                        _minimumAmount = 1;
                    }
                    return _minimumAmount;
                }
                catch (Exception)
                {
                    // A missing or unreadable config file, or a non-numeric value, gives 1; this
                    // is cached, so the file is not read again.
                    _minimumAmount = 1;
                    return _minimumAmount;
                }
            }
        }
    }
}
