using System;
using System.Runtime.InteropServices;
using static DPUruNet.Constants;

namespace DPUruNet
{
    /// <summary>
    /// Class to convert between and to various formats.
    /// </summary>
    public static class Importer
    {
        /// <summary>
        /// Converts from one format to another.
        /// </summary>
        /// <param name="fmdIn">The data to convert in fmd format.</param>
        /// <param name="formatIn">The format of the provided data.</param>
        /// <param name="formatOut">The format to convert to.</param>
        public static DataResult<Fmd> ImportFmd(Byte[] fmdIn, Formats.Fmd formatIn, Formats.Fmd formatOut)
        {
            using (Tracer tracer = new Tracer("Importer::ImportFmd"))
            {
                if (fmdIn == null || fmdIn.Length == 0) return new DataResult<Fmd>(ResultCode.DP_INVALID_PARAMETER);
                // When the formats match, no native conversion runs. The bytes are still parsed,
                // so an unreadable ANSI/ISO record throws DP_FAILURE.
                if (formatIn == formatOut) return new DataResult<Fmd>(ResultCode.DP_SUCCESS, new Fmd(fmdIn, (int)formatOut, WRAPPER_VERSION));

                Fmd fmd = null;
                Int32 outSize = 0;

                //Get intput data pointer.
                IntPtr pIn = PointerUtilities.GetDataIntPtr(fmdIn);

                // set the dll directory path
                NativeMethods.SetDllDirectory();

                //Call once to get required buffer size.
                ResultCode result = NativeMethods.dpfj_fmd_convert(formatIn, pIn, fmdIn.Length, formatOut, IntPtr.Zero, ref outSize);

                // Any other result, or a zero size, skips conversion. The first call's result
                // comes back with a null Fmd.
                if (result.Equals(ResultCode.DP_MORE_DATA) && outSize > 0)
                {
                    //Get pointer location for output.
                    IntPtr pFmdOut = PointerUtilities.GetEmptyDataIntPtr(outSize);

                    try
                    {
                        //Attempt conversion.
                        result = NativeMethods.dpfj_fmd_convert(formatIn, pIn, fmdIn.Length, formatOut, pFmdOut, ref outSize);

                        byte[] bytes = PointerUtilities.GetPointerBytes(pFmdOut, outSize);

                        //If bytes is null or empty, conversion failed, return null value with result.
                        if(bytes != null && bytes.Length > 0)
                            fmd = new Fmd(bytes, (int)formatOut, WRAPPER_VERSION);

                        // The second call's result is returned as is, so a failing code can come
                        // with a null Fmd.
                        return new DataResult<Fmd>(result, fmd);
                    }
                    catch (Exception)
                    {
                        // Any error, including one from the Fmd constructor, is reported only as
                        // DP_FAILURE.
                        throw new SDKException(ResultCode.DP_FAILURE);
                    }
                    finally
                    {
                        // On this path the input buffer is freed here. On the other path it is
                        // freed just before the final return. Either way it is freed exactly once.
                        Marshal.FreeHGlobal(pIn);
                        Marshal.FreeHGlobal(pFmdOut);
                    }
                }

                Marshal.FreeHGlobal(pIn);
                return new DataResult<Fmd>(result, fmd);
            }
        }

        /// <summary>
        /// Converts from one format to another.
        /// </summary>
        /// <param name="fidIn">The data to convert in fid format.</param>
        /// <param name="formatOut">The format to convert to.</param>
        /// <param name="resolutionIn">The resolution of the fidIn data.</param>
        /// <param name="rotate">Rotates the image 90 degrees to the right.</param>
        public static DataResult<Fid> ImportDpFid(Byte[] fidIn, Formats.Fid formatOut, Int32 resolutionIn, bool rotate)
        {
            using (Tracer tracer = new Tracer("Importer::ImportDpFid"))
            {
                // Empty input gives DP_FAILURE here, while ImportFmd gives DP_INVALID_PARAMETER
                // for the same case.
                if (fidIn == null || fidIn.Length == 0) return new DataResult<Fid>(ResultCode.DP_FAILURE);

                Fid fid = null;

                //Get intput data pointer.
                IntPtr pIn = PointerUtilities.GetDataIntPtr(fidIn);
                Int32 outSize = 0;

                // set the dll directory path
                NativeMethods.SetDllDirectory();

                try
                {
                    //Call once to get required buffer size.
                    ResultCode result = NativeMethods.dpfj_dp_fid_convert(pIn, fidIn.Length, formatOut, resolutionIn, rotate, IntPtr.Zero, ref outSize);

                    tracer.TraceResult((int)result);

                    // Only DP_MORE_DATA goes on to the second call. Every other code, success
                    // included, returns with a null Fid.
                    if (!result.Equals(ResultCode.DP_MORE_DATA))
                    {
                        return new DataResult<Fid>(result, fid);
                    }

                    //Get pointer location for output.
                    IntPtr fidPtrOut = PointerUtilities.GetEmptyDataIntPtr(outSize);

                    //Attempt conversion.
                    try
                    {
                        result = NativeMethods.dpfj_dp_fid_convert(pIn, fidIn.Length, formatOut, resolutionIn, rotate, fidPtrOut, ref outSize);

                        byte[] bytes = PointerUtilities.GetPointerBytes(fidPtrOut, outSize);

                        //If bytes is null or empty, conversion failed, return null value with result.
                        if (bytes != null && bytes.Length > 0)
                            fid = new Fid(bytes, (int)formatOut, WRAPPER_VERSION);
                    }
                    catch (Exception ex)
                    {
                        tracer.Trace(ex.Message);
                        // This SDKException is caught again by the outer handler and replaced by a
                        // new DP_FAILURE. Only the message reaches the trace.
                        throw new SDKException(ResultCode.DP_FAILURE);
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(fidPtrOut);
                    }

                    return new DataResult<Fid>(result, fid);
                }
                catch (Exception ex)
                {
                    tracer.Trace(ex.Message);
                    throw new SDKException(ResultCode.DP_FAILURE);
                }
                finally
                {
                    // Runs on every exit, including the early return, so the input buffer is
                    // always released.
                    Marshal.FreeHGlobal(pIn);
                }
            }
        }

        /// <summary>
        /// Stub, for future use.
        /// </summary>
        /// <param name="fidIn">Fid to convert.</param>
        /// <param name="formatIn">Format of fid to convert.</param>
        public static DataResult<Fid> ImportFid(Byte[] fidIn, Formats.Fid formatIn)
        {
            // Nothing is converted. The bytes are wrapped as they are, tagged with formatIn, and a
            // null array goes straight to the Fid constructor.
            return new DataResult<Fid>(ResultCode.DP_SUCCESS, new Fid(fidIn, Convert.ToInt32(formatIn), WRAPPER_VERSION));
        }
    }
}
