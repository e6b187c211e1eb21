using static DPUruNet.Constants;

namespace DPUruNet
{
    /// <summary>
    /// Results of a capture, with the captured Fid as Data.
    /// </summary>
    public class CaptureResult : DataResult<Fid>
    {
        private CaptureQuality m_quality;
        private int m_score;

        /// <summary>
        /// Quality of the capture.
        /// </summary>
        public CaptureQuality Quality
        {
            get { return m_quality; }
        }

        /// <summary>
        /// Score of the capture.
        /// </summary>
        public int Score
        {
            get { return m_score; }
        }

        public CaptureResult(ResultCode result, CaptureQuality quality, int score, Fid fid)
            : base(result, fid)
        {
            m_quality = quality;
            m_score = score;
        }
    }
}
