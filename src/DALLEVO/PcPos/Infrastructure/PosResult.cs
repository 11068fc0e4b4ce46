/*
 * Holds the outcome of one point-of-sale operation as a plain mutable record. Boolean flags mark
 * which kind of operation the result belongs to. String properties carry amounts, card
 * identifiers, bill, charge and report data as raw text, and nothing here parses or validates
 * them. The constructor gives each instance a fresh identifier and its creation time, and every
 * other member keeps its default until set.
 */
using System;
using System.Collections.Generic;

namespace DALLEVO.PcPos.Infrastructure
{
    public class PosResult : IPosResult
    {
        /// <summary>
        /// Each flag is independent: the class does not stop several from being true at once, and
        /// does not require any of them to be set.
        /// </summary>
        public bool IsPurchaseValidOperation { get; set; }
        public bool IsBillValidOperation { get; set; }
        public bool IsMCIBillValidOperation { get; set; }
        public bool IsTopupChargeValidOperation { get; set; }
        public bool IsPinChargeValidOperation { get; set; }
        public bool IsGetReportValidOperation { get; set; }
        public bool IsBalanceValidOperation { get; set; }
        public bool IsTCIBillValidOperation { get; set; }
        public bool IsPaymentServiceOperation { get; set; }
        public bool IsQROperation { get; set; }

        public Guid Id { get; set; }
        public string ResponseCode { get; set; }
        public string ResponseDescription { get; set; }
        /// <summary>
        /// Amounts are kept as strings, so the caller must parse them before doing arithmetic or
        /// comparisons. An unset amount is null rather than zero.
        /// </summary>
        public string ReqAmount { get; set; }
        public string PaidAmount { get; set; }
        public string AffectiveAmount { get; set; }
        public string SettelAmount { get; set; }
        public string TraceNumber { get; set; }
        public string RRN { get; set; }
        public string SerialId { get; set; }
        public string TxnDate { get; set; }
        public string CardNumberMask { get; set; }
        public string CardNumberHash_Sha1 { get; set; }
        public string CardNumberHash_Sha2 { get; set; }
        public string CardNumberPlain { get; set; }
        public string TerminalId { get; set; }
        public DateTime CreatedDateTime { get; set; }
        public string BillType { get; set; }
        public string BillAmount { get; set; }
        public string BillId { get; set; }
        public string PayId { get; set; }
        public string ChargeSerial { get; set; }
        public string ChargePin { get; set; }
        public string ChargeEmergencyNumber { get; set; }
        /// <summary>
        /// Both collections start as null, not empty, because the constructor does not create them.
        /// </summary>
        public List<string> ReportList { get; set; }
        public string ReportXml { get; set; }
        public string POS_Version { get; set; }
        public Dictionary<string, string> PurchaseTypesDictionary { get; set; }
        public string PurchaseTypes { get; set; }
        public string QRIDText { get; set; }
        public string ResponseDescriptionFromPos { get; set; }
        public string ENC_NationalCode { get; set; }
        public string ShowListFromPos { get; set; }
        public string OrginalAmount { get; set; }
        public string SubsidiseAmount { get; set; }
        public string ReservedAmount1 { get; set; }
        public string ReservedAmount2 { get; set; }
        public string ReservedAmount3 { get; set; }
        public string ReservedAmount4 { get; set; }
        public string ReservedAmount5 { get; set; }
        public string ReservedAmount6 { get; set; }
        public string ReservedAmount7 { get; set; }
        public string ReservedAmount8 { get; set; }

        /// <summary>
        /// CreatedDateTime is local time, not UTC, and is taken when the object is built, which may
        /// differ from when the operation ran.
        /// </summary>
        public PosResult()
        {
            Id = Guid.NewGuid();
            CreatedDateTime = DateTime.Now;
        }
    }
}
