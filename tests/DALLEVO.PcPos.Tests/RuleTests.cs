/*
 * Covers the rules applied around a terminal call: the minimum amount and split sums, the
 * Amount_Iban format, payment id check digits and bill amounts, print line parsing and length
 * limits, and how a reply's processing and response codes become a result code. Calls go through
 * StandIn.Lan. A private Terminal whose Requests stays zero shows that a rejection happened before
 * anything was sent.
 */
using System.Collections.Generic;
using System.Linq;
using DALLEVO.PcPos.Infrastructure;
using MessageEngine;
using PosTerminal;
using Xunit;

namespace DALLEVO.PcPos.Tests
{
    /// <summary>
    /// The rules and branches that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void PurchaseAmountChecksAnswerWithoutAskingTheTerminal()
        {
            // A terminal of its own, that no earlier transaction sends to: what the call sends reaches it alone.
            Terminal terminal = new Terminal();
            int port = terminal.ListenTcp(0);
            // 999 is below Common.MinimumAmount of 1000, so the call answers 02 without sending.
            Assert.Equal("02", StandIn.Lan(port: port).PcStarterPurchase("999", null, null, null).ResponseCode);
            // The split amounts 5000 and 6000 add up to 11000, not 12000, which gives 04.
            Assert.Equal("04", StandIn.Lan(port: port).PcStarterPurchase("12000", "5000,6000", null, null).ResponseCode);
            Assert.Equal("04", StandIn.Lan(port: port).PosStarterPurchase("12000", "5000,6000", null, null, 1).ResponseCode);
            // The payment service applies the same minimum amount.
            Assert.Equal("02", StandIn.Lan(port: port).PaymentServiceSendAmount("999", null, null, null).ResponseCode);
            // Zero requests shows that none of the four calls reached the terminal.
            Assert.Equal(0, terminal.Requests);
        }

        /// <summary>
        /// Each row breaks one rule. 12000 has no comma-separated IBAN. Eleven pairs of 1 match the
        /// total of 11 yet still fail on their count. x is not a number. 5000 + 6000 = 11000 misses
        /// the total of 12000.
        /// </summary>
        [Theory]
        [InlineData("12000", 12000, "100")]
        [InlineData("1,A;1,B;1,C;1,D;1,E;1,F;1,G;1,H;1,I;1,J;1,K", 11, "101")]
        [InlineData("x,IR01", 12000, "102")]
        [InlineData("5000,IR01;6000,IR02", 12000, "104")]
        public void MalformedAmountIbanAnswersWithItsCode(string amountIban, long total, string code)
        {
            PcPosFactory factory = StandIn.Lan();
            // Purchases started from the PC and from the POS apply the same check and give the
            // same code. The second call reconnects the same factory.
            Assert.Equal(code, factory.PcStarterPurchase("12000", null, null, null, Amount_Iban: amountIban, totalAmount: total).ResponseCode);
            Assert.Equal(code, StandIn.Lan(factory: factory).PosStarterPurchase("12000", null, null, null, 1, Amount_Iban: amountIban, totalAmount: total).ResponseCode);
        }

