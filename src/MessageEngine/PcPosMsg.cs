namespace MessageEngine
{
    using System.Collections.Generic;
    using System.Linq;
    using DALLEVO.PcPos.Infrastructure;

    /// <summary>
    /// An ISO 8583 message: its MTI (field 0), its fields by number, a header and the packager
    /// that turns it into bytes.
    /// </summary>
    public class PcPosMsg : ISOComponent
    {
        private readonly SortedDictionary<int, ISOComponent> fields = new SortedDictionary<int, ISOComponent>();
        private byte[] header = new byte[0];
        private ISOPackager packager;

        public PcPosMsg()
        {
        }

        public PcPosMsg(string mti)
        {
            set(new ISOField(0, mti));
        }

        public override object getValue()
        {
            return this;
        }

        public string getMTI()
        {
            return getString(0);
        }

        public void set(ISOComponent c)
        {
            fields[c.getKey()] = c;
        }

        public void unset(int fldno)
        {
            fields.Remove(fldno);
        }

        public bool hasField(int fldno)
        {
            return fields.ContainsKey(fldno);
        }

        public ISOComponent getComponent(int fldno)
        {
            ISOComponent c;
            return fields.TryGetValue(fldno, out c) ? c : null;
        }

        /// <summary>
        /// The text of a field, a binary field as hex; null when the field is absent.
        /// </summary>
        public string getString(int fldno)
        {
            ISOComponent c = getComponent(fldno);
            if (c == null)
            {
                return null;
            }
            byte[] bytes = c.getValue() as byte[];
            return bytes != null ? Utility.hexString(bytes) : (string)c.getValue();
        }

        public int getMaxField()
        {
            return fields.Count == 0 ? 0 : fields.Keys.Max();
        }

        public void setHeader(byte[] b)
        {
            header = b;
        }


        public void setPackager(ISOPackager p)
        {
            packager = p;
        }


        public byte[] pack()
        {
            return header.Concat(packager.pack(this)).ToArray();
        }

        public int unpack(byte[] b)
        {
            return packager.unpack(this, b);
        }

        /// <summary>
        /// The packed message without field 64: the bytes that the MAC covers.
        /// </summary>
        public byte[] mac_pack()
        {
            PcPosMsg copy = new PcPosMsg();
            foreach (ISOComponent c in fields.Values)
            {
                if (c.getKey() != 64)
                {
                    copy.set(c);
                }
            }
            return packager.pack(copy);
        }
    }
}
