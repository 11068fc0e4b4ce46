using DALLEVO.PcPos.Infrastructure;
using System;

namespace DALLEVO.PcPos.BaseClasses
{
    /// <summary>
    /// رابط کاربری وظایف مرجع خرید که برای تعامل با کلاینت و دیگر موارد است
    /// </summary>
    [System.Runtime.InteropServices.Guid("A17EF783-06CC-44CD-A41B-9634482F5D37")]
    [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
    public interface IPcPosFactory
    {
        /// <summary>
        /// سازماندهی IP و پورت اینترنتی دزگاه پول الکترونیک و تهیه نقشه ارتباط
        /// </summary>
        /// <param name="ip">آدرس آی پی و پورت اینترنتی دستگاه پول الکترونیک</param>
        /// <returns>نتیجه موفقیت آمیز یا ناموفق بودن عملیات</returns>
        bool SetLan(string ip);

        /// <summary>
        /// سازماندهی پورت سریال دستگاه پول الکترونیک و تهیه نقشه ارتباط
        /// </summary>
        /// <param name="comPort">نام پورت سریال دستگاه پول الکترونیک</param>
        /// <returns>نتیجه موفقیت آمیز یا ناموفق بودن عملیات</returns>
        bool SetCom(string comPort);

        /// <summary>
        /// تنظیم پارامتر مورد نظر قبل از عملیات مورد نظر 
        /// </summary>
        /// <param name="language">زبان انتخابی دستگاه پول الکترونیک</param>
        /// <param name="timeout">زمان موردنظر برای انتظار جهت خواندن داده ها</param>
        /// <param name="asyncType">نوع عملیات همزمان</param>
        void Initialization(ResponseLanguage language, int timeout, AsyncType asyncType);

        /// <summary>
        /// تابع آزاد سازی منابع در حافظه اصلی
        /// </summary>
        void Dispose();


        /// <summary>
        /// درخواست خرید پرداخت قبض های شهری
        /// </summary>
        /// <returns>شی حتیجه عملیات</returns>
        IPosResult BillRequest();

        /// <summary>
        /// پرداخت قبض های شهری
        /// </summary>
        /// <param name="billId">شماره قبض</param>
        /// <param name="paymentId">شماره پرداخت</param>
        IPosResult BillPayment(string billId, string paymentId, string additionalData, string referenceData);

        /// <summary>
        /// درخواست خرید خدمات پرداخت قبض های شهری و پرداخت های استانی
        /// </summary>
        /// <returns>شی حتیجه عملیات</returns>
        IPosResult PaymentServiceRequest();

        /// <summary>
        /// اطلاعات پرداخت مبلغ قبض
        /// </summary>
        /// <param name="mainAmount">مبلغ اصلی</param>
        /// <param name="amounts">مبالغ زائد</param>
        IPosResult PaymentServiceSendAmount(string mainAmount,string amounts, string additionalData, string referenceData);

        /// <summary>
        /// اطلاعات فاکتور تامین اجتماع، پایانه پرداخت مبلغ قبض 
        /// </summary>
        /// <param name="InputData">متن ورودی که با استفاده از بارکد و سایر روش هایی بدست آمده و باید ارسال شود</param>
        IPosResult PaymentServiceSendData(string InputData, string additionalData, string referenceData, string ReservedData);

        /// <summary>
        /// درخواست خرید شارژ تلفن همراه همراه اول
        /// </summary>
        /// <returns>شی حتیجه عملیات</returns>
        IPosResult MCIBillRequest();

        /// <summary>
        /// استعلام قبض های همراه اول
        /// </summary>
        /// <param name="mciNumber">شماره تلفن همراه</param>
        /// <param name="mciBillType">نوع قبض</param>
        IPosResult MCIBillInquery(string mciNumber, PhoneBillType mciBillType);

        /// <summary>
        /// پرداخت قبض های همراه اول
        /// </summary>
        /// <param name="mciNumber">شماره تلفن همراه</param>
        /// <param name="mciBillType">نوع قبض</param>
        IPosResult MCIBillPayment(string mciNumber, PhoneBillType mciBillType , string additionalData, string referenceData);

        /// <summary>
        /// درخواست خرید شارژ تلفن همراه رایتل
        /// </summary>
        /// <returns>شی حتیجه عملیات</returns>
        IPosResult TCIBillRequest();

        /// <summary>
        /// استعلام قبض های رایتل
        /// </summary>
        /// <param name="phoneNumber">شماره تلفن</param>
        /// <param name="phoneBillType">نوع قبض</param>
        IPosResult TCIBillInquery(string phoneNumber, PhoneBillType phoneBillType);

        /// <summary>
        /// پرداخت قبض های رایتل
        /// </summary>
        /// <param name="phoneNumber">شماره تلفن</param>
        /// <param name="phoneBillType">نوع قبض</param>
        IPosResult TCIBillPayment(string phoneNumber,PhoneBillType phoneBillType, string additionalData, string referenceData);

        /// <summary>
        /// شارژ تلفن همراه توسط خرید دستگاه پول الکترونیک
        /// </summary>
        /// <param name="mobileNumber">شماره تلفن همراه قابل قبول</param>
        /// <param name="additionalData">کد ملی استعلام گیرنده</param>
        /// <param name="referenceData">شماره موبایل تراکنش خنثی گرنده</param>
        IPosResult TopupCharge(string mobileNumber,  string additionalData, string referenceData);

        /// <summary>
        /// شارژ تلفن همراه توسط خرید پین شارژ اعتباری
        /// </summary>
        /// <param name="additionalData">شماره موبایل برای ارسال پیام موفقیت آمیز بودن تراکنش</param>
        /// <param name="referenceData">شماره موبایل تراکنش خنثی گرنده</param>
        IPosResult PinCharge(string additionalData, string referenceData);

        /// <summary>
        /// خرید و دریافت لیست انواع تراکنش قابل قبول 
        /// </summary>
        /// <param name="mainAmount">مبلغ اصلی</param>
        /// <param name="amounts">مبالغ زائد</param>
        /// <param name="additionalData">داده کمکی</param>
        /// <param name="referenceData">مشخصات مرجع برای گزارشگیری</param>
        /// <param name="ValidTerminalID">شناسه پایانه مجازی برای ثبت در فرمت های خاص</param>
        /// <param name="ReserveFlag">برای ایرنشان وضعیت رزور مبلغ</param>
        /// <param name="totalAmount">مبلغ کل عملیات</param>
        /// <param name="PurchaseID">شماره خرید داخلی شما</param>
        /// <param name="ReserveData">مقدار رزور شده بلغ</param>
        /// <param name="Amount_Iban">مشخصات شبا و مبلغ واریزی ویژه سامانه تامین اجتماعی</param>
        IPosResult PcStarterPurchase(string mainAmount, string amounts, string additionalData, string referenceData, string ValidTerminalID = null, string PurchaseID = null,string ReserveData = null,int ReserveFlag = -1, string Amount_Iban = null,long totalAmount = -1);

        /// <summary>
        /// خرید و دریافت لیست انواع تراکنش قابل قبول 
        /// </summary>
        /// <param name="mainAmount">مبلغ اصلی</param>
        /// <param name="amounts">مبالغ زائد</param>
        /// <param name="additionalData">داده کمکی</param>
        /// <param name="referenceData">مشخصات مرجع برای گزارشگیری</param>
        /// <param name="QRCode">داده خوانده شده از بارکد</param>
        /// <param name="ValidTerminalID">شناسه پایانه مجازی برای ثبت در فرمت های خاص</param>
        /// <param name="PurchaseID">شماره خرید داخلی شما</param>
        IPosResult PcStarterPurchase_QR(string mainAmount, string amounts, string additionalData, string referenceData, string QRCode, string ValidTerminalID = null, string PurchaseID = null);

        /// <summary>
        /// خرید از پایانه های تخصصی و دریافت لیستی از انوع تراکنش های موفق و نا موفق
        /// </summary>
        /// <param name="mainAmount">مبلغ اصلی</param>
        /// <param name="amounts">مبالغ زائد</param>
        /// <param name="ValidTerminalID">شماره درگاه مجازی برای ثبت رسید های تخصصی</param>
        /// <param name="additionalData">داده کمکی</param>
        /// <param name="referenceData">مشخصات مرجع تراکنش</param>
        /// <param name="purchaseType">نوع تراکنش</param>
        /// <param name="ReserveFlag">نوع رزور مبلغ که برای بانک ارسال میشود</param>
        /// <param name="totalAmount">مبلغ کل تراکنش</param>
        /// <param name="PurchaseID">شماره خرید داخلی شما</param>
        /// <param name="ReserveData">مقدار رزور شده بلغ</param>
        /// <param name="Amount_Iban">مشخصات شبا و مبلغ واریزی ویژه سامانه تامین اجتماعی</param>
        IPosResult PosStarterPurchase(string mainAmount, string amounts, string additionalData, string referenceData,int purchaseType, string ValidTerminalID = null, string PurchaseID = null, string ReserveData = null, int ReserveFlag = -1, string Amount_Iban = null, long totalAmount = -1);

        /// <summary>
        /// خرید از پایانه های تخصصی و دریافت لیستی از انوع تراکنش های موفق و نا موفق
        /// </summary>
        /// <param name="mainAmount">مبلغ اصلی</param>
        /// <param name="amounts">مبالغ زائد</param>
        /// <param name="ValidTerminalID">شماره درگاه مجازی برای ثبت رسید های تخصصی</param>
        /// <param name="additionalData">داده کمکی</param>
        /// <param name="referenceData">مشخصات مرجع تراکنش</param>
        /// <param name="purchaseType">نوع تراکنش</param>
        /// <param name="QRCode">داده خوانده شده از بارکد</param>
        /// <param name="PurchaseID">شماره خرید داخلی شما</param>
        IPosResult PosStarterPurchase_QR(string mainAmount, string amounts, string additionalData, string referenceData,int purchaseType, string QRCode, string ValidTerminalID = null, string PurchaseID = null);



        /// <summary>
        /// خرید و دریافت لیست انواع تراکنش قابل قبول 
        /// </summary>
        IPosResult PosStarterPurchaseInit();

        /// <summary>
        /// خرید و دریافت تراکنش قرارداد فارا قابل قبول 
        /// </summary>
        IPosResult PosStarterPurchaseInitFara();



        /// <summary>
        /// خرید از درگاه QR-724
        /// </summary>
        /// <param name="QRID">شماره تراکنش تولید شده توسط پوزستارتر</param>
        IPosResult PosStarterQR724Purchase(string QRID);

        /// <summary>
        /// مرحله دریافت مبلغ کل برای پرداخت در درگاه
        /// </summary>
        /// <param name="QRAmount">مبلغ کل تراکنش اصلی شامل مبالغ فنی و مبالغ زائد</param>
        IPosResult PosStarterQRPurchaseInit(string QRAmount);

        /// <summary>
        /// مرحله دریافت شماره تراکنش تولید شده توسط پوزستارتر در درگاه تراکنش و دریافت و ریدابت شماره تراکنش در بانک
        /// </summary>
        /// <param name="QRID">شماره تراکنش تولید شده توسط پوزستارتر</param>
        IPosResult PosStarterQRInqueryInit(string QRID);



        /// <summary>
        /// انجام استعلام وضعیت تراکنش قبلی ناموفق شده پایانه
        /// </summary>
        /// <param name="rrnBuff">شماره پرداخت استعلام</param>
        /// <returns>شی حتیجه عملیات</returns>
        IPosResult Inquiry(string rrnBuff);


        /// <summary>
        /// موجودی کارت
        /// </summary>
        IPosResult Balance();

        /// <summary>
        /// دریافت آخرین خرید موفق برای چاپ مجدد
        /// </summary>
        IPosResult PrintLastReciept();

        
        
        /// <summary>
        /// دریافت و بررسی صحت اطلاعات بارکد
        /// </summary>
        /// <param name="QRCode">داده خوانده شده از بارکد</param>
        /// <returns>شی حتیجه عملیات</returns>
        IPosResult PcStarterInquery_QR(string QRCode);

        /// <summary>
        /// دریافت آماده شدن پاسخ عملیات جاری
        /// </summary>
        /// <returns>درصد پیشرفت درخواست پاسخ دریافت شونده از پایانه</returns>
        int IsDataRecieved();


        /// <summary>
        /// تابع انتظار برای بازگشتن نتایج جداگانه دریافت شده از پایانه و انجام عملیات مورد نظر قبل از کنترل رمز فعالیت و خاتمه عمل
        /// </summary>
        IPosResult PosWaitForResult();


        /// <summary>
        /// دریافت شماره پایانه
        /// </summary>
        IPosResult TerminalID();

        /// <summary>
        /// آزمایش ارتباط با پایانه
        /// </summary>
        IPosResult ConnectionTest();

        /// <summary>
        /// دریافت نتیجه عملیات جاری
        /// </summary>
        /// <returns>شی حتیجه عملیات</returns>
        IPosResult getResult();

        /// <summary>
        /// رویداد دریافت پاسخ عملیات جاری به صورت همزمان از دستگاه پول الکترونیک
        /// </summary>
        event ALDEFENPosResultReceivedDelegate PosResultReceived;

        /// <summary>
        /// رویداد دریافت دیتای کارت از کارتخوان
        /// </summary>
        event ALDEFENCardSwipedDelegate CardSwiped;


        /// <summary>
        /// The optional arguments default to null, so a caller passes only the date, serial, PIN or
        /// time filters that the chosen ReportFilterType needs. COM callers that cannot omit
        /// arguments must still pass all eight.
        /// </summary>
        IPosResult GetReport(ReportAction reportAction, ReportFilterType reportFilterType,
            string reportFromDate = null, string reportToDate = null,
            string serialId = null, string terminalPin = null, string fromTime = null, string toTime = null);

        /// <summary>
        /// Both arguments are single strings, so several bills must be packed into each one. The
        /// same count of bill ids and payment ids is assumed to pair them up.
        /// </summary>
        IPosResult GetBillProperties(string billIds, string paymentIds);

        /// <summary>
        /// Takes no input and returns the operation list through the shared result object, not a
        /// dedicated type.
        /// </summary>
        IPosResult GetAuthorizedOperations();

        /// <summary>
        /// Takes no input. Whatever bill data it produces comes back in the shared result object.
        /// </summary>
        IPosResult GetGenerateBill();

        /// <summary>
        /// The only member that returns a TransactionType directly rather than through IPosResult.
        /// </summary>
        TransactionType GetTransactionType();
    }
}
