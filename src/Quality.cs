using System;
using System.Runtime.InteropServices;
namespace DPUruNet
{
    /// <summary>
    /// Quality calculation functions.
    /// </summary>
    public class Quality
    {
        /// <summary>
        /// Calculates the NFIQ of a Feature Set.
        /// </summary>
        /// <param name="fid">The feature set.</param>
        /// <param name="viewIdx">The view index to calculate quality on.</param>
        /// <param name="nfiq_alg">The quality algorithm to use.</param>
        /// <returns>NFIQ quality score.</returns>
        public static int NfiqFid(Fid fid, int viewIdx, QualityAlgorithm nfiq_alg)
        {
            // The tracer is disposed when the block exits, including on the throw paths.
            using (Tracer tracer = new Tracer("Quality::NfiqFid"))
            {
                IntPtr ptrFid = IntPtr.Zero;
                try
                {
                    // A null fid throws here. The catch below turns that into an SDKException with
                    // DP_FAILURE.
                    ptrFid = PointerUtilities.GetDataIntPtr(fid.Bytes);

                    int nfiq_score = 0;
                    // The size is taken from fid.Bytes, not from the copy. An empty array passes
                    // IntPtr.Zero with size 0.
                    Constants.ResultCode result = NativeMethods.dpfj_quality_nfiq_from_fid(fid.Format, ptrFid, fid.Bytes.Length, viewIdx, nfiq_alg, out nfiq_score);
                    tracer.TraceResult((int)result);
                    // Native failures keep their own code. The exception filter below stops them
                    // from being rewrapped as DP_FAILURE.
                    if (result != Constants.ResultCode.DP_SUCCESS)
                        throw new SDKException(result, "", null);
                    return nfiq_score;
                }
                catch (Exception ex) when (!(ex is SDKException))
                {
                    tracer.Trace(ex.Message);
                    throw new SDKException(Constants.ResultCode.DP_FAILURE, "", ex);
                }
                finally
                {
                    // Runs on success and on both throw paths, so the copy from GetDataIntPtr is
                    // always freed. The zero check covers empty input and failures before
                    // allocation.
                    if (ptrFid != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(ptrFid);
                        ptrFid = IntPtr.Zero;
                    }
                }
            }
        }

        /// <summary>
        /// Calculates the NFIQ of a fingerprint image.
        /// </summary>
        /// <param name="image_width">Width of the image, in pixels.</param>
        /// <param name="image_height">Height of the image, in pixels.</param>
        /// <param name="image_dpi">Resolution of the image, in DPI.</param>
        /// <param name="image_bpp">Bits Per Pixel (BPP).</param>
        /// <param name="image_data">The raw fingerprint image.</param>
        /// <param name="nfiq_alg">The quality algorithm to use.</param>
        /// <returns>NFIQ quality score.</returns>
        public static int NfiqRaw(int image_width, int image_height, int image_dpi, int image_bpp, byte[] image_data, QualityAlgorithm nfiq_alg)
        {
            using (Tracer tracer = new Tracer("Quality::NfiqRaw"))
            {
                IntPtr ptrData = IntPtr.Zero;
                try
                {
                    // Null image_data yields IntPtr.Zero here, then throws on image_data.Length
                    // below, which surfaces as DP_FAILURE.
                    ptrData = PointerUtilities.GetDataIntPtr(image_data);

                    int nfiq_score = 0;
                    // Width, height, DPI and BPP are not checked against the buffer length before
                    // the native call.
                    Constants.ResultCode result = NativeMethods.dpfj_quality_nfiq_from_raw(ptrData, image_data.Length, image_width, image_height, image_dpi, image_bpp, nfiq_alg, out nfiq_score);
                    tracer.TraceResult((int)result);
                    if (result != Constants.ResultCode.DP_SUCCESS)
                        throw new SDKException(result, "", null);
                    return nfiq_score;
                }
                catch (Exception ex) when (!(ex is SDKException))
                {
                    tracer.Trace(ex.Message);
                    throw new SDKException(Constants.ResultCode.DP_FAILURE, "", ex);
                }
                finally
                {
                    // As in NfiqFid, the finally block frees the buffer on every exit path.
                    if (ptrData != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(ptrData);
                        ptrData = IntPtr.Zero;
                    }
                }
            }
        }

    }
}
