/*
 * Holds a fingerprint minutiae record and, for the ANSI and ISO formats, parses its binary record
 * header and splits it into one block per finger view. The base constructor stores the bytes,
 * format and version. GetHeader then reads the record-level fields, and LoadViews uses the view
 * count to visit each index. For each index, GetViewOffset finds where that view starts,
 * GetViewHeader reads its sizes, and GetView copies its bytes into an Fmv, which parses the same
 * view header again from the start of its own copy. XML serialization stores only the raw bytes as
 * Base64, with the format and version, so deserializing runs this parsing again.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using static DPUruNet.Constants;

namespace DPUruNet
{
    /// <summary>
    /// Fingerprint minutiae data (fmd).
    /// </summary>
    public class Fmd : Fingerbase
    {
        #region Structures
        /// <summary>
        /// Record-level fields filled by GetHeader; all stay zero when the format is below 3 or is
        /// neither ANSI nor ISO.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct DPFJ_FMD_RECORD_PARAMS
        {
            internal Int32 record_length;
            internal Int32 cbeff_id;
            internal Int32 capture_equipment_comp;
            internal Int32 capture_equipment_id;
            internal Int32 width;
            internal Int32 height;
            internal Int32 resolution;
            internal Int32 view_cnt;
        }

        /// <summary>
        /// Per-view fields read by GetViewHeader; LoadViews uses only minutia_cnt and
        /// ext_block_length from it, to size the copy handed to Fmv.
        /// </summary>
        private struct DPFJ_FMD_VIEW_PARAMS
        {
            public Int32 finger_position;
            public Int32 view_number;
            public Int32 impression_type;
            public Int32 quality;
            public Int32 minutia_cnt;
            public Int32 ext_block_length;
            public byte[] ext_block;
        }
        #endregion

        /// <summary>
        /// Byte sizes used to walk a record: the ANSI record header is 26 bytes and the ISO one 24,
        /// each view starts with a 4-byte header, and each minutia takes 6 bytes.
        /// </summary>
        static int DPFJ_FMD_ANSI_378_2004_RECORD_HEADER_LENGTH = 26;
        static int DPFJ_FMD_ISO_19794_2_2005_RECORD_HEADER_LENGTH = 24;
        static int DPFJ_FMD_ANSI_ISO_VIEW_HEADER_LENGTH = 4;
        static int DPFJ_FMD_ANSI_ISO_MINUTIA_LENGTH = 6;

        /// <summary>
        /// Default (all zero) unless the constructor parsed an ANSI or ISO record, so Width,
        /// Height, ViewCount and the capture values read 0 for other formats.
        /// </summary>
        private DPFJ_FMD_RECORD_PARAMS m_header;
        /// <summary>
        /// Stays null when the format is below 3, because the constructor returns before creating
        /// the list.
        /// </summary>
        private IList<Fmv> m_views;

        /// <summary>
        /// Format of current data.
        /// </summary>
        public new Formats.Fmd Format
        {
            // Casts the integer format stored by the base class; the `new` modifier hides the base
            // member only when accessed through an Fmd reference.
            get { return (Formats.Fmd)m_format; }
        }

        /// <summary>
        /// Width of associated image.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public new Int32 Width
        {
            get { return m_header.width; }
        }

        /// <summary>
        /// Number of individual fingerprints (views) in data.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public Int32 ViewCount
        {
            get { return m_header.view_cnt; }
        }

        /// <summary>
        /// Hight of associated image.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public new Int32 Height
        {
            get { return m_header.height; }
        }

        /// <summary>
        /// Capture equipment id.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public Int32 CaptureEquipmentIds
        {
            get { return m_header.capture_equipment_id; }
        }

        /// <summary>
        /// Compliance of fmd data.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public Int32 CaptureEquipmentComp
        {
            get { return m_header.capture_equipment_comp; }
        }

        /// <summary>
        /// Individual fingerprints. 
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public IList<Fmv> Views
        {
            get { return m_views; }
        }

        /// <summary>
        /// Constructs a Fmd from a byte array.
        /// </summary>
        /// <param name="bytes">Byte array, usually from Serialization.</param>
        /// <param name="format">Formats.Fmd format of Fmd.</param>
        /// <param name="version">Version of the ANSI/ISO library used.</param>
        public Fmd(byte[] bytes, Int32 format, String version)
            : base(bytes, format, version)
        {
            try
            {
                // Formats below 3 keep only the raw bytes; no header is parsed and Views stays
                // null.
                if (3 > format)
                {
                    //Not an ANSI/ISO Fmd. Usually a partial Fmd or Jpeg, use as is.
                    return;
                }

                //Load Header
                m_header = GetHeader(bytes, format);

                //Load views (but no wsq information)
                m_views = new List<Fmv>();
                LoadViews();
            }
            catch (Exception)
            {
                // Any parse failure, including a read past the end of a truncated record, surfaces
                // as DP_FAILURE without the inner exception.
                throw new SDKException(ResultCode.DP_FAILURE);
            }
        }

        /// <summary>
        /// Deserializes an xml string.
        /// </summary>
        /// <param name="data">XML formated string.</param>
        /// <returns>Fmd object.</returns>
        public new static Fmd DeserializeXml(String data)
        {
            using (Tracer tracer = new Tracer("Fmd::DeserializeXml"))
            {
                // A null or empty string is rejected before the XML parser runs.
                if (data == null || data.Length.Equals(0))
                    throw new SDKException(ResultCode.DP_INVALID_PARAMETER, "Xml is invalid and cannot be deserialized.");

                try
                {
                    System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
                    xmlDoc.LoadXml(data);
                    // Bytes are Base64-decoded and Format is parsed as an integer, so the
                    // constructor re-parses the header and views exactly as it does for fresh
                    // data.
                    return new Fmd(Convert.FromBase64String(GetXmlNodeString(xmlDoc.GetElementsByTagName("Bytes"))),
                        Int32.Parse(GetXmlNodeString(xmlDoc.GetElementsByTagName("Format"))),
                        GetXmlNodeString(xmlDoc.GetElementsByTagName("Version")));
                }
                catch (Exception ex)
                {
                    tracer.Trace(ex.Message);
                    // Errors from the constructor, including its DP_FAILURE, are rewrapped here as
                    // DP_INVALID_PARAMETER with the original exception kept as the inner one.
                    throw new SDKException(ResultCode.DP_INVALID_PARAMETER, ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Serializes an Fmd in XML format.
        /// </summary>
        /// <param name="obj">Object to serialize.</param>
        /// <returns>XML formatted string of the Fmd.</returns>
        public static String SerializeXml(Fmd obj)
        {
            using (Tracer tracer = new Tracer("Fmd::SerializeXml"))
            {
                try
                {
                    // A null obj throws NullReferenceException here, which the catch turns into
                    // DP_INVALID_PARAMETER.
                    return SerializeXml(obj.Bytes, (Int32)obj.Format, obj.Version);
                }
                catch (Exception ex)
                {
                    tracer.Trace(ex.Message);
                    throw new SDKException(ResultCode.DP_INVALID_PARAMETER, ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Relies on m_header, m_bytes and m_format already being set and on m_views being created,
        /// so it must run after GetHeader in the constructor.
        /// </summary>
        private void LoadViews()
        {
            DPFJ_FMD_VIEW_PARAMS viewHeader;
            Int32 viewOffset;

            //Get all views
            for (Int32 i = 0; i < m_header.view_cnt; i++)
            {
                // GetViewOffset returns 0 for an index at or past the record length; the view
                // header is then read from the start of the record.
                viewOffset = GetViewOffset(m_bytes, m_format, i);
                viewHeader = GetViewHeader(m_bytes, m_format, viewOffset);

                //Add view information
                m_views.Add(new Fmv(GetView(m_bytes, viewOffset, viewHeader.minutia_cnt, viewHeader.ext_block_length)));
            }
        }

        /// <summary>
        /// Reads fields at fixed offsets; any format other than ANSI or ISO returns an all-zero
        /// header. Capture compliance keeps the high nibble of its byte unshifted (&amp; 0xF0), and
        /// the equipment id is the low 12 bits of a 2-byte value.
        /// </summary>
        private static DPFJ_FMD_RECORD_PARAMS GetHeader(byte[] bytes, int format)
        {
            DPFJ_FMD_RECORD_PARAMS fmdHeader = new DPFJ_FMD_RECORD_PARAMS();

            //Send 0 for all variables as default
            Int32 offset = 0;
            switch (format)
            {
                case (int)Constants.Formats.Fmd.ANSI:
                    fmdHeader.record_length = readBytes(bytes, offset + 8, 2);
                    fmdHeader.cbeff_id = readBytes(bytes, offset + 10, 4);
                    Int32 contOffset = 2;

                    // A zero 2-byte length marks the longer ANSI header, where the length is 4
                    // bytes at 10 and CBEFF moves to 14. With contOffset 2, width is at 16 and the
                    // view count at 24; with 6, width is at 20 and the view count at 28.
                    if (fmdHeader.record_length == 0) //new continuous format
                    {
                        fmdHeader.record_length = readBytes(bytes, offset + 10, 4); //record length
                        fmdHeader.cbeff_id = readBytes(bytes, offset + 14, 4); //cbeff
                        contOffset = 6; //shift for continuing fields
                    }

                    //Shift as needed
                    fmdHeader.capture_equipment_comp = readBytes(bytes, offset + 12 + contOffset, 1) & 0xF0;
                    fmdHeader.capture_equipment_id = readBytes(bytes, offset + 12 + contOffset, 2) & 0xFFF;
                    fmdHeader.width = readBytes(bytes, offset + 14 + contOffset, 2);
                    fmdHeader.height = readBytes(bytes, offset + 16 + contOffset, 2);
                    fmdHeader.resolution = readBytes(bytes, offset + 18 + contOffset, 2);
                    fmdHeader.view_cnt = readBytes(bytes, offset + 22 + contOffset, 1);
                    break;

                // ISO has no CBEFF field, so the layout starts at 12 without a shift: width at 14,
                // height at 16, resolution at 18 and view count at 22.
                case (int)Constants.Formats.Fmd.ISO:
                    fmdHeader.record_length = readBytes(bytes, offset + 8, 4);
                    fmdHeader.cbeff_id = 0; //ISO doesn't support CBEFF

                    fmdHeader.capture_equipment_comp = readBytes(bytes, offset + 12, 1) & 0xF0;
                    fmdHeader.capture_equipment_id = readBytes(bytes, offset + 12, 2) & 0xFFF;
                    fmdHeader.width = readBytes(bytes, offset + 14, 2);
                    fmdHeader.height = readBytes(bytes, offset + 16, 2);
                    fmdHeader.resolution = readBytes(bytes, offset + 18, 2);
                    fmdHeader.view_cnt = readBytes(bytes, offset + 22, 1);
                    break;
            }

            return fmdHeader;
        }

        /// <summary>
        /// Returns the byte offset where view `index` starts, or 0 when the index or the computed
        /// offset is out of range. It re-reads the header on every call, so walking n views costs
        /// O(n²) steps.
        /// </summary>
        private static int GetViewOffset(byte[] bytes, int format, int index)
        {
            DPFJ_FMD_RECORD_PARAMS fmdHeader = GetHeader(bytes, format);

            //validate valid index
            if (index >= fmdHeader.view_cnt)
                return 0;

            Int32 offset = 0;
            Int32 viewOffset = DPFJ_FMD_ISO_19794_2_2005_RECORD_HEADER_LENGTH;

            if (format == (int)Constants.Formats.Fmd.ANSI)
            {
                viewOffset = DPFJ_FMD_ANSI_378_2004_RECORD_HEADER_LENGTH;
                // A record length over 65535 can only come from the longer ANSI header, which adds
                // 4 bytes before the first view (26 + 4 = 30).
                if (fmdHeader.record_length > ushort.MaxValue)
                {
                    viewOffset += 4;
                }
            }

            //Get all views
            for (Int32 i = 0; i < index && viewOffset < fmdHeader.record_length; i++)
            {
                //Shift to next view location
                Int32 minutiaeCount = readBytes(bytes, offset + viewOffset + 3, 1) * DPFJ_FMD_ANSI_ISO_MINUTIA_LENGTH;
                Int32 extLength = viewOffset + minutiaeCount + DPFJ_FMD_ANSI_ISO_VIEW_HEADER_LENGTH;
                viewOffset = extLength + (readBytes(bytes, offset + extLength, 2) + 2);
            }

            // An offset at or beyond the declared record length means the view count or view sizes
            // do not fit the record.
            if (viewOffset >= fmdHeader.record_length)
                return 0;

            return viewOffset;
        }

        /// <summary>
        /// Byte 1 carries two fields: the view number in its high nibble and the impression type in
        /// its low nibble. The extended block length sits just after the minutiae, and its contents
        /// are copied into ext_block.
        /// </summary>
        private static DPFJ_FMD_VIEW_PARAMS GetViewHeader(byte[] bytes, int format, int offset)
        {
            DPFJ_FMD_VIEW_PARAMS viewHeader = new DPFJ_FMD_VIEW_PARAMS();

            Int32 index = 0 + offset; //(20: iso, 30: ansi) + record length
            viewHeader.finger_position = readBytes(bytes, index, 1);
            viewHeader.view_number = (readBytes(bytes, index + 1, 1) >> 4) & 0x0F; //shift 1st nibble
            viewHeader.impression_type = readBytes(bytes, index + 1, 1) & 0x0F; //mask 1st nibble
            viewHeader.quality = readBytes(bytes, index + 2, 1);
            viewHeader.minutia_cnt = readBytes(bytes, index + 3, 1);
            viewHeader.ext_block_length = readBytes(bytes, index + 4 + (viewHeader.minutia_cnt * DPFJ_FMD_ANSI_ISO_MINUTIA_LENGTH), 2);

            viewHeader.ext_block = new byte[viewHeader.ext_block_length];
            Buffer.BlockCopy(bytes, index + 4 + (viewHeader.minutia_cnt * DPFJ_FMD_ANSI_ISO_MINUTIA_LENGTH) + 2, viewHeader.ext_block, 0, viewHeader.ext_block_length);

            return viewHeader;
        }

        /// <summary>
        /// Copies the whole view, including its 2-byte extended block length and the block itself.
        /// Example: 10 minutiae and an empty extended block give 4 + 60 + 0 + 2 = 66 bytes.
        /// </summary>
        private static byte[] GetView(byte[] bytes, int offset, int minutiaeCount, int extBlockLength)
        {
            byte[] view = new byte[DPFJ_FMD_ANSI_ISO_VIEW_HEADER_LENGTH + (minutiaeCount * DPFJ_FMD_ANSI_ISO_MINUTIA_LENGTH) + extBlockLength + 2];
            Buffer.BlockCopy(bytes, offset, view, 0, view.Length);
            return view;
        }

        /// <summary>
        /// Individual fingerprint information (View).
        /// </summary>
        public class Fmv
        {
            #region Enumerations
            private enum DPFJ_SCAN_TYPE : int
            {
                DPFJ_SCAN_LIVE_PLAIN = 0,
                DPFJ_SCAN_LIVE_ROLLED = 1,
                DPFJ_SCAN_NONLIVE_PLAIN = 2,
                DPFJ_SCAN_NONLIVE_ROLLED = 3,
                DPFJ_SCAN_SWIPE = 8
            }
            #endregion

            #region Structures
            struct DPFJ_FMD_VIEW_PARAMS
            {
                public Int32 finger_position;
                public Int32 view_number;
                public Int32 impression_type;
                public Int32 quality;
                public Int32 minutia_cnt;
                public Int32 ext_block_length;
                public byte[] ext_block;
            }
            #endregion

            static int DPFJ_FMD_ANSI_ISO_VIEW_HEADER_LENGTH = 4;
            static int DPFJ_FMD_ANSI_ISO_MINUTIA_LENGTH = 6;

            /// <summary>
            /// Parsed once in the constructor from the start of m_bytes; the properties read it and
            /// never parse again.
            /// </summary>
            private DPFJ_FMD_VIEW_PARAMS m_viewHeader;
            private byte[] m_bytes;

            /// <summary>
            /// Raw data of fingerprint view.
            /// </summary>
            [System.Xml.Serialization.XmlIgnore]
            public byte[] Bytes { get { return m_bytes; } }

            /// <summary>
            /// Finger position of view.
            /// </summary>
            [System.Xml.Serialization.XmlIgnore]
            public Int32 FingerPosition { get { return m_viewHeader.finger_position; } }

            /// <summary>
            /// Number of minutiae in view.
            /// </summary>
            [System.Xml.Serialization.XmlIgnore]
            public Int32 MinutiaeCount { get { return m_viewHeader.minutia_cnt; } }

            /// <summary>
            /// Quality of view.
            /// </summary>
            [System.Xml.Serialization.XmlIgnore]
            public Int32 Quality { get { return m_viewHeader.quality; } }

            /// <summary>
            /// View number of this fingerprint.
            /// </summary>
            [System.Xml.Serialization.XmlIgnore]
            public Int32 ViewNumber { get { return m_viewHeader.view_number; } }

            /// <summary>
            /// Constructor for views.
            /// </summary>
            /// <param name="bytes"></param>
            internal Fmv(byte[] bytes)
            {
                // The view bytes must start at the view header, as produced by GetView, since
                // parsing begins at offset 0.
                m_viewHeader = GetViewHeader(bytes);
                m_bytes = bytes;
            }

            private static DPFJ_FMD_VIEW_PARAMS GetViewHeader(byte[] bytes)
            {
                DPFJ_FMD_VIEW_PARAMS viewHeader = new DPFJ_FMD_VIEW_PARAMS();

                const Int32 offset = 0;
                viewHeader.finger_position = readBytes(bytes, offset + 0, 1);
                viewHeader.view_number = (readBytes(bytes, offset + 1, 1) >> 4) & 0x0F; //shift 1st nibble
                viewHeader.impression_type = readBytes(bytes, offset + 1, 1) & 0x0F; //mask 1st nibble
                viewHeader.quality = readBytes(bytes, offset + 2, 1);
                viewHeader.minutia_cnt = readBytes(bytes, offset + 3, 1);
                // The extended block length is read from immediately after the last minutia, so
                // minutia_cnt must be read first.
                viewHeader.ext_block_length = readBytes(bytes, offset + 4 + (viewHeader.minutia_cnt * DPFJ_FMD_ANSI_ISO_MINUTIA_LENGTH), 2);

                viewHeader.ext_block = new byte[viewHeader.ext_block_length];
                Buffer.BlockCopy(bytes, offset + 4 + (viewHeader.minutia_cnt * DPFJ_FMD_ANSI_ISO_MINUTIA_LENGTH) + 2, viewHeader.ext_block, 0, viewHeader.ext_block_length);

                return viewHeader;
            }

            private static byte[] GetViewData(byte[] bytes, int minutiaeCount, int extBlockLength)
            {
                byte[] view = new byte[DPFJ_FMD_ANSI_ISO_VIEW_HEADER_LENGTH + (minutiaeCount * DPFJ_FMD_ANSI_ISO_MINUTIA_LENGTH) + extBlockLength];
                Buffer.BlockCopy(bytes, 0, view, 0, view.Length);
                return view;
            }
        }
    }
}
