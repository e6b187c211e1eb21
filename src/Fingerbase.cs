using System;
using System.Xml;
using System.Xml.Linq;

namespace DPUruNet
{
    /// <summary>
    /// Common base of fingerprint data (Fmd, Fid).
    /// </summary>
    public class Fingerbase
    {
        /// <summary>
        /// Raw record data.
        /// </summary>
        protected byte[] m_bytes;

        /// <summary>
        /// Format of the record data.
        /// </summary>
        protected Int32 m_format;

        private String m_version;

        public byte[] Bytes
        {
            get { return m_bytes; }
        }

        public String Version
        {
            get { return m_version; }
        }

        public Fingerbase(byte[] bytes, Int32 format, String version)
        {
            m_bytes = bytes;
            m_format = format;
            m_version = version;
        }

        /// <summary>
        /// Serializes record data in XML format.
        /// </summary>
        /// <returns>XML string with the Bytes (base64), Format and Version elements.</returns>
        public static String SerializeXml(byte[] bytes, Int32 format, String version)
        {
            return new XElement("Fingerbase",
                new XElement("Bytes", Convert.ToBase64String(bytes)),
                new XElement("Format", format),
                new XElement("Version", version)).ToString();
        }

        /// <summary>
        /// Gets the text of the first node in the list.
        /// </summary>
        protected static String GetXmlNodeString(XmlNodeList nodes)
        {
            return nodes[0].InnerText;
        }

        /// <summary>
        /// Reads a big-endian integer of length bytes.
        /// </summary>
        protected static Int32 readBytes(byte[] bytes, int offset, int length)
        {
            Int32 value = 0;
            for (int i = 0; i < length; i++)
            {
                value = (value << 8) | bytes[offset + i];
            }
            return value;
        }
    }
}
