/*
 * Checks that Fmd reads the header fields and each view of ANSI and ISO minutiae records built by
 * Records, including ANSI records long enough to need the four-byte length form. It also checks
 * that XML serialization keeps the bytes and version, and that bad XML raises an SDKException,
 * with a trace line written when DPFPDD_TRACE names a file. ImporterTests reuses AssertRead to
 * check the records it converts.
 */
using System;
using System.IO;
using DPUruNet;
using static DPUruNet.Constants;

namespace Security.Tests
{
    public class FmdTests
    {
        /// <summary>
        /// Eighteen bytes: a four-byte view header, two six-byte minutiae and a two-byte zero
        /// extended-data length. The angles 45 and 179 are the ones ImporterTests expects to change
        /// on conversion.
        /// </summary>
        internal static readonly byte[] FirstView = Records.View(2, 0, 60,
            [Records.Minutia(1, 100, 200, 45, 70), Records.Minutia(2, 300, 10, 179, 80)], []);
        internal static readonly byte[] SecondView = Records.View(7, 1, 90,
            [Records.Minutia(1, 5, 6, 0, 50)], [0xAA, 0xBB, 0xCC]);

        internal static void AssertRead(Fmd fmd, Formats.Fmd format, params byte[][] views)
        {
            Assert.Equal(format, fmd.Format);
            Assert.Equal(Records.Width, fmd.Width);
            Assert.Equal(Records.Height, fmd.Height);
            Assert.Equal(Records.EquipmentId, fmd.CaptureEquipmentIds);
            Assert.Equal(Records.EquipmentComp, fmd.CaptureEquipmentComp);
            Assert.Equal(views.Length, fmd.ViewCount);
            for (int i = 0; i < views.Length; i++)
            {
                Assert.Equal(views[i], fmd.Views[i].Bytes);
                Assert.Equal(views[i][0], fmd.Views[i].FingerPosition);
                // The view number sits in the high nibble of the second byte, where Records.View
                // puts it.
                Assert.Equal(views[i][1] >> 4, fmd.Views[i].ViewNumber);
                Assert.Equal(views[i][2], fmd.Views[i].Quality);
                Assert.Equal(views[i][3], fmd.Views[i].MinutiaeCount);
            }
        }

        [Theory]
        [InlineData(Formats.Fmd.ANSI)]
        [InlineData(Formats.Fmd.ISO)]
        public void ReadsHeaderAndViews(Formats.Fmd format)
        {
            byte[] bytes = Records.Fmd(format, 0x33, FirstView, SecondView);

            AssertRead(new Fmd(bytes, (int)format, "1.0.0"), format, FirstView, SecondView);
        }

        [Fact]
        public void ReadsAnsiRecordPastSixtyFourKilobytes()
        {
            // Each such view is 4 + 6 + 2 + 40000 = 40012 bytes. Two of them plus SecondView make
            // an ANSI record of 26 + 80024 + 15 = 80065 bytes, over 0xFFFF, so Records.Fmd writes
            // it in the long length form.
            byte[] big = Records.View(1, 0, 50, [Records.Minutia(1, 1, 1, 1, 1)], new byte[40000]);

            AssertRead(new Fmd(Records.Fmd(Formats.Fmd.ANSI, 0x33, big, big, SecondView), (int)Formats.Fmd.ANSI, "1.0.0"),
                Formats.Fmd.ANSI, big, big, SecondView);
        }

        [Fact]
        public void XmlRoundTripKeepsTheRecord()
        {
            var fmd = new Fmd(Records.Fmd(Formats.Fmd.ISO, 0, FirstView), (int)Formats.Fmd.ISO, "1.0.0");

            Fmd copy = Fmd.DeserializeXml(Fmd.SerializeXml(fmd));

            Assert.Equal(fmd.Bytes, copy.Bytes);
            Assert.Equal("1.0.0", copy.Version);
            AssertRead(copy, Formats.Fmd.ISO, FirstView);
        }

        [Fact]
        public void DeserializeXmlRejectsEmptyAndMalformedInput()
        {
            Assert.StartsWith("DP_INVALID_PARAMETER", Assert.Throws<SDKException>(() => Fmd.DeserializeXml("")).Message);
            Assert.StartsWith("DP_INVALID_PARAMETER", Assert.Throws<SDKException>(() => Fmd.DeserializeXml("<Fmd><Bytes>")).Message);
        }

        [Fact]
        public void TraceLinesGoToTheTraceFile()
        {
            string trace = Path.GetTempFileName();
            Records.SetNativeEnvironment("DPFPDD_TRACE", trace, 1);
            try
            {
                Assert.Throws<SDKException>(() => Fmd.DeserializeXml("<Fmd>"));
            }
            finally
            {
                // The variable is unset in finally so that later tests run without tracing, even
                // when the assertion fails.
                Records.UnsetNativeEnvironment("DPFPDD_TRACE");
            }
            Assert.StartsWith("Fmd::DeserializeXml: ", File.ReadAllText(trace));
            File.Delete(trace);
        }
    }
}
