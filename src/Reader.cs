using System;
using System.Text;
using System.Runtime.InteropServices;

namespace DPUruNet
{
    /// <summary>
    ///   Encapsulates a fingerprint reader and its capabilities.
    /// </summary>
    public class Reader : IDisposable
    {
        /// <summary>
        /// Null whenever no device is open. Every public operation checks it first and returns
        /// DP_INVALID_DEVICE. Any exception from a native call disposes it and sets it back to
        /// null, so the reader must be opened again before further use.
        /// </summary>
        private ReaderHandle m_handle;

        /// <summary>
        ///   The reader's capabilities.
        /// </summary>
        private ReaderCapabilities m_capabilities;

        /// <summary>
        ///   Size of the capture buffer, kept between stream images.
        /// </summary>
        private int captureSize;

        /// <summary>
        ///   Delegate used to invoke the client callback function(s).
        /// </summary>
        /// <param name = "result">Result of the capture operation.</param>
        public delegate void CaptureCallback(CaptureResult result);

        /// <summary>
        ///   A reader's description.
        /// </summary>
        private ReaderDescription m_description;

        /// <summary>
        ///   A reader's status.
        /// </summary>
        private ReaderStatus m_status;

        /// <summary>
        ///   The client-provided function to call when a capture operation is complete.
        /// </summary>
        public event CaptureCallback On_Captured;

        /// <summary>
        /// Delegate used to receive notification of capture completion.
        /// </summary>
        private NativeMethods.Callback m_callbackFunction;

        /// <summary>
        /// Set by ReaderCollection when the device is found. Open refuses to run while it is null,
        /// and its Name is the string handed to the native open call.
        /// </summary>
        public ReaderDescription Description
        {
            get { return m_description; }
            set { m_description = value; }
        }

        /// <summary>
        /// Replaced on every GetStatus call, including calls whose result code is not DP_SUCCESS,
        /// so check that code before reading this.
        /// </summary>
        public ReaderStatus Status
        {
            get { return m_status; }
            set { m_status = value; }
        }

        /// <summary>
        /// Filled by Open right after the device opens. GetImage and CaptureAsync accept only
        /// resolutions listed here. Open closes the handle again when this cannot be read, so an
        /// open handle always comes with capabilities.
        /// </summary>
        public ReaderCapabilities Capabilities
        {
            get { return m_capabilities; }
            set { m_capabilities = value; }
        }

        public Reader()
        {
            // The delegate passed to the native async capture is kept in a field so it lives as
            // long as this Reader. A delegate referenced only by native code can be collected by
            // the garbage collector while the library may still call it.
            m_callbackFunction = new NativeMethods.Callback(Capture_Callback);
        }

