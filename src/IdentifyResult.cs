using System;
using static DPUruNet.Constants;

namespace DPUruNet
{
    /// <summary>
    /// Data results returned from identification functions.
    /// </summary>
    public class IdentifyResult : Result
    {
        private Int32[][] m_indexes;

        /// <summary>
        /// Returns indexes of matches and locations.
        /// </summary>
        public Int32[][] Indexes
        {
            get { return m_indexes; }
            private set { m_indexes = value; }
        }
        
        /// <summary>
        /// Constructor for IdentyResults.
        /// </summary>
        /// <param name="result">Result code from request.</param>
        /// <param name="indexes">Array of indexes found in request.</param>
        public IdentifyResult(ResultCode result, Int32[][] indexes)
            : base(result)
        {
            // The array is stored as given, not copied, so later changes made by the caller show
            // through Indexes.
            m_indexes = indexes;
        }
    }
}
