using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
namespace DPUruNet
{
    /// <summary>
    /// Primary class containing the implementation of all external functions from the Digital Persona DLLs.
    /// </summary>
    [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
    internal static class NativeMethods
    {
        /// <summary>
        /// Structs here without a StructLayout attribute still get sequential layout in C#, so
        /// field order is the binary layout the DLLs see. Reordering or inserting a field shifts
        /// every later offset. This one spans 4 + 12 + 12 = 28 bytes.
        /// </summary>
        internal struct DPFPDD_VERSION
        {
            public int size;
            public DPFPDD_VER_INFO lib_ver;
            public DPFPDD_VER_INFO api_ver;
        }

        /// <summary>
        /// Three ints, 12 bytes. It is embedded by value in DPFPDD_VERSION and DPFPDD_HW_VERSION,
        /// so resizing it moves every field after it in both.
        /// </summary>
        internal struct DPFPDD_VER_INFO
        {
            public int major;
            public int minor;
            public int maintenance;
        }

        /// <summary>
        /// The inline byte arrays make this struct non-blittable, so arrays of it are copied rather
        /// than pinned. That is why dpfpdd_query_devices marks its array [In][Out]: without it, the
        /// native writes would not come back. With 4-byte alignment, one element is 4 + 1024 + 384
        /// + 4 + 28 + 4 + 4 = 1452 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct DPFPDD_DEV_INFO
        {
            public int size;

            /// <summary>
            /// Marshaled as exactly 1024 inline bytes, not as a string. CharSet.Unicode does not
            /// change byte array fields, so any text decoding is left to whoever reads these bytes.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1024)]
            public byte[] name;

            /// <summary>
            /// Embedded by value as three 128-byte blocks, 384 bytes in all.
            /// </summary>
            public DPFPDD_HW_DESCR descr;
            public DPFPDD_HW_ID id;
            public DPFPDD_HW_VERSION ver;
            public int modality;
            public int technology;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct DPFPDD_HW_DESCR
        {
            /// <summary>
            /// Each field is a fixed 128-byte inline block. The count must match the native block,
            /// or product_name and serial_num land at the wrong offsets.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
            public byte[] vendor_name;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
            public byte[] product_name;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
            public byte[] serial_num;

        }

        /// <summary>
        /// Int16 is signed, so an identifier of 0x8000 or above reads back negative; 0x8000 arrives
        /// as -32768. Cast to ushort before comparing against unsigned IDs.
        /// </summary>
        internal struct DPFPDD_HW_ID
        {
            public Int16 vendor_id;
            public Int16 product_id;
        }

        /// <summary>
        /// Two 12-byte version blocks plus bcd_rev, 28 bytes in all.
        /// </summary>
        internal struct DPFPDD_HW_VERSION
        {
            public DPFPDD_VER_INFO hw_ver;
            public DPFPDD_VER_INFO fw_ver;
            public int bcd_rev;
        }

        internal struct DPFPDD_DEV_STATUS
        {
            public int size;
            /// <summary>
            /// An enum field is marshaled at its underlying type's size, so the offsets after it
            /// depend on Constants.ReaderStatuses keeping a 4-byte underlying type.
            /// </summary>
            public Constants.ReaderStatuses status;
            public int finger_detected;

            /// <summary>
            /// ByValTStr with SizeConst 1 reserves a single inline character slot. The struct sets
            /// no CharSet, so default ANSI marshaling makes that slot one byte.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1)]
            public string data;
        }

        internal struct DPFPDD_DEV_CAPS
        {
            public int size;
            public int can_capture_image;
            public int can_stream_image;
            public int can_extract_features;
            public int can_match;
            public int can_identify;
            public int has_fp_storage;
            public int indicator_type;
            public int has_pwr_mgmt;
            public int has_calibration;
            public int piv_compliant;
            public int resolution_cnt;

            /// <summary>
            /// Always exactly 10 Int32 slots (40 bytes), whatever resolution_cnt holds. A count
            /// above 10 has no room here.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
            public Int32[] resolutions;
        }

        /// <summary>
        /// Passed by ref to the capture and stream calls and embedded by value in the callback
        /// data, so one layout serves both paths.
        /// </summary>
        internal struct DPFPDD_CAPTURE_PARAM
        {
            public int size;
            /// <summary>
            /// As with the other enum fields, offsets after this depend on the enum keeping a
            /// 4-byte underlying type.
            /// </summary>
            public Constants.Formats.Fid image_fmt;
            public Constants.CaptureProcessing image_proc;
            public int image_res;
        }

        /// <summary>
        /// Embedded in the callback data and filled by the capture calls. With 4-byte enums it
        /// spans 4 + 4 + 4 + 4 + 20 = 36 bytes.
        /// </summary>
        internal struct DPFPDD_CAPTURE_RESULT
        {
            public Int32 size;
            public Int32 success;
            public Constants.CaptureQuality quality;
            public Int32 score;
            public DPFPDD_IMAGE_INFO info;
        }

        /// <summary>
        /// Five Int32 fields, 20 bytes.
        /// </summary>
        internal struct DPFPDD_IMAGE_INFO
        {
            public Int32 size;
            public Int32 width;
            public Int32 height;
            public Int32 res;
            public Int32 bpp;
        }

        /// <summary>
        /// Element type of the array dpfj_identify fills. Three ints and no references make it
        /// blittable, so that array is pinned and written in place; [Out] there keeps results
        /// flowing back if a non-blittable field is added.
        /// </summary>
        internal struct DPFJ_CANDIDATE
        {
            public int pSize;
            public int pFmd_idx;
            public int pView_idx;
        }

        /// <summary>
        /// The marshaler builds a native thunk for this delegate that lives only as long as the
        /// delegate object. Whatever is passed to dpfpdd_capture_async must stay referenced until
        /// the capture ends, or the GC may collect it while native code still holds the thunk. With
        /// no UnmanagedFunctionPointer attribute, the default platform calling convention applies.
        /// </summary>
        internal delegate void Callback(IntPtr callback_context, int reserved, int callback_data_size, ref DPFPDD_CAPTURE_CALLBACK_DATA_0 callback_data);

        /// <summary>
        /// Reaches the callback by ref. image_data is a bare native pointer, so this struct copies
        /// none of the image bytes into managed memory.
        /// </summary>
        internal struct DPFPDD_CAPTURE_CALLBACK_DATA_0
        {
            public Int32 size;
            public Int32 error;
            public DPFPDD_CAPTURE_PARAM parms;
            public DPFPDD_CAPTURE_RESULT result;
            public Int32 image_size;
            /// <summary>
            /// IntPtr is pointer-sized, so this struct is larger in a 64-bit process than in a
            /// 32-bit one.
            /// </summary>
            public IntPtr image_data;
        }

        internal struct DPFPDD_CAPTURE_CALLBACK
        {
            public Int32 context;
            public Int32 reserved;
            public Int32 callback_data;
        }



        /// <summary>
        /// Adds the system directory to the process-wide DLL search path. P/Invoke resolves
        /// dpfj.dll and dpfpdd.dll on the first call into each, so this only affects their lookup
        /// if it runs before that first call.
        /// </summary>
        internal static void SetDllDirectory()
        {
            // The Boolean result is ignored; if the call fails, the default search order stays in
            // effect.
            SetDllDirectory(Environment.SystemDirectory);
        }

        /// <summary>
        /// P/Invokes SetDllDirectory to change the search path.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern Boolean SetDllDirectory(String lpPathName);


        [DllImport("dpfj.dll", CharSet = CharSet.Auto)]
        internal static extern Constants.ResultCode dpfj_fmd_convert(
            Constants.Formats.Fmd formatIn,
            IntPtr imageIn,
            int sizeIn,
            Constants.Formats.Fmd formatOut,
            IntPtr imageOut,
            ref int sizeOut);

        /// <summary>
        /// This function accepts a pointer to a memory buffer containing a Raw wrapped in a container of format "raw" and creates empty container of format "FMD". This function builds the structure header.
        /// </summary>
        /// <param name="imageIn">Pointer to a memory buffer containing an image of the appropriate format.</param>
        /// <param name="size">Buffer Parameter: Size in bytes of the memory pointed to by the input parameter.</param>
        /// <param name="width">Image Width Parameter: The width of the original image from which the Fingerprint Image or Feature Set was extracted. Range: 1 - 5000.</param>
        /// <param name="height">Image Height Parameter: The height of the original image from which the Fingerprint Image or Feature Set was extracted. Range: 1 - 5000.</param>
        /// <param name="dpi">Image Resolution Parameter: The resolution of the image from which the Fingerprint Image or Feature Set was extracted, expressed in dots per inch. Range: 125 - 1000.</param>
        /// <param name="position">CBEFF-defined finger position. Supported values are listed in the constants class in the DPUruNet namespace.</param>
        /// <param name="cbeff_id">The Vendor ID, as defined by the CBEFF specification. (See http://www.itl.nist.gov/div893/biometrics/Biometricvendorregistry.pdf).</param>
        /// <param name="formatOut">Output Format Parameter: The desired format of the output image. The options for this parameter are listed in the enumerations table in the DPUruNet namespace.</param>
        /// <param name="imageOut">A pointer to a memory buffer large enough to contain the output image or Feature Set in the specified format.</param>
        /// <param name="sizeOut">Pointer to a 32-bit integer variable. If this pointer is the null pointer, the function assumes that the value of this parameter is zero. A first call to the function with a null value for this parameter can be used as a means to determine the size of the memory buffer that must be allocated to the parameter pictureOut. If this pointer is not a null pointer, the function sets the value of the variable pointed to by this pointer to the number of bytes to be contained in the pictureOut memory buffer.</param>
        [DllImport("dpfj.dll", CharSet = CharSet.Auto)]
        internal static extern Constants.ResultCode dpfj_create_fmd_from_raw(
            IntPtr imageIn,
            int size,
            int width,
            int height,
            int dpi,
            int position,
            int cbeff_id,
            Constants.Formats.Fmd formatOut,
            IntPtr imageOut,
            ref int sizeOut);

        /// <summary>
        /// This function accepts a pointer to a memory buffer containing an image of "fid", a format "FIR(FID)", or a format "IMG" and creates empty container of format "FMD". This function builds the structure header.
        /// </summary>
        /// <param name="formatIn">Buffer Format Parameter: The format of the input image or Feature Set.</param>
        [DllImport("dpfj.dll", CharSet = CharSet.Auto)]
        internal static extern Constants.ResultCode dpfj_create_fmd_from_fid(
            Constants.Formats.Fid formatIn,
            IntPtr imageIn,
            int size,
            Constants.Formats.Fmd formatOut,
            IntPtr imageOut,
            ref int sizeOut);

        /// <summary>
        /// This function is used to convert a DigitalPersona Fingerprint Image to another Fingerprint Image supported in DigitalPersona SDKs. This function accepts a pointer to a memory buffer containing an image of the appropriate format and color transformation parameters.
        /// </summary>
        [DllImport("dpfj.dll", CharSet = CharSet.Auto)]
        internal static extern Constants.ResultCode dpfj_dp_fid_convert(
            IntPtr imageIn,
            int size,
            Constants.Formats.Fid formatOut,
            int resolution,
            bool rotate180,
            IntPtr imageOut,
            ref int sizeOut);

        /// <summary>
        /// This function detects the fingerprint image transaction and starts the enrollment process.
        /// </summary>
        [DllImport("dpfj.dll", CharSet = CharSet.Auto)]
        internal static extern Constants.ResultCode dpfj_start_enrollment(Constants.Formats.Fmd format);

        /// <summary>
        /// This function saves a fingerprint feature set (FID or FMD) and starts the enrollment process.
        /// If the acquisition result 'pFtrs' is a FID, it should be converted to a FMD by calling the function "DPUruNet.Importer.ImportFid"
        /// </summary>
        [DllImport("dpfj.dll", CharSet = CharSet.Auto)]
        internal static extern Constants.ResultCode dpfj_add_to_enrollment(Constants.Formats.Fmd format, IntPtr image, int size, int index);

        /// <summary>
        /// This function creates an enrollment template in the requested format.
        /// </summary>
        [DllImport("dpfj.dll", CharSet = CharSet.Auto)]
        internal static extern Constants.ResultCode dpfj_create_enrollment_fmd(IntPtr fmdOut, ref int size);

        /// <summary>
        /// This function is used to terminate the enrollment context.
        /// </summary>
        [DllImport("dpfj.dll", CharSet = CharSet.Auto)]
        internal static extern Constants.ResultCode dpfj_finish_enrollment();


        /// <summary>
        /// This function compares two saved fingerprint feature sets.
        /// </summary>
        [DllImport("dpfj.dll", CharSet = CharSet.Auto)]
        internal static extern Constants.ResultCode dpfj_compare(Constants.Formats.Fmd format1, IntPtr image1, int size1, int index1, Constants.Formats.Fmd format2, IntPtr image2, int size2, int index2, ref int score);

        /// <summary>
        /// This function identifies a finger among other fingers and returns the list of possible candidates.
        /// "candidatesOut" is allocated inside the function.
        /// </summary>
        [DllImport("dpfj.dll", CharSet = CharSet.Auto)]
        internal static extern Constants.ResultCode dpfj_identify(
            Constants.Formats.Fmd format1,
            IntPtr image1,
            int size1,
            int index1,
            Constants.Formats.Fmd format,
            int count, //Count of fingerprint images to identify
            IntPtr[] images, //Array of pointers to the fingerprint images
            int[] sizes, //Pointer to array of sizes of each fingerprint image
            int score, //threshold score to consider as possible candidate for verification
            ref int candidateCount, //Size of the output candidate list
            [Out] DPFJ_CANDIDATE[] candidates); //List of possible candidates


        /// <summary>
        /// This function starts the WSQ compress/Extract contexts.
        /// </summary>
        [DllImport("dpfj.dll", CharSet = CharSet.Auto)]
        internal static extern Constants.ResultCode dpfj_start_compression();

        /// <summary>
        /// This function closes the WSQ Compression/Extraction contexts.
        /// </summary>
        [DllImport("dpfj.dll", CharSet = CharSet.Auto)]
        internal static extern Constants.ResultCode dpfj_finish_compression();

        /// <summary>
        /// This function sets the bit rate that WSQ compression will compress to.
        /// The initial value of the bit rate is set in the registry during installation. Calling this function will overwrite this value until SDK is restarted.
        /// </summary>
        /// <param name="bitrate_x100">bitrate x100,  .75 = 75</param>
        /// <param name="tolerance_aw">tolerance in absolute value for compression , Possible values are 0, 5, 10 and 15%.</param>
        [DllImport("dpfj.dll", CharSet = CharSet.Auto)]
        internal static extern Constants.ResultCode dpfj_set_wsq_bitrate(int bitrate_x100, int tolerance_aw);

        /// <summary>
        /// This function sets the minimum size for images compressed into the WSQ format.
        /// </summary>
        /// <param name="size">Minimum size of the file generated after compression not taking into account the .wsq file header.</param>
        /// <param name="tolerance_aw">tolerance in absolute value for compression , Possible values are 0, 5, 10 and 15%.</param>
        [DllImport("dpfj.dll", CharSet = CharSet.Auto)]
        internal static extern Constants.ResultCode dpfj_set_wsq_size(int size, int tolerance_aw);

        /// <summary>
        /// This function will compress a Fmd or Fid to the specified compression format.
        /// </summary>
        [DllImport("dpfj.dll", CharSet = CharSet.Auto)]
        internal static extern Constants.ResultCode dpfj_compress_fid(Constants.Formats.Fid fid_type, IntPtr fid, int fid_size, CompressionAlgorithm compression_alg);

        /// <summary>
        /// This function will compress a fingerprint image to the specified compression format.
        /// </summary>
        [DllImport("dpfj.dll", CharSet = CharSet.Auto)]
        internal static extern Constants.ResultCode dpfj_compress_raw(IntPtr image_data, int image_size, int image_width, int image_height, int image_dpi, int image_bpp, CompressionAlgorithm compression_alg);

        /// <summary>
        /// This function is used to expand an compress DigitalPersona supported image to the DigitalPersona Raw container.
        /// </summary>
        [DllImport("dpfj.dll", CharSet = CharSet.Auto)]
        internal static extern Constants.ResultCode dpfj_expand_fid(Constants.Formats.Fid fid_type, IntPtr fid, int fid_size, CompressionAlgorithm compression_alg);

        /// <summary>
        /// This function is used to expand an compress DigitalPersona supported image to the DigitalPersona Raw container.
        /// </summary>
        [DllImport("dpfj.dll", CharSet = CharSet.Auto)]
        internal static extern Constants.ResultCode dpfj_expand_raw(
            IntPtr image_data,
            int image_size,
            CompressionAlgorithm compression_alg,
            out int image_width,
            out int image_height,
            out int image_dpi,
            out int image_bpp);

        /// <summary>
        /// This function is used to return the compressed image after dpfj_compress_raw, dpfj_compress_fid, dpfj_expand_raw, or dpfj_expand_fid is called.
        /// </summary>
        [DllImport("dpfj.dll", CharSet = CharSet.Auto)]
        internal static extern Constants.ResultCode dpfj_get_processed_data(IntPtr image_data, out int image_size);

        /// <summary>
        /// This function calculates the NIST Finger Image Quality of a fingerprint image in a FID container.
        /// </summary>
        [DllImport("dpfj.dll", CharSet = CharSet.Auto)]
        internal static extern Constants.ResultCode dpfj_quality_nfiq_from_fid(Constants.Formats.Fid fid_type, IntPtr fid, int fid_size, int view_idx, QualityAlgorithm nfiq_alg, out int nfiq_score);

        /// <summary>
        /// This function calculates the NIST Finger Image Quality on a raw image by wrapping DigitalPersona SDK compression and calculations.
        /// </summary>
        [DllImport("dpfj.dll", CharSet = CharSet.Auto)]
        internal static extern Constants.ResultCode dpfj_quality_nfiq_from_raw(IntPtr image_data, int image_size, int image_width, int image_height, int image_dpi, int image_bpp, QualityAlgorithm nfiq_alg, out int nfiq_score);

        /// <summary>
        /// This function tells the SDK to use a particular engine for processing the fingerprint data.
        /// It allows management of the runtime hot-swapping of compatible alternative engines.
        /// </summary>
        [DllImport("dpfj.dll", CharSet = CharSet.Auto)]
        internal static extern Constants.ResultCode dpfj_select_engine(IntPtr hdev, Constants.EngineType engine);




        /// <summary>
        /// Disposes a trace context.
        /// </summary>
        [DllImport("dpfpdd.dll", CharSet = CharSet.Auto)]
        internal static extern void dpfpdd_trace_dispose(IntPtr context);

        /// <summary>
        /// Builds a trace message describing an error and sends it to the trace daemon.
        /// </summary>
        [DllImport("dpfpdd.dll", CharSet = CharSet.Auto)]
        internal static extern void dpfpdd_trace_error(IntPtr context, IntPtr description, int error);

        /// <summary>
        /// Builds a trace message describing an action within the process and sends it to the trace daemon.
        /// </summary>
        [DllImport("dpfpdd.dll", CharSet = CharSet.Auto)]
        internal static extern void dpfpdd_trace(IntPtr context, IntPtr description);

        /// <summary>
        /// Builds a trace message showing a result value and sends it to the trace daemon.
        /// </summary>
        [DllImport("dpfpdd.dll", CharSet = CharSet.Auto)]
        internal static extern void dpfpdd_trace_result(IntPtr context, IntPtr description, int result);

        /// <summary>
        /// Configures an LED
        /// </summary>
        /// <param name="device">Device handle.</param>
        /// <param name="id">LED identifier.</param>
        /// <param name="mode">LED mode.</param>
        /// <param name="reserved">Reserved for future expansions (use DPFPDD_LED_DEFAULT).</param>
        [DllImport("dpfpdd.dll", CharSet = CharSet.Auto)]
        internal static extern Constants.ResultCode dpfpdd_led_config(IntPtr device, Constants.LedId id, Constants.LedMode mode, IntPtr reserved);

        /// <summary>
        /// Controls an LED.
        /// </summary>
        /// <param name="device">Device handle.</param>
        /// <param name="id">LED identifier.</param>
        /// <param name="command">Control command.</param>
        [DllImport("dpfpdd.dll", CharSet = CharSet.Auto)]
        internal static extern Constants.ResultCode dpfpdd_led_ctrl(IntPtr device, Constants.LedId id, Constants.LedCommand command);

        /// <summary>
        /// Closes a device.
        /// </summary>
        /// <param name="device">Device handle.</param>
        [DllImport("dpfpdd.dll", CharSet = CharSet.Auto)]
        internal static extern Constants.ResultCode dpfpdd_close(IntPtr device);

        /// <summary>
        /// Enumerates fingerprint readers attached to a computer.
        /// </summary>
        [DllImport("dpfpdd.dll", CharSet = CharSet.Auto)]
        internal static extern Constants.ResultCode dpfpdd_query_devices(ref Int32 count, [In][Out] DPFPDD_DEV_INFO[] infos);

        /// <summary>
        /// Initializes the Digital Persona Fingerprint Device Driver.
        /// </summary>
        [DllImport("dpfpdd.dll", CharSet = CharSet.Auto)]
        internal static extern Constants.ResultCode dpfpdd_init();

        /// <summary>
        /// Releases the Digital Persona Fingerprint Device Driver.
        /// </summary>
        [DllImport("dpfpdd.dll", CharSet = CharSet.Auto)]
        internal static extern Constants.ResultCode dpfpdd_exit();




        /// <summary>
        /// Opens a device with the specified priority,
        /// </summary>
        /// <param name="name">Device name to open (acquired from dpfpdd_query_devices).</param>
        /// <param name="priority">Valid priority for the device.</param>
        /// <param name="device">If successful, device context for the device.</param>
        [DllImport("dpfpdd.dll", CharSet = CharSet.Auto, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        [SuppressUnmanagedCodeSecurity()]
        internal static extern Constants.ResultCode dpfpdd_open_ext(IntPtr name, Constants.CapturePriority priority, ref IntPtr device);

        /// <summary>
        /// Gets the current status of the device.
        /// </summary>
        [DllImport("dpfpdd.dll", CharSet = CharSet.Auto)]
        [SuppressUnmanagedCodeSecurity()]
        internal static extern Constants.ResultCode dpfpdd_get_device_status(IntPtr device, ref DPFPDD_DEV_STATUS status);

        /// <summary>
        /// Queries the specified device for its capabilities.
        /// </summary>
        [DllImport("dpfpdd.dll", CharSet = CharSet.Auto)]
        [SuppressUnmanagedCodeSecurity()]
        internal static extern Constants.ResultCode dpfpdd_get_device_capabilities(IntPtr device, ref DPFPDD_DEV_CAPS caps);




        /// <summary>
        /// Signals the device driver to start a trace session.
        /// </summary>
        [DllImport("dpfpdd.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        [SuppressUnmanagedCodeSecurity()]
        internal static extern void dpfpdd_trace_start(IntPtr description, ref IntPtr context);

        /// <summary>
        /// Starts the asynchronous capture of a fingerprint.
        /// </summary>
        [DllImport("dpfpdd.dll", CharSet = CharSet.Auto)]
        [SuppressUnmanagedCodeSecurity()]
        internal static extern Constants.ResultCode dpfpdd_capture_async(IntPtr device, ref DPFPDD_CAPTURE_PARAM parms, IntPtr context, Callback callback);

        /// <summary>
        /// Requests fingerprint device calibration.
        /// </summary>
        [DllImport("dpfpdd.dll", CharSet = CharSet.Auto)]
        [SuppressUnmanagedCodeSecurity()]
        internal static extern Constants.ResultCode dpfpdd_calibrate(IntPtr device);

        /// <summary>
        /// Resets a.k.a. cancels a device during a synchronous capture or identification.
        /// </summary>
        [DllImport("dpfpdd.dll", CharSet = CharSet.Auto)]
        [SuppressUnmanagedCodeSecurity()]
        internal static extern Constants.ResultCode dpfpdd_reset(IntPtr device);

        /// <summary>
        /// Gets an image from the device while a stream session is running.
        /// </summary>
        [DllImport("dpfpdd.dll", CharSet = CharSet.Auto)]
        [SuppressUnmanagedCodeSecurity()]
        internal static extern Constants.ResultCode dpfpdd_get_stream_image(IntPtr device, ref DPFPDD_CAPTURE_PARAM parms, ref DPFPDD_CAPTURE_RESULT result, ref Int32 size, IntPtr data);

        /// <summary>
        /// Starts a stream session on a device.
        /// </summary>
        [DllImport("dpfpdd.dll", CharSet = CharSet.Auto)]
        [SuppressUnmanagedCodeSecurity()]
        internal static extern Constants.ResultCode dpfpdd_start_stream(IntPtr device);

        /// <summary>
        /// Stops the stream session on a device.
        /// </summary>
        [DllImport("dpfpdd.dll", CharSet = CharSet.Auto)]
        [SuppressUnmanagedCodeSecurity()]
        internal static extern Constants.ResultCode dpfpdd_stop_stream(IntPtr device);

        /// <summary>
        /// Cancels session on a device.
        /// </summary>
        [DllImport("dpfpdd.dll", CharSet = CharSet.Auto)]
        [SuppressUnmanagedCodeSecurity()]
        internal static extern Constants.ResultCode dpfpdd_cancel(IntPtr device);

        /// <summary>
        /// Synchronously captures a fingerprint.
        /// </summary>
        [DllImport("dpfpdd.dll", CharSet = CharSet.Auto)]
        [SuppressUnmanagedCodeSecurity()]
        internal static extern Constants.ResultCode dpfpdd_capture(IntPtr device, ref DPFPDD_CAPTURE_PARAM parms, int timeout, ref DPFPDD_CAPTURE_RESULT result, ref Int32 size, IntPtr data);

        /// <summary>
        /// The call sits in a finally block because finally blocks are not interrupted by
        /// asynchronous thread aborts. The handle returned by the native open is therefore always
        /// wrapped in a ReaderHandle rather than left unowned.
        /// </summary>
        internal static Constants.ResultCode DpfpddOpenExt(IntPtr name, Constants.CapturePriority priority, ref ReaderHandle device)
        {
            // Only here for definite assignment; the finally block always overwrites it before the
            // return.
            Constants.ResultCode retCode = Constants.ResultCode.DP_FAILURE;

            try { }
            finally
            {
                // Starts at zero, so a failed open leaves a zero handle rather than stale data.
                IntPtr dev = IntPtr.Zero;
                retCode = dpfpdd_open_ext(name, priority, ref dev);
                // device is replaced on every path that returns, even when the open fails. A
                // non-null device therefore does not mean success; only retCode tells.
                device = new ReaderHandle();
                device.DangerousSetHandle(dev);
            }
            return retCode;
        }
    }
}