        /// <summary>
        ///   Gets a biometric sample from a fingerprint reader.
        /// </summary>
        /// <param name = "format">The image format to use for the sample.</param>
        /// <param name = "processing">The processing to use on this sample.</param>
        /// <param name = "timeout">Maximum amount of time to wait for capture to complete.</param>
        /// <param name = "resolution">Resolution (PPI) of the sample.</param>
        /// <param name = "isStream">Were we called from GetStreamImage()?</param>
        /// <returns>A CaptureResult object.</returns>
        /// <remarks>
        ///   <para>
        ///     If Errors.DP_SUCCESS is returned, CaptureResult contains a valid Data.Fid object. 
        ///     Refer to your device's documentation for reader specific information.
        ///   </para>
        ///   <para><strong>Typical number of lines of code: 18</strong></para>
        /// </remarks>
        private CaptureResult GetImage(Constants.Formats.Fid format,
            Constants.CaptureProcessing processing,
            int timeout,
            int resolution,
            bool isStream)
        {
            // Shared by Capture and GetStreamImage. The native calls use a two-step size protocol:
            // a call with a null buffer must answer DP_MORE_DATA and put the needed byte count in
            // captureSize, then a second call fills a buffer of that size. In stream mode the size
            // is cached between images, so the query step is skipped while captureSize is nonzero.
            using (Tracer tracer = new Tracer("Reader::GetImage"))
            {
                Constants.ResultCode resultCode = Constants.ResultCode.DP_FAILURE;

                Fid fid = null;

                IntPtr pFid = IntPtr.Zero;

                // The reader was never opened, or was released after a native failure, so the
                // request is refused without touching native code. int.MaxValue is the score used
                // for requests rejected before any capture.
                if (m_handle == null || m_handle.DangerousGetHandle() == IntPtr.Zero)
                {
                    return new CaptureResult(Constants.ResultCode.DP_INVALID_DEVICE,
                        Constants.CaptureQuality.DP_QUALITY_CANCELED,
                        int.MaxValue,
                        null);
                }

                // Make sure the requested resolution is supported by the reader.
                bool resOk = false;
                // Requires an exact match against the list read at open time; an empty list
                // rejects every resolution.
                foreach (int res in Capabilities.Resolutions)
                {
                    if (resolution == res) resOk = true;
                }
                if (resOk == false)
                {
                    return new CaptureResult(Constants.ResultCode.DP_INVALID_PARAMETER,
                        Constants.CaptureQuality.DP_QUALITY_CANCELED,
                        int.MaxValue,
                        null);
                }

                // Timeouts below -1 are rejected; -1 and all larger values go to the native
                // capture unchanged. Stream mode never uses the value, because
                // dpfpdd_get_stream_image takes no timeout.
                if (timeout >= -1)
                {
                    try
                    {
                        // Prepare the capture parameter structure.
                        NativeMethods.DPFPDD_CAPTURE_PARAM parms = new NativeMethods.DPFPDD_CAPTURE_PARAM();
                        // Each native struct carries its own marshalled size, so the size must be
                        // set before the call reads it.
                        parms.size = Marshal.SizeOf(parms);
                        parms.image_fmt = format;
                        parms.image_proc = processing;
                        parms.image_res = resolution;

                        // Prepare the capture results structure.
                        NativeMethods.DPFPDD_CAPTURE_RESULT captureResults = new NativeMethods.DPFPDD_CAPTURE_RESULT();
                        captureResults.size = Marshal.SizeOf(captureResults);

                        // A single capture always queries the size again. A stream image queries
                        // it only while captureSize is 0, which holds before the first image and
                        // after StartStreaming, StopStreaming or CancelCapture.
                        if (captureSize == 0 || isStream == false)
                        {
                            // Zero out the captureSize.
                            captureSize = 0;

                            // Invoke the SDK to get the length of the fingerprint (or stream).
                            if (isStream)
                            {
                                resultCode = NativeMethods.dpfpdd_get_stream_image(
                                    m_handle.DangerousGetHandle(),
                                    ref parms,
                                    ref captureResults,
                                    ref captureSize, // Grab the length
                                    pFid); // NULL
                            }
                            else
                            {
                                // With a null buffer the call only reports the length. Any code
                                // other than DP_MORE_DATA ends the request just below.
                                resultCode = NativeMethods.dpfpdd_capture(
                                    m_handle.DangerousGetHandle(),
                                    ref parms,
                                    timeout,
                                    ref captureResults,
                                    ref captureSize, // Grab the length
                                    pFid); // NULL
                            }
                            tracer.TraceResult((int)resultCode);

                            // Check for failure.  Anything other than DP_MORE_DATA
                            // means no image size was reported.
                            if (resultCode != Constants.ResultCode.DP_MORE_DATA)
                            {
                                // Every code other than DP_MORE_DATA returns here, even
                                // DP_SUCCESS, since without a size there is no buffer to fill.
                                // Quality is always DP_QUALITY_READER_FAILED on this path.
                                return new CaptureResult(resultCode,
                                    Constants.CaptureQuality.DP_QUALITY_READER_FAILED,
                                    captureResults.score,
                                    null);
                            }
                        }

                        // Allocate enough memory to hold the full structure.
                        IntPtr pData = Marshal.AllocHGlobal(captureSize);
                        // AllocHGlobal does not clear memory, so this zero-filled array is first
                        // copied over pData to blank it. The same array later receives the image.
                        byte[] imageData = new byte[captureSize];

                        // The finally frees pData on every exit, including the early return for
                        // DP_MORE_DATA and any exception from the native call.
                        try
                        {
                            // Blank the data.
                            Marshal.Copy(imageData, 0, pData, captureSize);

                            // Call the single threaded capture/get image function...
                            if (!isStream)
                            {
                                resultCode = NativeMethods.dpfpdd_capture(
                                    m_handle.DangerousGetHandle(),
                                    ref parms,
                                    timeout,
                                    ref captureResults,
                                    ref captureSize, // Length of the image
                                    pData); // Captured image data
                            }
                            else
                            {
                                resultCode = NativeMethods.dpfpdd_get_stream_image(
                                    m_handle.DangerousGetHandle(),
                                    ref parms,
                                    ref captureResults,
                                    ref captureSize, // Length of the image
                                    pData); // Captured image data
                            }
                            // captureSize now holds the length reported by this call and is kept
                            // for the next stream image. On DP_MORE_DATA, the retry below relies
                            // on that update. Stream mode reuses the new size without another
                            // query, while a single capture starts over with a fresh query. For
                            // example, with 90000 bytes cached and 120000 needed, the retry
                            // allocates 120000.
                            tracer.TraceResult((int)resultCode);

                            // The cached size was too small: get the image again with the size reported.
                            if (resultCode == Constants.ResultCode.DP_MORE_DATA) return GetImage(format, processing, timeout, resolution, isStream);

                            // Prepare the image.
                            Array.Resize(ref imageData, captureSize);
                            // After the resize the array length equals the reported size, so only
                            // valid bytes are copied out. For example, a 120000-byte buffer with
                            // 118500 reported yields 118500 bytes.
                            Marshal.Copy(pData, imageData, 0, captureSize);
                        }
                        finally
                        {
                            // Release pData
                            Marshal.FreeHGlobal(pData);
                        }

                        // An empty image leaves fid null. The result still carries the native
                        // code, quality and score.
                        if (imageData != null && imageData.Length > 0)
                        {
                            fid = new Fid(imageData, (int)format, Constants.WRAPPER_VERSION);
                        }

                        return new CaptureResult(resultCode, captureResults.quality, captureResults.score, fid);
                    }
                    catch (Exception ex)
                    {
                        // Any exception, managed or native, releases the handle, leaving the
                        // reader unusable until opened again. The caller sees only DP_FAILURE; the
                        // original message goes to the trace.
                        if (m_handle != null)
                        {
                            // Dispose closes the device through ReaderHandle.ReleaseHandle. The
                            // raw value is then cleared and the field dropped, so the checks at
                            // the top of each method report DP_INVALID_DEVICE.
                            m_handle.Dispose();
                            m_handle.DangerousSetHandle(IntPtr.Zero);
                            m_handle = null;
                        }
                        tracer.Trace(ex.Message);
                        throw new SDKException(Constants.ResultCode.DP_FAILURE, String.Empty, null);
                    }
                }
                else
                {
                    return new CaptureResult(Constants.ResultCode.DP_INVALID_PARAMETER,
                        Constants.CaptureQuality.DP_QUALITY_CANCELED,
                        int.MaxValue,
                        null);
                }
            }
        }

