/*
 * Drives Reader and ReaderCollection end to end: listing, opening and disposing readers, status,
 * synchronous, asynchronous, cancelled and streamed capture, reset, calibration and LEDs. Each
 * test gets a fresh instance, so the constructor points DPFPDD_FINGER at a new temporary path that
 * holds no file until PutFinger writes one. Until then the reader sees no finger, which the
 * timeout, cancel and no-finger cases rely on. Dispose removes the file afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DPUruNet;
using static DPUruNet.Constants;

namespace Security.Tests
{
    /// <summary>
    /// The reader jobs, through the stand-in driver; the finger file is made by each test.
    /// </summary>
    public class ReaderTests : IDisposable
    {
        /// <summary>
        /// The GUID in the name keeps one test's finger file apart from another's.
        /// </summary>
        private readonly string finger = Path.Combine(Path.GetTempPath(), $"finger-{Guid.NewGuid()}.pgm");

        public ReaderTests()
        {
            Records.SetNativeEnvironment("DPFPDD_FINGER", finger, 1);
        }

        public void Dispose()
        {
            // File.Delete does not throw when PutFinger never wrote the file.
            File.Delete(finger);
        }

        /// <summary>Puts a finger on the reader: 400 x 100 pixels, wider than the sensor.</summary>
        private void PutFinger()
        {
            // The byte cast wraps x * 7 + y * 3 modulo 256, so each position can be checked
            // against the captured image.
            File.WriteAllBytes(finger, Records.Pgm(400, 100, (x, y) => (byte)(x * 7 + y * 3)));
        }

        private static Reader OpenReader(CapturePriority priority = CapturePriority.DP_PRIORITY_COOPERATIVE)
        {
            Reader reader = ReaderCollection.GetReaders()[0];
            // Asserting here makes a test fail at the open rather than at a later step.
            Assert.Equal(ResultCode.DP_SUCCESS, reader.Open(priority));
            return reader;
        }

        /// <summary>The capture's record holds the finger at the top left of a white 320 x 360 frame.</summary>
        private static void AssertFingerImage(Fid fid, Formats.Fid format)
        {
            int image = format == Formats.Fid.ANSI ? 36 : 32;
            Assert.Equal(format, fid.Format);
            // The finger is cropped to 320 columns and padded with white to 360 rows: 36 + 14 +
            // 115200 = 115250 bytes for ANSI, 115246 for ISO.
            Assert.Equal(image + 14 + 320 * 360, fid.Bytes.Length);
            Assert.Equal(320, Records.Read(fid.Bytes, image + 9, 2));
            Assert.Equal(360, Records.Read(fid.Bytes, image + 11, 2));
            Assert.Equal(500, Records.Read(fid.Bytes, image - 12, 2));
            // Column 319 is the last kept of the 400-pixel-wide finger and row 99 is its last row.
            // Row 100, checked next, is the first row of white padding.
            foreach ((int x, int y) in new[] { (0, 0), (319, 0), (5, 99), (200, 42) })
                Assert.Equal((byte)(x * 7 + y * 3), fid.Bytes[image + 14 + y * 320 + x]);
            Assert.Equal(255, fid.Bytes[image + 14 + 100 * 320]);
        }

        [Fact]
        public void GetReadersListsTheStandInReader()
        {
            ReaderCollection readers = ReaderCollection.GetReaders();

            // Repeated calls give the same collection object until it is disposed;
            // DisposeClosesReadersAndDriver shows a new one after that.
            Assert.Same(readers, ReaderCollection.GetReaders());
            Assert.Equal(1, readers.Count);
            // Indexing and enumeration yield the same reader object.
            Assert.Same(readers[0], readers.Single());
            Reader.ReaderDescription description = readers[0].Description;
            Assert.Contains("stand-in", description.Name);
            Assert.Equal("STAND-IN-0001", description.SerialNumber);
            Assert.Equal(ReaderModality.DP_AREA, description.Modality);
            Assert.Equal(ReaderTechnology.DP_OPTICAL, description.Technology);
            Assert.Equal("stand-in vendor", description.Id.VendorName);
            Assert.Equal(1, description.Id.VendorId);
            Assert.Equal("stand-in fingerprint reader", description.Id.ProductName);
            Assert.Equal(2, description.Id.ProductId);
            Assert.Equal("2.0.0", description.Version.FirmwareVersion);
            Assert.Equal("1.0.0", description.Version.HardwareVersion);
        }

        [Fact]
        public void DisposeClosesReadersAndDriver()
        {
            Reader reader = OpenReader();

            ReaderCollection.GetReaders().Dispose();

            // Disposing the collection closes the reader that was opened from it, yet that reader
            // can still be opened again.
            Assert.Equal(ResultCode.DP_INVALID_DEVICE, reader.GetStatus());
            Assert.Equal(ResultCode.DP_SUCCESS, reader.Open(CapturePriority.DP_PRIORITY_COOPERATIVE));
            reader.Dispose();
            Assert.NotSame(reader, ReaderCollection.GetReaders()[0]); // a new collection, the driver opened again
        }

        [Theory]
        [InlineData(CapturePriority.DP_PRIORITY_COOPERATIVE)]
        [InlineData(CapturePriority.DP_PRIORITY_EXCLUSIVE)]
        public void OpenFillsCapabilitiesAndDisposeCloses(CapturePriority priority)
        {
            Reader reader = OpenReader(priority);

            // 500 is the only resolution offered, which is why captures here ask for 500 and a
            // request for 1000 is refused.
            Assert.Equal([500], reader.Capabilities.Resolutions);
            Assert.True(reader.Capabilities.CanCapture);
            Assert.True(reader.Capabilities.CanStream);
            reader.Dispose();
            Assert.Equal(ResultCode.DP_INVALID_DEVICE, reader.GetStatus());
        }

        [Fact]
        public void GetStatusTellsWhetherAFingerLiesThere()
        {
            using Reader reader = OpenReader();

            Assert.Equal(ResultCode.DP_SUCCESS, reader.GetStatus());
            Assert.Equal(ReaderStatuses.DP_STATUS_READY, reader.Status.Status);
            Assert.Equal(0, reader.Status.FingerDetected);
            PutFinger();
            // GetStatus is called again so that Status reflects the file now present.
            reader.GetStatus();
            Assert.Equal(1, reader.Status.FingerDetected);
        }

        [Theory]
        [InlineData(Formats.Fid.ANSI)]
        [InlineData(Formats.Fid.ISO)]
        public void CaptureReturnsTheFinger(Formats.Fid format)
        {
            using Reader reader = OpenReader();
            PutFinger();

            CaptureResult result = reader.Capture(format, CaptureProcessing.DP_IMG_PROC_DEFAULT, 1000, 500);

            Assert.Equal(ResultCode.DP_SUCCESS, result.ResultCode);
            Assert.Equal(CaptureQuality.DP_QUALITY_GOOD, result.Quality);
            AssertFingerImage(result.Data, format);
        }

        [Fact]
        public void CaptureRefusalsAndTimeout()
        {
            Reader closed = ReaderCollection.GetReaders()[0];
            Assert.Equal(ResultCode.DP_INVALID_DEVICE, closed.Capture(Formats.Fid.ANSI, CaptureProcessing.DP_IMG_PROC_DEFAULT, 100, 500).ResultCode);
            using Reader reader = OpenReader();

            // 1000 dpi is not among the capabilities, so it is refused. With no finger file, the
            // 50 ms capture still returns DP_SUCCESS, and only its quality shows the timeout.
            CaptureResult unsupported = reader.Capture(Formats.Fid.ANSI, CaptureProcessing.DP_IMG_PROC_DEFAULT, 100, 1000);
            CaptureResult timedOut = reader.Capture(Formats.Fid.ANSI, CaptureProcessing.DP_IMG_PROC_DEFAULT, 50, 500);

            Assert.Equal(ResultCode.DP_INVALID_PARAMETER, unsupported.ResultCode);
            Assert.Equal(ResultCode.DP_SUCCESS, timedOut.ResultCode);
            Assert.Equal(CaptureQuality.DP_QUALITY_TIMED_OUT, timedOut.Quality);
        }

        [Fact]
        public async Task CaptureAsyncRaisesOnCapturedWithTheFinger()
        {
            using Reader reader = OpenReader();
            var captured = new TaskCompletionSource<CaptureResult>();
            // TrySetResult keeps the first result and does not throw if the event is raised again.
            reader.On_Captured += result => captured.TrySetResult(result);

            Assert.Equal(ResultCode.DP_SUCCESS, reader.CaptureAsync(Formats.Fid.ISO, CaptureProcessing.DP_IMG_PROC_DEFAULT, 500));
            // A second capture started while the first still waits is refused with DP_DEVICE_BUSY.
            Assert.Equal(ResultCode.DP_DEVICE_BUSY, reader.CaptureAsync(Formats.Fid.ISO, CaptureProcessing.DP_IMG_PROC_DEFAULT, 500));
            // The 50 ms pause shows that no event arrives without a finger. Writing the finger
            // file then completes the waiting capture.
            Thread.Sleep(50);
            Assert.False(captured.Task.IsCompleted);
            PutFinger();

            CaptureResult result = await captured.Task.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal(CaptureQuality.DP_QUALITY_GOOD, result.Quality);
            AssertFingerImage(result.Data, Formats.Fid.ISO);
        }

        [Fact]
        public async Task CancelCaptureEndsAWaitingCapture()
        {
            using Reader reader = OpenReader();
            // With no finger and a timeout of -1, the capture does not end on its own. It runs on
            // a pool thread because Capture blocks its caller.
            Task<CaptureResult> capture = Task.Run(() => reader.Capture(Formats.Fid.ANSI, CaptureProcessing.DP_IMG_PROC_DEFAULT, -1, 500));
            // Polls for up to 5 seconds until the reader reports DP_STATUS_BUSY, so the cancel
            // reaches a capture that has started.
            Assert.True(SpinWait.SpinUntil(() => reader.GetStatus() == ResultCode.DP_SUCCESS && reader.Status.Status == ReaderStatuses.DP_STATUS_BUSY, 5000));

            Assert.Equal(ResultCode.DP_SUCCESS, reader.CancelCapture());

            Assert.Equal(CaptureQuality.DP_QUALITY_CANCELED, (await capture.WaitAsync(TimeSpan.FromSeconds(5))).Quality);
            reader.GetStatus();
            Assert.Equal(ReaderStatuses.DP_STATUS_READY, reader.Status.Status);
        }

        [Fact]
        public void StreamingGivesTheCurrentFrame()
        {
            using Reader reader = OpenReader();
            // With no finger, a timeout of 0 returns at once. GetStreamImage fails with DP_FAILURE
            // while streaming is not started.
            reader.Capture(Formats.Fid.ISO, CaptureProcessing.DP_IMG_PROC_DEFAULT, 0, 500); // leaves a buffer size of another format
            Assert.Equal(ResultCode.DP_FAILURE, reader.GetStreamImage(Formats.Fid.ANSI, CaptureProcessing.DP_IMG_PROC_DEFAULT, 500).ResultCode);

            Assert.Equal(ResultCode.DP_SUCCESS, reader.StartStreaming());
            CaptureResult empty = reader.GetStreamImage(Formats.Fid.ANSI, CaptureProcessing.DP_IMG_PROC_DEFAULT, 500);
            PutFinger();
            CaptureResult frame = reader.GetStreamImage(Formats.Fid.ANSI, CaptureProcessing.DP_IMG_PROC_DEFAULT, 500);
            CaptureResult iso = reader.GetStreamImage(Formats.Fid.ISO, CaptureProcessing.DP_IMG_PROC_DEFAULT, 500);
            CaptureResult ansi = reader.GetStreamImage(Formats.Fid.ANSI, CaptureProcessing.DP_IMG_PROC_DEFAULT, 500);
            Assert.Equal(ResultCode.DP_SUCCESS, reader.StopStreaming());

            Assert.Equal(CaptureQuality.DP_QUALITY_NO_FINGER, empty.Quality);
            Assert.Equal(CaptureQuality.DP_QUALITY_GOOD, frame.Quality);
            AssertFingerImage(frame.Data, Formats.Fid.ANSI);
            AssertFingerImage(iso.Data, Formats.Fid.ISO); // smaller than the buffer size kept from the ANSI frame
            AssertFingerImage(ansi.Data, Formats.Fid.ANSI); // larger than the one kept from the ISO frame
            // Once StopStreaming has run, stream images fail again.
            Assert.Equal(ResultCode.DP_FAILURE, reader.GetStreamImage(Formats.Fid.ANSI, CaptureProcessing.DP_IMG_PROC_DEFAULT, 500).ResultCode);
        }

        [Fact]
        public void ResetAndCalibrate()
        {
            using Reader reader = OpenReader();

            Assert.Equal(ResultCode.DP_SUCCESS, reader.Reset());
            Assert.Equal(ResultCode.DP_SUCCESS, reader.Calibrate());
        }

        [Fact]
        public void LedsTakeTheValuesOfConstants()
        {
            using Reader reader = OpenReader();

            Assert.Equal(ResultCode.DP_SUCCESS, reader.ConfigureLed(LedId.ACCEPT, LedMode.CUSTOM));
            Assert.Equal(ResultCode.DP_SUCCESS, reader.UpdateLed(LedId.ALL, LedCommand.ON));
            // Casts pass values outside the defined LED ids, modes and commands, and each one is
            // refused.
            Assert.Equal(ResultCode.DP_INVALID_PARAMETER, reader.ConfigureLed((LedId)2, LedMode.CUSTOM));
            Assert.Equal(ResultCode.DP_INVALID_PARAMETER, reader.ConfigureLed(LedId.MAIN, (LedMode)3));
            Assert.Equal(ResultCode.DP_INVALID_PARAMETER, reader.UpdateLed(LedId.MAIN, (LedCommand)2));
        }
    }
}
