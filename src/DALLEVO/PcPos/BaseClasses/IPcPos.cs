using DALLEVO.PcPos.Infrastructure;
using System;

namespace DALLEVO.PcPos.BaseClasses
{
    /// <summary>
    /// رابط وظایفی که باید کلاس های مورد تایید برای ارتباط با درگاه پرداخت پیاده سازی کنند
    /// </summary>
    [System.Runtime.InteropServices.Guid("AC494C21-EA8C-454C-9734-EBFDBC3C33E6")]
    [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
    interface IPcPos
    {
        /// <summary>
        /// Returns the concrete PosResult rather than IPosResult, so callers of this internal
        /// contract get the class type directly.
        /// </summary>
        PosResult getResult();

        /// <summary>
        /// Same parameters and order as the factory's Initialization, so one implementation can
        /// serve both interfaces.
        /// </summary>
        void Initialization(ResponseLanguage language, int timeout, AsyncType asyncType);

        /// <summary>
        /// An int rather than a bool, so it can report progress as well as completion.
        /// </summary>
        int IsDataRecieved();
    }
}