        /// <summary>
        ///   Gets a biometric sample from a fingerprint reader.
        /// </summary>
        /// <param name = "format">The image format to use for the sample.</param>
        /// <param name = "processing">The processing to use on this sample.</param>
        /// <param name = "timeout">Maximum amount of time to wait for capture to complete.</param>
        /// <param name = "resolution">Resolution (PPI) of the sample.</param>
        /// <returns>A CaptureResult object.</returns>
        /// <remarks>
        ///   <para>
        ///     If Errors.DP_SUCCESS is returned, CaptureResult contains a valid Fid.Data object. 
        ///     Refer to your device's documentation for reader specific information.
        ///   </para>
        ///   <para><strong>Typical number of lines of code: 4</strong></para>
        /// </remarks>
        public CaptureResult Capture(Constants.Formats.Fid format,
            Constants.CaptureProcessing processing,
            int timeout,
            int resolution)
        {
            // Blocking capture; both the size query and the data call receive this timeout.
            return GetImage(format, processing, timeout, resolution, false);
        }

        /// <summary>
        ///   Starts an asynchronous capture with the specified format.
        /// </summary>
        /// <remarks>
        ///   <para>
        ///     Typical number of lines of code: 5
        ///   </para>
        /// </remarks>
        /// <param name = "format">The format of the fingerprint image.</param>
        /// <param name = "processing">The processing to be performed on the captured image.</param>
        /// <param name = "resolution">The resolution (ppi) of the captured image.</param>
        public Constants.ResultCode CaptureAsync(Constants.Formats.Fid format,
            Constants.CaptureProcessing processing,
            int resolution)
        {
            // Returns as soon as the native library accepts the request. The image arrives later
            // through Capture_Callback, which raises On_Captured.
            using (Tracer tracer = new Tracer("Reader::CaptureAsync"))
            {
                if (m_handle == null || m_handle.DangerousGetHandle() == IntPtr.Zero)
                {
                    return Constants.ResultCode.DP_INVALID_DEVICE;
                }

                // Make sure the requested resolution is supported by the reader.
                bool resOk = false;
                foreach (int res in Capabilities.Resolutions)
                {
                    if (resolution == res) resOk = true;
                }
                // Same resolution rule as GetImage; rejected requests never reach the native
                // library.
                if (resOk == false) return Constants.ResultCode.DP_INVALID_PARAMETER;

                try
                {
                    NativeMethods.DPFPDD_CAPTURE_PARAM parms = new NativeMethods.DPFPDD_CAPTURE_PARAM();
                    parms.size = Marshal.SizeOf(parms);
                    parms.image_fmt = format;
                    parms.image_proc = processing;
                    parms.image_res = resolution;

                    // The context is IntPtr.Zero and Capture_Callback never reads it. The delegate
                    // passed is the field built in the constructor rather than a new instance, so
                    // it stays reachable.
                    return NativeMethods.dpfpdd_capture_async(m_handle.DangerousGetHandle(),
                        ref parms,
                        IntPtr.Zero,
                        m_callbackFunction);
                }
                catch (Exception)
                {
                    if (m_handle != null)
                    {
                        m_handle.Dispose();
                        m_handle.DangerousSetHandle(IntPtr.Zero);
                        m_handle = null;
                    }
                    throw new SDKException(Constants.ResultCode.DP_FAILURE, String.Empty, null);
                }
            }
        }

        /// <summary>
        /// Clears any registered client callback functions.
        /// </summary>
        private void ClearEvents()
        {
            // Removing every entry of the invocation list leaves On_Captured null, so a capture
            // that finishes after Dispose finds no handler.
            using (Tracer tracer = new Tracer("Reader::ClearEvents"))
            {
                if (On_Captured != null)
                {
                    Delegate[] clients = On_Captured.GetInvocationList();
                    foreach (CaptureCallback callback in clients)
                    {
                        On_Captured -= callback;
                    }
                }
            }
        }

