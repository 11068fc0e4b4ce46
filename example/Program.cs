// Does what a point-of-sale host does with the COM class: a purchase of the amount given.
// Usage: Example lan IP AMOUNT | Example com PORT AMOUNT
using System;
using DALLEVO.PcPos;
using DALLEVO.PcPos.Infrastructure;

internal static class Program
{
    private static void Main(string[] args)
    {
        PcPosFactory factory = new PcPosFactory();
        if (args[0] == "com")
        {
            factory.SetCom(args[1]);
        }
        else
        {
            factory.SetLan(args[1]);
        }
        factory.Initialization(ResponseLanguage.English, 30000, AsyncType.Sync);
        IPosResult result = factory.PcStarterPurchase(args[2], null, null, null);
        Console.WriteLine("ResponseCode: " + result.ResponseCode + " (" + result.ResponseDescription + ")");
        Console.WriteLine("RRN: " + result.RRN + ", Trace: " + result.TraceNumber + ", Serial: " + result.SerialId);
        Console.WriteLine("TerminalId: " + result.TerminalId + ", Card: " + result.CardNumberMask + ", Amount: " + result.ReqAmount);
    }
}
