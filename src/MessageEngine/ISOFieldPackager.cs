namespace MessageEngine
{
    /// <summary>
    /// Packs one field of a message to bytes and reads it back. pad puts the padding on the left.
    /// </summary>
    public abstract class ISOFieldPackager
    {
        protected int length;
        protected string description;
        protected bool pad;

        protected ISOFieldPackager(int len, string description, bool pad)
        {
            length = len;
            this.description = description;
            this.pad = pad;
        }

        public string getDescription()
        {
            return description;
        }

        public abstract byte[] pack(ISOComponent c);

        /// <summary>
        /// Reads the field that starts at offset and moves offset past it.
        /// </summary>
        public abstract ISOComponent unpack(int fldno, byte[] b, ref int offset);

        protected void checkLength(int len)
        {
            if (len > length)
            {
                throw new System.ArgumentException(description + ": " + len + " is longer than " + length);
            }
        }
    }
}