        /// <summary>
        ///   Reader callback handling capture result and associated data. 
        /// </summary>
        /// <param name = "callback_context">Callback context given to dpfpdd_capture_async.</param>
        /// <param name = "reserved">Currently not used, set to zero.</param>
        /// <param name = "callback_data_size">Callback_data structure size in bytes.</param>
        /// <param name = "callback_data">Pointer to callback-specific data</param>
        private void Capture_Callback(IntPtr callback_context,
            int reserved,
            int callback_data_size,
            ref NativeMethods.DPFPDD_CAPTURE_CALLBACK_DATA_0 callback_data)
        {
            // Runs when the native library completes an asynchronous capture. Image bytes are
            // copied out only when the success flag is exactly 1. Otherwise the handlers still
            // receive the error code, quality and score, with a null Fid.
            using (Tracer tracer = new Tracer("Reader::Capture_Callback"))
            {
                Fid captureResult = null;

                if (callback_data.result.success.Equals(1))
                {
                    captureResult = new Fid(PointerUtilities.GetPointerBytes(callback_data.image_data, callback_data.image_size),
                        (int)callback_data.parms.image_fmt,
                        Constants.WRAPPER_VERSION);
                }

                // Invoke all client callback methods...
                CaptureCallback handler = On_Captured;
                // The event was copied to a local first, so an unsubscribe between this check and
                // the call cannot make it null.
                if (handler != null)
                {
                    // The native error value is cast straight to ResultCode, so the two must share
                    // the same numbering.
                    handler(new CaptureResult((Constants.ResultCode)callback_data.error,
                        callback_data.result.quality,
                        callback_data.result.score,
                        captureResult));
                }
            }
        }

        /// <summary>
        ///   Cancels the capturing if possible.
        /// </summary>
        public Constants.ResultCode CancelCapture()
        {
            // Clearing captureSize makes the next stream image query its length again. Without an
            // open handle this returns DP_INVALID_DEVICE.
            using (Tracer tracer = new Tracer("Reader::CancelCapture"))
            {
                if (m_handle != null)
                {
                    if (m_handle.DangerousGetHandle() != IntPtr.Zero)
                    {
                        try
                        {
                            // Zero out captureSize
                            captureSize = 0;
                            return NativeMethods.dpfpdd_cancel(m_handle.DangerousGetHandle());
                        }
                        catch (Exception ex)
                        {
                            if (m_handle != null)
                            {
                                m_handle.Dispose();
                                m_handle.DangerousSetHandle(IntPtr.Zero);
                                m_handle = null;
                            }
                            tracer.Trace(ex.Message);
                            throw new SDKException(Constants.ResultCode.DP_FAILURE, String.Empty, null);
                        }
                    }
                }
                return Constants.ResultCode.DP_INVALID_DEVICE;
            }
        }

        /// <summary>
        ///   Initializes streaming.
        /// </summary>
        /// <remarks>
        ///   <para>
        ///     Typical number of lines of code: 4
        ///   </para>
        /// </remarks>
        public Constants.ResultCode StartStreaming()
        {
            // Clears the cached stream size, so the first GetStreamImage of a session always asks
            // the device for its length.
            using (Tracer tracer = new Tracer("Reader::StartStreaming"))
            {
                if (m_handle != null)
                {
                    if (m_handle.DangerousGetHandle() != IntPtr.Zero)
                    {
                        try
                        {
                            // Zero out captureSize
                            captureSize = 0;
                            return NativeMethods.dpfpdd_start_stream(m_handle.DangerousGetHandle());
                        }
                        catch (Exception ex)
                        {
                            if (m_handle != null)
                            {
                                m_handle.Dispose();
                                m_handle.DangerousSetHandle(IntPtr.Zero);
                                m_handle = null;
                            }
                            tracer.Trace(ex.Message);
                            throw new SDKException(Constants.ResultCode.DP_FAILURE, String.Empty, null);
                        }
                    }
                }
                return Constants.ResultCode.DP_INVALID_DEVICE;
            }
        }

        /// <summary>
        ///   Gets an image of a fingerprint in its current state (uses C++
        ///   dpfpdd_get_stream_image function).
        /// </summary>
        /// <param name = "format">Image format type.</param>
        /// <param name = "processing">Capture processing options.</param>
        /// <param name = "resolution">Resolution in Pixel Per Inch (PPI).</param>
        public CaptureResult GetStreamImage(Constants.Formats.Fid format,
            Constants.CaptureProcessing processing,
            int resolution)
        {
            // Timeout 0 only satisfies GetImage's range check; the stream call never receives it.
            return GetImage(format, processing, 0, resolution, true);
        }

        /// <summary>
        ///   Ends video/streaming data capture.
        /// </summary>
        /// <remarks>
        ///   <para>
        ///     Typical number of lines of code: 4
        ///   </para>
        /// </remarks>
        public Constants.ResultCode StopStreaming()
        {
            // Also clears the cached size, so a later session cannot reuse a length from this one.
            using (Tracer tracer = new Tracer("Reader::StopStreaming"))
            {
                if (m_handle != null)
                {
                    if (m_handle.DangerousGetHandle() != IntPtr.Zero)
                    {
                        try
                        {
                            // Zero out captureSize
                            captureSize = 0;
                            return NativeMethods.dpfpdd_stop_stream(m_handle.DangerousGetHandle());
                        }
                        catch (Exception ex)
                        {
                            if (m_handle != null)
                            {
                                m_handle.Dispose();
                                m_handle.DangerousSetHandle(IntPtr.Zero);
                                m_handle = null;
                            }
                            tracer.Trace(ex.Message);
                            throw new SDKException(Constants.ResultCode.DP_FAILURE, String.Empty, null);
                        }
                    }
                }
                return Constants.ResultCode.DP_INVALID_DEVICE;
            }
        }

