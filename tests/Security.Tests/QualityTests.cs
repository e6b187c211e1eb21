/*
 * Checks the NFIQ grades that Quality returns, where 1 is the best grade seen here and 5 the
 * worst. A captured ridge image is graded against a blank one, and raw images are graded by how
 * many of their 16-row bands hold ridges. Out-of-range input raises an SDKException.
 */
using System;
using System.IO;
using DPUruNet;
using static DPUruNet.Constants;

namespace Security.Tests
{
    public class QualityTests
    {
        [Fact]
        public void NfiqFidGradesARidgeCaptureAboveABlankImage()
        {
            string finger = Path.Combine(Path.GetTempPath(), $"finger-{Guid.NewGuid()}.pgm");
            File.WriteAllBytes(finger, Records.Pgm(320, 360, Records.Ridges));
            // The reader captures the ridge PGM written here, which it finds through
            // DPFPDD_FINGER. The reader is disposed before the file is deleted.
            Records.SetNativeEnvironment("DPFPDD_FINGER", finger, 1);
            Fid ridges;
            using (Reader reader = ReaderCollection.GetReaders()[0])
            {
                reader.Open(CapturePriority.DP_PRIORITY_COOPERATIVE);
                ridges = reader.Capture(Formats.Fid.ISO, CaptureProcessing.DP_IMG_PROC_DEFAULT, 1000, 500).Data;
            }
            File.Delete(finger);
            Fid blank = Importer.ImportDpFid(Records.Pgm(64, 64, (x, y) => 255), Formats.Fid.ANSI, 500, false).Data;

            Assert.Equal(1, Quality.NfiqFid(ridges, 0, QualityAlgorithm.QUALITY_NFIQ_NIST));
            Assert.Equal(5, Quality.NfiqFid(blank, 0, QualityAlgorithm.QUALITY_NFIQ_AWARE));
            // A captured Fid holds one view, so view index 1 is refused.
            var missing = Assert.Throws<SDKException>(() => Quality.NfiqFid(ridges, 1, QualityAlgorithm.QUALITY_NFIQ_NIST));
            Assert.StartsWith("DP_INVALID_PARAMETER", missing.Message);
        }

        [Fact]
        public void NfiqRawGradesByTheShareOfVariedBlocks()
        {
            // Five 16 x 16 blocks, of which the first count hold ridges.
            Func<int, byte[]> image = count => Records.Pgm(16, 80, (x, y) => y < 16 * count ? Records.Ridges(x, y) : (byte)255)[^(16 * 80)..];

            // Ridges in four of the five bands give 1, in two give 3, and in none give 5. The
            // buffer holds 16 × 80 = 1280 bytes, so a height of 81 asks for more than it contains.
            Assert.Equal(1, Quality.NfiqRaw(16, 80, 500, 8, image(4), QualityAlgorithm.QUALITY_NFIQ_NIST));
            Assert.Equal(3, Quality.NfiqRaw(16, 80, 500, 8, image(2), QualityAlgorithm.QUALITY_NFIQ_NIST));
            Assert.Equal(5, Quality.NfiqRaw(16, 80, 500, 8, image(0), QualityAlgorithm.QUALITY_NFIQ_NIST));
            var tooSmall = Assert.Throws<SDKException>(() => Quality.NfiqRaw(16, 81, 500, 8, image(4), QualityAlgorithm.QUALITY_NFIQ_NIST));
            Assert.StartsWith("DP_INVALID_PARAMETER", tooSmall.Message);
        }
    }
}
