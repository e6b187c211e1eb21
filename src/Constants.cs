namespace DPUruNet
{
    public static class Constants
    {
        /// <summary>
        /// Declared const, so assemblies using it copy the value at compile time and must be
        /// rebuilt if it changes.
        /// </summary>
        public const int MAXIMUM_FMD_SIZE = 1582;
        public const string WRAPPER_VERSION = "1.0.0";

        public enum EngineType
        {
            DP_ENGINE_DPFJ                   = 0x0000,  
            DP_ENGINE_INNOVATRICS_ANSIISO    = 0x0001,  
            DP_ENGINE_DPFJ7 = 0x0002
        }
        
        /// <summary>
        /// DP_UNKNOWN is 0, so a default-initialized value of this enum or the next one reads as
        /// unknown.
        /// </summary>
        public enum ReaderTechnology
        {
            DP_UNKNOWN		= 0x0000,
            DP_OPTICAL		= 0x0001,
            DP_CAPACITIVE	= 0x0002,
            DP_THERMAL		= 0x0003,
            DP_PRESSURE		= 0x0004
        }
        
        public enum ReaderModality
        {
	        DP_UNKNOWN		= 0x0000,
            DP_SWIPE		= 0x0001,
            DP_AREA			= 0x0002
        }

        public enum ReaderStatuses
        {
            DP_STATUS_READY			= 0x0000,
            DP_STATUS_BUSY			= 0x0001,
	        DP_STATUS_NEED_CALIBRATION	= 0x0002,
	        DP_STATUS_FAILURE		= 0x0003
        }
        
        /*! Available image processing algorithms */
        public enum CaptureProcessing
        {
	        DP_IMG_PROC_DEFAULT				= 0x00000000,///< Auto-detect/Basic image processing (default)
	        DP_IMG_PROC_PIV					= 0x00000001,///< PIV image processing (FBI/1998)
	        DP_IMG_PROC_ENHANCED			= 0x00000002,///< Enhanced image processing
            /// <summary>
            /// Unlike the 0, 1, 2 sequence above, this value is not contiguous, so code must not
            /// treat processing modes as a range.
            /// </summary>
            DP_IMG_PROC_UNPROCESSED         = 0x52617749 ///< Return the scan rotated unprocessed image
        }
        
        /// <summary>
        /// Values start at 2, so a default-initialized CapturePriority is 0 and matches neither
        /// member.
        /// </summary>
        public enum CapturePriority
        {
	        DP_PRIORITY_COOPERATIVE	= 0x00000002,///< Won't capture when is told not to (default)
            DP_PRIORITY_EXCLUSIVE = 0x00000004///< Forced capture
        }
        
        /// <summary>
        /// Every value except GOOD is a single bit, so several can be reported at once. Test them
        /// with a mask, and compare to GOOD by equality since it is zero. There is no Flags
        /// attribute, so a combined value prints as a number.
        /// </summary>
        public enum CaptureQuality
        {
	        DP_QUALITY_GOOD = 0x00000000,		        ///< All is OK.
	        DP_QUALITY_TIMED_OUT = 0x00000001,			///< Time is out before successful capture.
	        DP_QUALITY_CANCELED = 0x00000002,			///< Capture has been cancelled.
	        DP_QUALITY_NO_FINGER = 0x00000004,			///< There is no finger on the reader.
	        DP_QUALITY_FAKE_FINGER = 0x00000008,		///< A spoof/artificial finger may be detected.
	        DP_QUALITY_FINGER_TOO_LEFT = 0x00000010,	///< Swipe finger is too far to the left.
	        DP_QUALITY_FINGER_TOO_RIGHT = 0x00000020,	///< Swipe finger is too far to the right.
	        DP_QUALITY_FINGER_TOO_HIGH = 0x00000040,	///< Swipe finger is too high.
	        DP_QUALITY_FINGER_TOO_LOW = 0x00000080,	    ///< Swipe finger is too low.
	        DP_QUALITY_FINGER_OFF_CENTER = 0x00000100,	///< Finger is off the center of the reader.
	        DP_QUALITY_SCAN_SKEWED = 0x00000200,		///< General skewing of the scan.
	        DP_QUALITY_SCAN_TOO_SHORT = 0x00000400,	    ///< Swipe is too short.
	        DP_QUALITY_SCAN_TOO_LONG = 0x00000800,		///< Swipe is too long.
	        DP_QUALITY_SCAN_TOO_SLOW = 0x00001000,		///< Swipe was too slow.
	        DP_QUALITY_SCAN_TOO_FAST = 0x00002000,		///< Swipe was too fast.
	        DP_QUALITY_SCAN_WRONG_DIRECTION = 0x00004000,	///< Swipe's direction was wrong.
	        DP_QUALITY_READER_DIRTY = 0x00008000,///< Reader is dirty and should be cleaned.
	        DP_QUALITY_READER_FAILED = 0x00010000///< Reader has failed to properly capture due to deficient device reason (e.g. device compatibility, or USB related issues).
        }
        
        /// <summary>
        /// Every failure code shares the high word 0x05BA and differs in the low word; for example,
        /// DP_FAILURE 0x05BA000B has low word 11. Only DP_SUCCESS is zero.
        /// </summary>
        public enum ResultCode
        {
            DP_SUCCESS = 0x00000000,
            DP_NOT_IMPLEMENTED = 0x05BA000A,
            DP_FAILURE = 0x05BA000B,
            DP_NO_DATA = 0x05BA000C,
            DP_MORE_DATA = 0x05BA000D,
            DP_ALREADY_INITIALIZED = 0x05BA000E,
            DP_INVALID_PARAMETER = 0x05BA0014,
            DP_INVALID_DEVICE = 0x05BA0015,
            DP_DEVICE_BUSY = 0x05BA001E,
            DP_DEVICE_FAILURE = 0x05BA001F,
            DP_INVALID_FID = 0x05BA0065,
            DP_TOO_SMALL_AREA = 0x05BA0066,
            DP_INVALID_FMD = 0x05BA00C9,
            DP_ENROLLMENT_IN_PROGRESS = 0x05BA012D,
            DP_ENROLLMENT_NOT_STARTED = 0x05BA012E,
            DP_ENROLLMENT_NOT_READY = 0x05BA012F,
            DP_ENROLLMENT_INVALID_SET = 0x05BA0130,
            DP_VERSION_INCOMPATIBILITY = 0x05BA03E9
        }
        
        /*! LED targets */
        public enum LedId
        {
            MAIN    = 0x00000001,///< LED ON/OFF control
            REJECT	= 0x00000004,///< Reject LED color targtet
            ACCEPT	= 0x00000008,///< Accept LED color target
            FINGER_DETECT =     0x00000010,///< Finger detect LED color target
            /// <summary>
            /// All bits but the sign bit are set, so it covers every single-bit target above and
            /// stays a positive int.
            /// </summary>
            ALL	    = 0x7FFFFFFF///< All availble LEDs
        }
        /*! LED commands */
        public enum LedCommand
        {
	        OFF	    = 0x00000000,///< Turn LED OFF
	        ON	    = 0x00000001///< Turn LED ON
        }
        /*! LED modes */
        public enum LedMode
        {
	        DEFAULT	= 0x00000001,///< Use default LEDs behavior
            CUSTOM	= 0x00000002///< Use customized LEDs behavior
        }
    
        /*! Impression types that can be used to adjust workflow as needed */
        public enum ImpressionType
        {
	        DP_LIVE_SCAN_PLAIN	    = 0x00000000,///< Live scan of plain fingerprint
	        DP_LIVE_SCAN_ROLLED	    = 0x00000001,///< Live scan of rolled fingerprint
	        DP_NON_LIVE_SCAN_PLAIN	= 0x00000002,///< Scan plain fingerprint from paper
	        DP_NON_LIVE_SCAN_ROLLED	= 0x00000003,///< Scan rolled fingerprint from paper
	        DP_LATENT		        = 0x00000004,///< Latent capture
	        DP_SWIPE		        = 0x00000005, ///< Swipe scan (since 2.1)
            DP_LIVE_SCAN_CONTACTLESS = 0x00000006///< Contacless capture (since 2.3)
        }
        
        public static class Formats
        {
            /// <summary>
            /// Fmd and Fid both name ANSI and ISO with different values, so the two enums are not
            /// interchangeable; for example, Fmd.ANSI is 0x001B0001 and Fid.ANSI is 0x001B0401.
            /// </summary>
            public enum Fmd
            {
                DP_PRE_REGISTRATION	    = 0x00000000,///< Pre-registration type of fingerprint minutiae data
                DP_REGISTRATION	        = 0x00000001,///< Registration type of fingerprint minutiae data
                DP_VERIFICATION	        = 0x00000002,///< Verification type of fingerprint minutiae data
                ANSI = 0x001B0001, ///< ANSI standard (046-2004) of fingerprint minutiae data
                ISO = 0x01010001   ///< ISO standard of fingerprint minutiae data (since 2.1)
            }
            
            public enum Fid
            {
                ANSI = 0x001B0401,	///< ANSI standard of fingerprint image data
                ISO = 0x01010007	///< ISO standard of fingerprint image data
            }
        }
    }
}