        /// <summary>
        /// Opens the reader based on the specified priority.
        /// </summary>
        /// <param name="priority">Exclusive priority indicates only your application will be
        /// able to communicate with this Reader.  Cooperative priority
        /// indicates that other applications can communicate with the Reader.</param>
        public Constants.ResultCode Open(Constants.CapturePriority priority)
        {
            // Priority goes unchanged to the native open. On success the capabilities are read at
            // once, and if that read fails the handle is closed again.
            using (Tracer tracer = new Tracer("Reader::Open"))
            {
                // Force the use of a reader returned from ReaderCollection.GetReaders
                if (m_description == null)
                {
                    // A Reader built with the public constructor has no description, so it has no
                    // device name to open.
                    throw new SDKException(Constants.ResultCode.DP_FAILURE,
                        @"Only Reader objects returned from ReaderCollection.GetReaders may be used.",
                        null);
                }

                // Convert the reader name to an IntPtr, using UTF8 encoding. 
                byte[] data = Encoding.UTF8.GetBytes(String.Format("{0}\0", m_description.Name));
                // The buffer holds the UTF-8 name plus the NUL appended above; for example, "ABC"
                // gives 4 bytes.
                IntPtr pName = Marshal.AllocHGlobal(data.Length);
                Marshal.Copy(data, 0, pName, data.Length);

                // Open the reader.
                Constants.ResultCode ret = NativeMethods.DpfpddOpenExt(pName, priority, ref m_handle);

                // Trace.
                tracer.Trace(String.Format("dpfpdd_open_ext called, returned handle {0}, result {1}",
                    m_handle.DangerousGetHandle().ToString(), ret.ToString()));

                // Free pName
                Marshal.FreeHGlobal(pName);

                // pName has already been freed because the native call returned. From here on, any
                // failure or exception leaves m_handle null.
                try
                {
                    // Any handle object left by a failed open is disposed, so no half-open state
                    // remains.
                    if (!ret.Equals(Constants.ResultCode.DP_SUCCESS))
                    {
                        // Error! Release the handle.
                        if (m_handle != null)
                        {
                            m_handle.Dispose();
                            m_handle.DangerousSetHandle(IntPtr.Zero);
                            m_handle = null;
                        }
                        return ret;
                    }
                    else
                    {
                        // Save this reader's capeabilities.
                        Constants.ResultCode result = GetDeviceCapabilities();
                        // Both branches return result. The failure branch first releases the
                        // handle so that GetImage never runs without Capabilities.
                        if (!result.Equals(Constants.ResultCode.DP_SUCCESS))
                        {
                            // No capabilities: release the handle.
                            m_handle.Dispose();
                            m_handle.DangerousSetHandle(IntPtr.Zero);
                            m_handle = null;
                            return result;
                        }

                        return result;
                    }
                }
                catch (Exception ex)
                {
                    if (m_handle != null)
                    {
                        m_handle.Dispose();
                        m_handle.DangerousSetHandle(IntPtr.Zero);
                        m_handle = null;
                    }
                    tracer.Trace(ex.Message);
                    throw new SDKException(Constants.ResultCode.DP_FAILURE, String.Empty, null);
                }
            }
        }

        /// <summary>
        /// Gets the device capabilities for this reader.
        /// </summary>
        private Constants.ResultCode GetDeviceCapabilities()
        {
            // Runs only from Open, with a freshly opened handle. Capabilities is replaced only
            // when the native call succeeds.
            using (Tracer tracer = new Tracer("Reader::GetDeviceCapabilities"))
            {
                try
                {
                    // Create a structure.
                    NativeMethods.DPFPDD_DEV_CAPS pDCaps = new NativeMethods.DPFPDD_DEV_CAPS();

                    // Set the structure size.
                    pDCaps.size = Marshal.SizeOf(pDCaps);

                    // Get the device capabilities.
                    Constants.ResultCode ret = NativeMethods.dpfpdd_get_device_capabilities(
                        m_handle.DangerousGetHandle(), ref pDCaps);

                    if (ret.Equals(Constants.ResultCode.DP_SUCCESS))
                    {
                        // Only resolution_cnt entries are copied from the fixed native array; a
                        // count of 2 copies resolutions[0] and resolutions[1].
                        int[] intArray = new int[pDCaps.resolution_cnt];

                        // Copy the overly-complex native array to our C# int array.
                        for (int i = 0; i < intArray.Length; i++)
                        {
                            intArray[i] = pDCaps.resolutions[i];
                        }

                        // Save the native capabilities in a nice, friendly object.
                        Capabilities = new ReaderCapabilities(pDCaps.can_capture_image != 0,
                            pDCaps.can_stream_image != 0,
                            pDCaps.can_extract_features != 0,
                            pDCaps.can_match != 0,
                            pDCaps.can_identify != 0,
                            pDCaps.has_fp_storage != 0,
                            pDCaps.has_pwr_mgmt != 0,
                            pDCaps.has_calibration != 0,
                            pDCaps.piv_compliant != 0,
                            intArray,
                            pDCaps.indicator_type);
                    }
                    return ret;
                }
                catch (Exception ex)
                {
                    if (m_handle != null)
                    {
                        m_handle.Dispose();
                        m_handle.DangerousSetHandle(IntPtr.Zero);
                        m_handle = null;
                    }
                    tracer.Trace(ex.Message);
                    throw new SDKException(Constants.ResultCode.DP_FAILURE, String.Empty, null);
                }
            }
        }

