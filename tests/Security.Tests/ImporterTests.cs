/*
 * Exercises Importer. ImportFid wraps bytes unchanged, ImportFmd reads or converts minutiae
 * records between ANSI and ISO, and ImportDpFid turns a binary PGM into an ANSI or ISO image
 * record. The conversion tests pin exact output bytes built with Records, including how minutia
 * angles are scaled and rounded and how long ANSI records are written. They also pin which inputs
 * give DP_INVALID_FMD or DP_INVALID_PARAMETER instead of data.
 */
using System;
using System.Linq;
using DPUruNet;
using static DPUruNet.Constants;

namespace Security.Tests
{
    public class ImporterTests
    {
        [Fact]
        public void ImportFidWrapsTheRecord()
        {
            byte[] record = [1, 2, 3];

            DataResult<Fid> result = Importer.ImportFid(record, Formats.Fid.ISO);

            Assert.Equal(ResultCode.DP_SUCCESS, result.ResultCode);
            Assert.Equal(Formats.Fid.ISO, result.Data.Format);
            Assert.Equal(record, result.Data.Bytes);
        }

        [Fact]
        public void ImportFmdWithoutConversion()
        {
            byte[] record = Records.Fmd(Formats.Fmd.ANSI, 0x33, FmdTests.FirstView);

            // An empty array is refused with no data even though the formats differ. With equal
            // formats the bytes come back as they were, including the CBEFF id.
            DataResult<Fmd> empty = Importer.ImportFmd([], Formats.Fmd.ANSI, Formats.Fmd.ISO);
            DataResult<Fmd> same = Importer.ImportFmd(record, Formats.Fmd.ANSI, Formats.Fmd.ANSI);

            Assert.Equal(ResultCode.DP_INVALID_PARAMETER, empty.ResultCode);
            Assert.Null(empty.Data);
            Assert.Equal(ResultCode.DP_SUCCESS, same.ResultCode);
            Assert.Equal(record, same.Data.Bytes);
            Assert.Equal(FmdTests.FirstView, same.Data.Views[0].Bytes);
        }
    
        /// <summary>The angle of each minutia of a one-view record.</summary>
        private static byte[] Angles(Fmd fmd) =>
            Enumerable.Range(0, fmd.Views[0].MinutiaeCount).Select(m => fmd.Views[0].Bytes[4 + 6 * m + 4]).ToArray();

        private static byte[] WithAngles(byte[] view, params byte[] angles)
        {
            // Cloning keeps the shared static views of FmdTests intact. The angle of minutia m is
            // at byte 4 + 6m + 4 of the view: after the view header and the minutia's type and
            // coordinates.
            byte[] copy = (byte[])view.Clone();
            for (int m = 0; m < angles.Length; m++) copy[4 + 6 * m + 4] = angles[m];
            return copy;
        }

        [Fact]
        public void ImportFmdConvertsAnsiToIsoAndBack()
        {
            byte[] ansi = Records.Fmd(Formats.Fmd.ANSI, 0x33, FmdTests.FirstView, FmdTests.SecondView);

            // ISO records carry no CBEFF id, so the 0x33 is lost and the ANSI record converted
            // back holds 0.
            DataResult<Fmd> iso = Importer.ImportFmd(ansi, Formats.Fmd.ANSI, Formats.Fmd.ISO);
            DataResult<Fmd> back = Importer.ImportFmd(iso.Data.Bytes, Formats.Fmd.ISO, Formats.Fmd.ANSI);

            Assert.Equal(ResultCode.DP_SUCCESS, iso.ResultCode);
            // The expected angles fit scaling by 256/180 with rounding: 45 gives 64, and 179 gives
            // 254.6, which rounds to 255. Going back, 255 × 180/256 ≈ 179.3 gives 179.
            // SecondView's angle 0 stays 0.
            Assert.Equal(Records.Fmd(Formats.Fmd.ISO, 0, WithAngles(FmdTests.FirstView, 64, 255), FmdTests.SecondView), iso.Data.Bytes);
            FmdTests.AssertRead(iso.Data, Formats.Fmd.ISO, WithAngles(FmdTests.FirstView, 64, 255), FmdTests.SecondView);
            Assert.Equal(ResultCode.DP_SUCCESS, back.ResultCode);
            Assert.Equal(Records.Fmd(Formats.Fmd.ANSI, 0, FmdTests.FirstView, FmdTests.SecondView), back.Data.Bytes);
        }

