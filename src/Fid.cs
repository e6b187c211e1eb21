using System;
using static DPUruNet.Constants;

namespace DPUruNet
{
    /// <summary>
    /// Fingerprint image data (fid).
    /// </summary>
    public class Fid : Fingerbase
    {
        /// <summary>
        /// Format of current data.
        /// </summary>
        public Formats.Fid Format
        {
            get { return (Formats.Fid)m_format; }
        }

        /// <summary>
        /// Constructs a Fid from a byte array.
        /// </summary>
        /// <param name="bytes">Byte array of the image record.</param>
        /// <param name="format">Formats.Fid format of Fid.</param>
        /// <param name="version">Version of the ANSI/ISO library used.</param>
        public Fid(byte[] bytes, Int32 format, String version)
            : base(bytes, format, version)
        {
        }
    }
}