        /// <summary>
        /// Clears client callbacks and releases the reader handle.
        /// </summary>
        public void Dispose()
        {
            // Can be called repeatedly. Events are cleared first so no client handler remains, and
            // a null handle returns early.
            using (Tracer tracer = new Tracer("Reader::Dispose"))
            {
                try
                {
                    // Remove client callbacks
                    ClearEvents();

                    if (m_handle == null) return;

                    m_handle.Dispose();
                    // The raw value is cleared only if still nonzero; either way the field is
                    // dropped.
                    if (m_handle.DangerousGetHandle() != IntPtr.Zero) m_handle.DangerousSetHandle(IntPtr.Zero);
                    m_handle = null;
                }
                catch
                {
                    // If clearing events or closing throws, the release is attempted again here
                    // and the exception is not rethrown. Disposing a SafeHandle a second time has
                    // no effect.
                    if (m_handle == null) return;

                    m_handle.Dispose();
                    m_handle.DangerousSetHandle(IntPtr.Zero);
                    m_handle = null;
                }
            }
        }

        /// <summary>
        ///   Starts reader calibration.
        /// </summary>
        /// <remarks>
        ///  <para>
        ///     Typical number of lines of code: 4
        ///   </para>
        /// </remarks>
        public Constants.ResultCode Calibrate()
        {
            using (Tracer tracer = new Tracer("Reader::Calibrate"))
            {
                if (m_handle != null)
                {
                    if (m_handle.DangerousGetHandle() != IntPtr.Zero)
                    {
                        try
                        {

                            // The native code is returned as is, failures included; only an
                            // exception releases the handle.
                            Constants.ResultCode ret = NativeMethods.dpfpdd_calibrate(m_handle.DangerousGetHandle());
                            tracer.TraceResult((int)ret);
                            return ret;
                        }
                        catch (Exception ex)
                        {
                            if (m_handle != null)
                            {
                                m_handle.Dispose();
                                m_handle.DangerousSetHandle(IntPtr.Zero);
                                m_handle = null;
                            }
                            tracer.Trace(ex.Message);
                            throw new SDKException(Constants.ResultCode.DP_FAILURE, String.Empty, null);
                        }
                    }
                }
                return Constants.ResultCode.DP_INVALID_DEVICE;
            }
        }

        /// <summary>
        ///   Gets the status of the reader.
        /// </summary>
        /// <remarks>
        /// <para>
        ///     Typical number of lines of code: 5
        ///   </para>
        /// </remarks>
        public Constants.ResultCode GetStatus()
        {
            using (Tracer tracer = new Tracer("Reader::GetStatus"))
            {
                if (m_handle != null)
                {
                    if (m_handle.DangerousGetHandle() != IntPtr.Zero)
                    {
                        try
                        {
                            NativeMethods.DPFPDD_DEV_STATUS pStatus = new NativeMethods.DPFPDD_DEV_STATUS();
                            pStatus.size = Marshal.SizeOf(pStatus);

                            Constants.ResultCode ret = NativeMethods.dpfpdd_get_device_status(m_handle.DangerousGetHandle(), ref pStatus);
                            // Status is rebuilt from the struct whatever ret is, starting from
                            // default field values.
                            Status = new ReaderStatus(pStatus.status, pStatus.finger_detected, pStatus.data);
                            tracer.TraceResult((int)ret);
                            return ret;
                        }
                        catch (Exception ex)
                        {
                            if (m_handle != null)
                            {
                                m_handle.Dispose();
                                m_handle.DangerousSetHandle(IntPtr.Zero);
                                m_handle = null;
                            }
                            tracer.Trace(ex.Message);
                            throw new SDKException(Constants.ResultCode.DP_FAILURE, String.Empty, null);
                        }
                    }
                }
                return Constants.ResultCode.DP_INVALID_DEVICE;
            }
        }

        /// <summary>
        ///   Resets the reader to its initialized state.
        /// </summary>
        /// <remarks>
        ///   <para>
        ///     Typical number of lines of code: 4
        ///   </para>
        /// </remarks>
        public Constants.ResultCode Reset()
        {
            using (Tracer tracer = new Tracer("Reader::Reset"))
            {
                if (m_handle != null)
                {
                    if (m_handle.DangerousGetHandle() != IntPtr.Zero)
                    {
                        try
                        {
                            // A reset keeps the handle open; only an exception closes it.
                            Constants.ResultCode ret = NativeMethods.dpfpdd_reset(m_handle.DangerousGetHandle());
                            tracer.TraceResult((int)ret);
                            return ret;
                        }
                        catch (Exception ex)
                        {
                            if (m_handle != null)
                            {
                                m_handle.Dispose();
                                m_handle.DangerousSetHandle(IntPtr.Zero);
                                m_handle = null;
                            }
                            tracer.Trace(ex.Message);
                            throw new SDKException(Constants.ResultCode.DP_FAILURE, String.Empty, null);
                        }
                    }
                }
                return Constants.ResultCode.DP_INVALID_DEVICE;
            }
        }

