/*
 * Exception whose message begins with an SDK result code; the two shorter constructors chain to
 * the full one with no inner exception.
 */
using System;

namespace DPUruNet
{
    /// <summary>
    ///     SDK specific exception.
    /// </summary>
    [Serializable]
    public class SDKException : Exception
    {
        public SDKException(Constants.ResultCode result)
            : this(result, String.Empty, null)
        {
        }

        public SDKException(Constants.ResultCode result, string message)
            : this(result, message, null)
        {
        }

        /// <summary>
        /// The message is the code's name, a colon, two spaces, then the text, so DP_FAILURE with
        /// an empty text gives "DP_FAILURE:  ".
        /// </summary>
        public SDKException(Constants.ResultCode result, string message, Exception innerException)
            : base(String.Format("{0}:  {1}", result.ToString(), message), innerException)
        {
        }
    }
}
