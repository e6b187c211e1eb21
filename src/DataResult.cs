using static DPUruNet.Constants;

namespace DPUruNet
{
    /// <summary>
    /// A return status with the data it produced.
    /// </summary>
    public class DataResult<T> : Result
    {
        private T m_data;

        /// <summary>
        /// Data returned from request.
        /// </summary>
        public T Data
        {
            get { return m_data; }
            private set { m_data = value; }
        }

        public DataResult(ResultCode result)
            : base(result)
        {
        }

        public DataResult(ResultCode result, T data)
            : base(result)
        {
            m_data = data;
        }
    }
}