        [Fact]
        public void ImportFmdRoundsAngles()
        {
            byte[] view = Records.View(1, 0, 50, [Records.Minutia(1, 1, 1, 1, 1), Records.Minutia(1, 1, 1, 3, 1), Records.Minutia(1, 1, 1, 200, 1)], []);

            Fmd ansi = Importer.ImportFmd(Records.Fmd(Formats.Fmd.ISO, 0, view), Formats.Fmd.ISO, Formats.Fmd.ANSI).Data;
            Fmd iso = Importer.ImportFmd(Records.Fmd(Formats.Fmd.ANSI, 0, view), Formats.Fmd.ANSI, Formats.Fmd.ISO).Data;

            // ISO to ANSI: 3 × 180/256 = 2.1 gives 2, and 200 gives 140.6, so 141. ANSI to ISO: 3
            // × 256/180 = 4.3 gives 4, and 200 gives 284.4, so 284, which wraps past 255 to 28.
            Assert.Equal([1, 2, 141], Angles(ansi));
            Assert.Equal([1, 4, 28], Angles(iso));
        }

        [Fact]
        public void ImportFmdWritesLongAnsiRecords()
        {
            byte[] big = Records.View(1, 0, 50, [Records.Minutia(1, 1, 1, 0, 1)], new byte[40000]);
            byte[] iso = Records.Fmd(Formats.Fmd.ISO, 0, big, big);

            DataResult<Fmd> ansi = Importer.ImportFmd(iso, Formats.Fmd.ISO, Formats.Fmd.ANSI);

            // The ISO record of 24 + 2 × 40012 = 80048 bytes becomes an ANSI record past 0xFFFF,
            // so the long length form is expected. Angle 0 is unchanged by scaling, so converting
            // back must give the ISO bytes exactly.
            Assert.Equal(Records.Fmd(Formats.Fmd.ANSI, 0, big, big), ansi.Data.Bytes);
            FmdTests.AssertRead(ansi.Data, Formats.Fmd.ANSI, big, big);
            Assert.Equal(iso, Importer.ImportFmd(ansi.Data.Bytes, Formats.Fmd.ANSI, Formats.Fmd.ISO).Data.Bytes);
        }

        [Fact]
        public void ImportFmdRefusesWhatItCannotConvert()
        {
            byte[] ansi = Records.Fmd(Formats.Fmd.ANSI, 0x33, FmdTests.SecondView);

            // Refused inputs: 64 zero bytes, and a record cut two bytes short of its length field.
            // Conversions to or from a DP format are refused as bad parameters.
            Assert.Equal(ResultCode.DP_INVALID_FMD, Importer.ImportFmd(new byte[64], Formats.Fmd.ANSI, Formats.Fmd.ISO).ResultCode);
            Assert.Equal(ResultCode.DP_INVALID_FMD, Importer.ImportFmd(ansi[..^2], Formats.Fmd.ANSI, Formats.Fmd.ISO).ResultCode);
            Assert.Equal(ResultCode.DP_INVALID_PARAMETER, Importer.ImportFmd(ansi, Formats.Fmd.ANSI, Formats.Fmd.DP_REGISTRATION).ResultCode);
            Assert.Equal(ResultCode.DP_INVALID_PARAMETER, Importer.ImportFmd(ansi, Formats.Fmd.DP_VERIFICATION, Formats.Fmd.ISO).ResultCode);
        }

        [Theory]
        [InlineData(Formats.Fid.ANSI, false)]
        [InlineData(Formats.Fid.ISO, true)]
        public void ImportDpFidWrapsThePgm(Formats.Fid format, bool rotate)
        {
            byte[] pixels = [1, 2, 3, 4, 5, 6];
            // Expected layout: a record header of 36 bytes (ANSI) or 32 (ISO), then 14 bytes
            // before the pixels, so the 3 × 2 image gives 56 or 52 bytes. The resolution lies 12
            // bytes before the header ends, and width and height lie 9 and 11 bytes after it.
            int header = format == Formats.Fid.ANSI ? 36 : 32;

            DataResult<Fid> result = Importer.ImportDpFid(Records.Pgm(3, 2, (x, y) => pixels[y * 3 + x]), format, 700, rotate);

            Assert.Equal(ResultCode.DP_SUCCESS, result.ResultCode);
            Assert.Equal(format, result.Data.Format);
            Assert.Equal(header + 14 + 6, result.Data.Bytes.Length);
            Assert.Equal(700, Records.Read(result.Data.Bytes, header - 12, 2));
            Assert.Equal(3, Records.Read(result.Data.Bytes, header + 9, 2));
            Assert.Equal(2, Records.Read(result.Data.Bytes, header + 11, 2));
            // Turning the image by 180 degrees reverses its row-major pixel order, giving 6, 5, 4,
            // 3, 2, 1. Three bytes are not a PGM and are refused.
            Assert.Equal(rotate ? pixels.Reverse() : pixels, result.Data.Bytes[(header + 14)..]);
            Assert.Equal(ResultCode.DP_INVALID_PARAMETER, Importer.ImportDpFid([1, 2, 3], format, 700, rotate).ResultCode);
        }
    }
}
