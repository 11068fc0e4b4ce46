using System;

namespace DALLEVO.PcPos.Infrastructure
{
    /// <summary>
    /// اینترفیس عتیجه عملیات چاپ
    /// </summary>
    [System.Runtime.InteropServices.Guid("2AF53F10-78BF-44B8-B4FD-06E3084199F3")]
    [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
    public interface IPrintItemResult
    {
        /// <summary>
        /// آیتم چاپی که نام آن داده می شود
        /// </summary>
        string Item { get; set; }

        /// <summary>
        /// مقدار متنی که باید چاپ شود
        /// </summary>
        string Value { get; set; }

        /// <summary>
        /// نوع رسید شامل رسید فروشگاهی و کارت زن و دستخودی که در پایکانت استفاده می شود
        /// </summary>
        ReceiptType ReceiptType { get; set; }
        /// <summary>
        /// Sets how the Value text is placed on the printed line, separate from which receipt it
        /// belongs to.
        /// </summary>
        Alignment Alignment { get; set; }
    }
}
