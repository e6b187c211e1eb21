namespace DPUruNet
{
    /// <summary>
    /// Used to represent a common return status.
    /// </summary>
    /// <remarks>
    /// <para>
    ///   Typical number of lines of code: 2-5
    /// </para>
    /// </remarks>
    public class Result
    {
        /// <summary>
        /// Return status.
        /// </summary>
        private Constants.ResultCode m_resultCode;

        public Constants.ResultCode ResultCode
        {
            get { return m_resultCode; }

            private set { m_resultCode = value; }
        }

        /// <summary>
        /// The code is set once here; the property's setter is private, so callers cannot change
        /// it.
        /// </summary>
        public Result(Constants.ResultCode resultCode)
        {
            m_resultCode = resultCode;
        }
    }
}