        /// <summary>
        /// Configures the LED on the fingerprint device.
        /// </summary>
        /// <param name="id">LED configuration ID.</param>
        /// <param name="mode">LED configuration mode.</param>
        /// <remarks>
        ///  <para>
        ///     Typical number of lines of code: 4
        ///   </para>
        /// </remarks>
        public Constants.ResultCode ConfigureLed(Constants.LedId id, Constants.LedMode mode)
        {
            using (Tracer tracer = new Tracer("Reader::ConfigureLed"))
            {
                if (m_handle != null)
                {
                    if (m_handle.DangerousGetHandle() != IntPtr.Zero)
                    {
                        try
                        {
                            Constants.ResultCode ret = NativeMethods.dpfpdd_led_config(m_handle.DangerousGetHandle(), id, mode, IntPtr.Zero);
                            tracer.TraceResult((int)ret);
                            return ret;
                        }
                        catch (Exception ex)
                        {
                            if (m_handle != null)
                            {
                                m_handle.Dispose();
                                m_handle.DangerousSetHandle(IntPtr.Zero);
                                m_handle = null;
                            }
                            tracer.Trace(ex.Message);
                            throw new SDKException(Constants.ResultCode.DP_FAILURE, String.Empty, null);
                        }
                    }
                }
                return Constants.ResultCode.DP_INVALID_DEVICE;
            }
        }

        /// <summary>
        /// Updates the LED details for a device.
        /// </summary>
        /// <param name="id">LED configuration ID.</param>
        /// <param name="command">LED command.</param>
	    /// <remarks>
        ///  <para>
        ///     Typical number of lines of code: 8
        ///   </para>
        /// </remarks>
        public Constants.ResultCode UpdateLed(Constants.LedId id, Constants.LedCommand command)
        {
            using (Tracer tracer = new Tracer("Reader::UpdateLed"))
            {
                if (m_handle != null)
                {
                    if (m_handle.DangerousGetHandle() != IntPtr.Zero)
                    {
                        try
                        {
                            Constants.ResultCode ret = NativeMethods.dpfpdd_led_ctrl(m_handle.DangerousGetHandle(), id, command);
                            tracer.TraceResult((int)ret);
                            return ret;
                        }
                        catch (Exception ex)
                        {
                            if (m_handle != null)
                            {
                                m_handle.Dispose();
                                m_handle.DangerousSetHandle(IntPtr.Zero);
                                m_handle = null;
                            }
                            tracer.Trace(ex.Message);
                            throw new SDKException(Constants.ResultCode.DP_FAILURE, String.Empty, null);
                        }
                    }
                }
                return Constants.ResultCode.DP_INVALID_DEVICE;
            }
        }

        /// <summary>
        ///   Reader description.
        /// </summary>
        public class ReaderDescription
        {
            /// <summary>
            ///   The unique serial number of the reader.
            /// </summary>
            private string m_serialNumber;

            /// <summary>
            ///   The name of the reader.
            /// </summary>
            private string m_name;

            /// <summary>
            ///   The modality of the reader.
            /// </summary>
            private Constants.ReaderModality m_modality;

            /// <summary>
            ///   The technology used by the reader.
            /// </summary>
            private Constants.ReaderTechnology m_technology;

            /// <summary>
            ///   Identification of the reader.
            /// </summary>
            private ReaderId m_id;

            /// <summary>
            ///   Version of the reader.
            /// </summary>
            private ReaderVersion m_version;

            public string SerialNumber
            {
                get { return m_serialNumber; }
            }

            /// <summary>
            /// Name is the key ReaderCollection uses to match devices across refreshes, and the
            /// string Open sends to the native library.
            /// </summary>
            public string Name
            {
                get { return m_name; }
            }

            public Constants.ReaderModality Modality
            {
                get { return m_modality; }
            }

            public Constants.ReaderTechnology Technology
            {
                get { return m_technology; }
            }

            public ReaderId Id
            {
                get { return m_id; }
                set { m_id = value; }
            }

            public ReaderVersion Version
            {
                get { return m_version; }
                set { m_version = value; }
            }

            /// <summary>
            /// Serial number, name, modality and technology are fixed here; Id and Version also
            /// have public setters.
            /// </summary>
            public ReaderDescription(string serialNumber,
                string name,
                Constants.ReaderModality modality,
                Constants.ReaderTechnology technology,
                ReaderId id,
                ReaderVersion version)
            {
                m_serialNumber = serialNumber;
                m_name = name;
                m_modality = modality;
                m_technology = technology;
                Id = id;
                Version = version;
            }

            public class ReaderId
            {
                private string m_vendorName;
                private int m_vendorId;
                private string m_productName;
                private int m_productId;

                public string VendorName { get { return m_vendorName; } }
                public int VendorId { get { return m_vendorId; } }
                public string ProductName { get { return m_productName; } }
                public int ProductId { get { return m_productId; } }

