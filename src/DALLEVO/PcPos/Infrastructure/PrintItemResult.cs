/*
 * Describes one printed receipt line: a label, its value, its alignment and which receipt it
 * belongs to. The parameterless constructor leaves all four unset.
 */
using DALLEVO.PcPos.Infrastructure;

namespace DALLEVO.PcPos.Infrastructure
{
    public class PrintItemResult : IPrintItemResult
    {
        public string Item { get; set; }
        public string Value { get; set; }
        public Alignment Alignment { get; set; }
        public ReceiptType ReceiptType { get; set; }

        public PrintItemResult(string item,string value,Alignment alignment,ReceiptType receiptType)
        {
            Item = item;
            Value = value;
            Alignment = alignment;
            ReceiptType = receiptType;
        }

        public PrintItemResult()
        {
        }
    }
}
