// Lists the readers, opens the first, captures one finger and prints the capture's quality and its NFIQ grade.
using System;
using DPUruNet;
using static DPUruNet.Constants;

ReaderCollection readers = ReaderCollection.GetReaders();
foreach (Reader each in readers)
    Console.WriteLine($"Reader: {each.Description.Name}, serial number {each.Description.SerialNumber}");
// The readers are listed before this check, so an empty collection prints nothing and the program
// exits with code 1.
if (readers.Count == 0)
    return 1;

Reader reader = readers[0];
ResultCode opened = reader.Open(CapturePriority.DP_PRIORITY_COOPERATIVE);
if (opened != ResultCode.DP_SUCCESS)
{
    Console.WriteLine($"Open: {opened}");
    return 1;
}

Console.WriteLine("Put a finger on the reader...");
// Only the first resolution the reader reports is used.
CaptureResult capture = reader.Capture(Formats.Fid.ANSI, CaptureProcessing.DP_IMG_PROC_DEFAULT, 10000, reader.Capabilities.Resolutions[0]);
Console.WriteLine($"Capture: {capture.ResultCode}, quality {capture.Quality}");
// NFIQ is computed only for a good capture, from the Fid the result holds as Data.
if (capture.Quality == CaptureQuality.DP_QUALITY_GOOD)
    Console.WriteLine($"NFIQ: {Quality.NfiqFid(capture.Data, 0, QualityAlgorithm.QUALITY_NFIQ_NIST)}");

reader.Dispose();
readers.Dispose();
// The exit code depends only on quality, with 0 for good and 1 otherwise.
return capture.Quality == CaptureQuality.DP_QUALITY_GOOD ? 0 : 1;