        [Fact]
        public void PaymentIdsAreCheckedByTheirCheckDigits()
        {
            PcPosFactory factory = StandIn.Lan();
            IPosResult bill = factory.GetGenerateBill();
            Assert.Equal(bill.PayId, Common.ValidatePaymentId(bill.BillId, bill.PayId));
            // Raises the last digit by one modulo 10, so a final 9 becomes 0, and the id differs
            // from the valid one only in its check digit.
            string wrongDigit = bill.PayId[..^1] + (char)('0' + (bill.PayId[^1] - '0' + 1) % 10);
            Assert.Equal(string.Empty, Common.ValidatePaymentId(bill.BillId, wrongDigit));
            // A valid pay id paired with another bill id also fails, so the check ties the two ids
            // together. ValidatePaymentId returns the pay id on success and an empty string on
            // failure.
            Assert.Equal(string.Empty, Common.ValidatePaymentId("12345", bill.PayId));

            IPosResult properties = factory.GetBillProperties(bill.BillId, bill.PayId);
            Assert.Equal("قبض  گاز", properties.BillType);
            // The amount is the pay id without its last five digits, times 1000. A pay id of
            // 1234567 would give 12 * 1000 = 12000.
            Assert.Equal((int.Parse(bill.PayId[..^5]) * 1000).ToString(), properties.BillAmount);
            Assert.Equal("04", factory.GetBillProperties(bill.BillId, wrongDigit).ResponseCode);
            // A bill of three billion rials: the amount part of the payment id times 1000 passes int.
            string large = Enumerable.Range(0, 100).Select(i => "3000000000" + i.ToString("00")).First(p => Common.ValidatePaymentId(bill.BillId, p) == p);
            Assert.Equal("3000000000", factory.GetBillProperties(bill.BillId, large).BillAmount);
        }

        [Fact]
        public void PrintLinesAreReadFromXmlWithinTheirLimits()
        {
            List<PrintItemResult> items;
            // Lower-case tags and values are accepted here. Each text is written after its
            // three-digit length, 004 for Shop and 002 for Ok.
            Assert.True(Common.ConvertXmlToPrintResult("<a><i><item>Shop</item><value>Ok</value><alignment>center</alignment><receipttype>1</receipttype></i></a>", out items));
            Assert.Equal("121004Shop002Ok", Common.CreatePrintMessage(items));
            // A 26-character item fails, while the 25-character texts in tooLong pass on their
            // own.
            Assert.False(Common.ConvertXmlToPrintResult("<a><i><item>" + new string('x', 26) + "</item></i></a>", out items));
            // An alignment outside the enum fails.
            Assert.False(Common.ConvertXmlToPrintResult("<a><i><alignment>diagonal</alignment></i></a>", out items));
            // 31 items are too many.
            Assert.False(Common.ConvertXmlToPrintResult("<a>" + string.Concat(Enumerable.Repeat("<i><item>x</item></i>", 31)) + "</a>", out items));
            // Unclosed XML returns false instead of throwing.
            Assert.False(Common.ConvertXmlToPrintResult("<a><i>", out items));
            // Each item keeps within its own limits, but twenty of them together are too long, so
            // CreatePrintMessage returns null.
            List<PrintItemResult> tooLong = Enumerable.Range(0, 20).Select(i => new PrintItemResult(new string('x', 25), new string('y', 25), Alignment.Left, ReceiptType.Customer)).ToList();
            Assert.Null(Common.CreatePrintMessage(tooLong));
        }

        /// <summary>
        /// When field 39 is present its code passes through, 98 and 08 here. Without field 39,
        /// processing code 000002 gives 68 and 000005 gives 72, the codes TimeOuts sees for a late
        /// answer and no answer. Without field 3 the result is 20 even though field 39 holds 00.
        /// </summary>
        [Theory]
        [InlineData("000003", "98", "98")]
        [InlineData("000002", null, "68")]
        [InlineData("000005", null, "72")]
        [InlineData("395001", "08", "08")]
        [InlineData(null, "00", "20")]
        public void TerminalAnswersAreSortedIntoTheirResultCodes(string processingCode, string responseCode, string expected)
        {
            PcPosMsg msg = new PcPosMsg(Common.ALDEFENMti);
            // Fields are set only when the row supplies them, so null leaves the field absent
            // rather than empty.
            if (processingCode != null)
            {
                msg.set(new ISOField(3, processingCode));
            }
            if (responseCode != null)
            {
                msg.set(new ISOField(39, responseCode));
            }
            Assert.Equal(expected, new HypercomPackager().ConvertValidatedPosResult(msg, ResponseLanguage.English).ResponseCode);
        }
    }
}
