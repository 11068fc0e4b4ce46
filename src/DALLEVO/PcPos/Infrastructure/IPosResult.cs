using System;
using System.Collections.Generic;

namespace DALLEVO.PcPos.Infrastructure
{
    /// <summary>
    /// رابط عتیجه عملیات انجام شده بین کلاس واسط و کلاس کاربر
    /// </summary>
    [System.Runtime.InteropServices.Guid("82F970D9-16E6-47C9-9C02-11D40A8A95A5")]
    [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
    public interface IPosResult
    {
        /// <summary>
        /// شماره مرجع عملیات
        /// </summary>
        string RRN { get; set;}
        /// <summary>
        /// شماره ترمینال دریافت شده از بانک
        /// </summary>
        string TerminalId { get; set; }
        /// <summary>
        /// شماره مرجع سیستم انجام عملیات
        /// </summary>
        string TraceNumber { get; set;}
        /// <summary>
        /// شماره کارت به صورت کامل
        /// </summary>
        string CardNumberPlain { get; set; }
       
        /// <summary>
        /// شماره کارت به صورت ماسک دار
        /// </summary>
        string CardNumberMask { get; set; }
        /// <summary>
        /// شماره کارت به صورت حاصل از الگوریتم شا1
        /// </summary>
        string CardNumberHash_Sha1 { get; set; }
        /// <summary>
        /// شماره کارت به صورت حاصل از الگوریتم شا2
        /// </summary>
        string CardNumberHash_Sha2 { get; set; }

        /// <summary>
        /// شماره سریال درگاه ثبت شده در دستگاه پول الکترونیکی
        /// </summary>
        string SerialId { get; set; }
        
        /// <summary>
        /// تاریخ دستگاه پول الکترونیکی در زمان زدن تراکنش
        /// </summary>
        string TxnDate { get; set; }

        /// <summary>
        /// کد پاسخ تراکنش
        /// </summary>
        string ResponseCode { get; set; }

        /// <summary>
        /// توضیح پاسخ تراکنش
        /// </summary>
        string ResponseDescription { get; set; }

        /// <summary>
        /// توضیح پاسخ تراکنش دریافت شده از پایانه پول الکترونیکی
        /// </summary>
        string ResponseDescriptionFromPos { get; set; }
        
        /// <summary>
        /// مبلغ خرید
        /// </summary>
        string ReqAmount { get; set; }

        /// <summary>
        /// شواهد محصول و خدمات
        /// </summary>
        string PayId { get; set; }
        
        /// <summary>
        /// شماره ی حساب
        /// </summary>
        string BillId{ get; set; }
        
        /// <summary>
        /// نوع خدمات پرداختی
        /// </summary>
        string BillType { get; set; }

        /// <summary>
        /// Carries the transaction id for the QR flow, as text, so it can be passed back as the
        /// QRID argument of the QR purchase and inquiry calls.
        /// </summary>
        string QRIDText { get; set; }

        /// <summary>
        /// Raw text form of the purchase types. PurchaseTypesDictionary holds the same data keyed
        /// by string.
        /// </summary>
        string PurchaseTypes { get; set; }

        /// <summary>
        /// A generic Dictionary is not a COM-visible type, so IDispatch callers should expect to
        /// read PurchaseTypes instead.
        /// </summary>
        Dictionary<string, string> PurchaseTypesDictionary { get; set; }
        /// <summary>
        /// توصیف رقم آخر برای محاسبه هش شماره کارت که یکتا نیست 
        /// </summary>
        string ENC_NationalCode { get; set; }

        /// <summary>
        /// Charge PIN results are split into serial, PIN and emergency number so each can be
        /// printed or stored on its own.
        /// </summary>
        string ChargeSerial { get; set; }

        string ChargePin { get; set; }

        string ChargeEmergencyNumber { get; set; }

        /// <summary>
        /// Text of the list shown on the terminal, kept as a string rather than parsed.
        /// </summary>
        string ShowListFromPos { get; set; }

        /// <summary>
        /// The eight reserved amount slots are plain strings with no fixed meaning in this
        /// contract, so each operation decides what it puts in them.
        /// </summary>
        string ReservedAmount1 { get; set; }
        string ReservedAmount2 { get; set; }

        string ReservedAmount3 { get; set; }

        string ReservedAmount4 { get; set; }

        string ReservedAmount5 { get; set; }

        string ReservedAmount6 { get; set; }
        string ReservedAmount7 { get; set; }

        string ReservedAmount8 { get; set; }




        /// <summary>
        /// The only DateTime member. TxnDate stays a string in the terminal's own format, so the
        /// two need not agree.
        /// </summary>
        DateTime CreatedDateTime { get; set; }

        /// <summary>
        /// موجودی حساب کارت
        /// </summary>
        string AffectiveAmount { get; set; }

        /// <summary>
        /// موجودی ابتدایی قبل از موجودی
        /// </summary>
        string OrginalAmount { get; set; }

        /// <summary>
        /// Version text reported by the terminal, useful when results differ between terminal
        /// builds.
        /// </summary>
        string POS_Version { get; set; }

        /// <summary>
        /// Settlement, subsidy, paid and bill amounts are strings like every other amount here, so
        /// callers must parse them and handle an empty value.
        /// </summary>
        string SettelAmount { get; set; }
        string SubsidiseAmount { get; set; }

        string PaidAmount { get; set; }

        string BillAmount { get; set; }
        /// <summary>
        /// Report output arrives as XML text here and as separate values in ReportList; which one
        /// is filled depends on the report call.
        /// </summary>
        string ReportXml { get; set; }
     
        /// <summary>
        /// لیست مقادیر بازگشتی از پایانه
        /// </summary>
        List<string> ReportList { get; set; }


        /// <summary>
        /// آیا فقط بدنبال عملیات موجودی بوده ایم
        /// </summary>
        bool IsBalanceValidOperation { get; set; }

        /// <summary>
        /// آیا فقط بدنبال عملیات خرید بوده ایم
        /// </summary>
        bool IsPurchaseValidOperation { get; set; }

        /// <summary>
        /// Each Is...Operation flag records which request produced this result, so a handler shared
        /// by several operations can tell them apart. Normally only the flag for the current
        /// request is expected to be set.
        /// </summary>
        bool IsPinChargeValidOperation { get; set; }

        bool IsBillValidOperation { get; set; }
        bool IsPaymentServiceOperation { get; set; }

        bool IsMCIBillValidOperation { get; set; }

        bool IsTCIBillValidOperation { get; set; }

        bool IsGetReportValidOperation { get; set; }
        bool IsTopupChargeValidOperation { get; set; }

        bool IsQROperation { get; set; }

        /// <summary>
        /// Identifies one result instance, so results raised through events can be matched to the
        /// call that started them.
        /// </summary>
        System.Guid Id { get; set; }
        /// <summary>
        /// Redeclared so that ToString is exposed through IDispatch to COM clients.
        /// </summary>
        string ToString();
    }
}