                public ReaderId(string vendorName, int vendorId, string productName, int productId)
                {
                    m_vendorName = vendorName;
                    m_vendorId = vendorId;
                    m_productId = productId;
                    m_productName = productName;
                }
            }

            public class ReaderVersion
            {
                private string m_firmwareVersion;
                private string m_hardwareVersion;

                public string FirmwareVersion { get { return m_firmwareVersion; } }
                public string HardwareVersion { get { return m_hardwareVersion; } }

                /// <summary>
                /// Versions arrive as "major.minor.maintenance" strings built by ReaderCollection;
                /// major 1, minor 2 and maintenance 3 give "1.2.3".
                /// </summary>
                public ReaderVersion(string firmwareVersion, string hardwareVersion)
                {
                    m_firmwareVersion = firmwareVersion;
                    m_hardwareVersion = hardwareVersion;
                }
            }
        }

        /// <summary>
        ///   Gets the status of a fingerprint reader.
        /// </summary>
        public class ReaderStatus
        {
            /// <summary>
            ///   The current status of the reader.
            /// </summary>
            private Constants.ReaderStatuses m_status;

            /// <summary>
            ///   The finger detection status.
            /// </summary>
            private int m_fingerDetected;

            /// <summary>
            ///   The vendor data.
            /// </summary>
            private string m_vendorData;

            public Constants.ReaderStatuses Status { get { return m_status; } }

            /// <summary>
            /// The raw integer from the native status, not converted to a bool.
            /// </summary>
            public int FingerDetected { get { return m_fingerDetected; } }

            public string VendorData { get { return m_vendorData; } }

            public ReaderStatus(Constants.ReaderStatuses status, int fingerDetected, string vendorData)
            {
                m_status = status;
                m_fingerDetected = fingerDetected;
                m_vendorData = vendorData;
            }
        }

        /// <summary>
        /// Capabilities of a fingerprint reader.
        /// </summary>
        public class ReaderCapabilities
        {
            /// <summary>
            ///   Indicates if the reader can capture a fingerprint image.
            /// </summary>
            private bool m_canCapture;

            /// <summary>
            /// Indicates if the reader can stream image data (video).
            /// </summary>
            private bool m_canStream;

            /// <summary>
            /// Indicates if the reader can extract fingerprint features.
            /// </summary>
            private bool m_extractFeatures;

            /// <summary>
            /// Indicates if the reader can match fingerprint features.
            /// </summary>
            private bool m_canMatch;

            /// <summary>
            /// Indicates if the reader can identify the fingerprint features.
            /// </summary>
            private bool m_canIdentify;

            /// <summary>
            /// Indicates the reader has fingerprint storage.
            /// </summary>
            private bool m_hasFingerprintStorage;

            /// <summary>
            /// Indicates the reader can suspend/power down.
            /// </summary>
            private bool m_hasPowerManagement;

            /// <summary>
            /// Indicates the reader has a method for recalibrating.
            /// </summary>
            private bool m_hasCalibration;

            /// <summary>
            /// Indicates the reader complies with Personal Identity Verification standards.
            /// </summary>
            private bool m_PIVCompliant;

            /// <summary>
            ///   The resolutions the reader is capable of.
            /// </summary>
            private int[] m_resolutions;

            /// <summary>
            ///   The reader's indicator type.
            /// </summary>
            private int m_indicatorType;

            public bool CanCapture { get { return m_canCapture; } }
            public bool CanStream { get { return m_canStream; } }
            public bool ExtractFeatures { get { return m_extractFeatures; } }
            public bool CanMatch { get { return m_canMatch; } }
            public bool CanIdentify { get { return m_canIdentify; } }
            public bool HasFingerprintStorage { get { return m_hasFingerprintStorage; } }
            public bool HasPowerManagement { get { return m_hasPowerManagement; } }
            public bool HasCalibration { get { return m_hasCalibration; } }
            public bool PIVCompliant { get { return m_PIVCompliant; } }
            /// <summary>
            /// The array is stored and returned by reference, not copied, so changes to it affect
            /// later resolution checks in GetImage and CaptureAsync.
            /// </summary>
            public int[] Resolutions { get { return m_resolutions; } }
            public int IndicatorType { get { return m_indicatorType; } }

            /// <summary>
            /// The flags have already been converted from native integers, where nonzero means
            /// true.
            /// </summary>
            public ReaderCapabilities(bool canCapture, 
                bool canStream, 
                bool extractFeatures, 
                bool canMatch, 
                bool canIdentify, 
                bool hasFingerprintStorage,
                bool hasPowerManagement,
                bool hasCalibration,
                bool PIVCompliant,
                int[] resolutions,
                int indicatorType)
            {
                m_canCapture = canCapture;
                m_canStream = canStream;
                m_extractFeatures = extractFeatures;
                m_canMatch = canMatch;
                m_canIdentify = canIdentify;
                m_hasFingerprintStorage = hasFingerprintStorage;
                m_hasPowerManagement = hasPowerManagement;
                m_hasCalibration = hasCalibration;
                m_PIVCompliant = PIVCompliant;
                m_resolutions = resolutions;
                m_indicatorType = indicatorType;
            }
        }
    }
}
