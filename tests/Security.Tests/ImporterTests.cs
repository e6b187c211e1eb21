using System;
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

            DataResult<Fmd> empty = Importer.ImportFmd([], Formats.Fmd.ANSI, Formats.Fmd.ISO);
            DataResult<Fmd> same = Importer.ImportFmd(record, Formats.Fmd.ANSI, Formats.Fmd.ANSI);

            Assert.Equal(ResultCode.DP_INVALID_PARAMETER, empty.ResultCode);
            Assert.Null(empty.Data);
            Assert.Equal(ResultCode.DP_SUCCESS, same.ResultCode);
            Assert.Equal(record, same.Data.Bytes);
            Assert.Equal(FmdTests.FirstView, same.Data.Views[0].Bytes);
        }
    }
}
