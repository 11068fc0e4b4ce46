namespace MessageEngine.ISOFields
{
    /// <summary>
    /// As IFB_LLCHAR, with three BCD digits of length in two bytes.
    /// </summary>
    public class IFB_LLLCHAR : IFB_LLCHAR
    {
        public IFB_LLLCHAR(int len, string description) : base(len, description)
        {
            prefixDigits = 3;
        }
    }
}
