namespace DPUruNet
{
    /*! Enumeration of supported algorithms for WSQ fingerprint image compression. */
    public enum CompressionAlgorithm
    {
        COMPRESSION_WSQ_NIST = 0x00000001, ///< NIST reference WSQ compression algorithm.
        COMPRESSION_WSQ_AWARE = 0x00000002///< Aware WSQ compression algorithm, not supported by web services interface.
    }

    /// <summary>
    /// Values start at 1, so a default-initialized QualityAlgorithm is 0 and names no algorithm.
    /// </summary>
    public enum QualityAlgorithm
    {
        QUALITY_NFIQ_NIST = 0x00000001, ///< NIST reference NFIQ algorithm.
        QUALITY_NFIQ_AWARE = 0x00000002///< Aware NFIQ algorithm, not supported by web services interface.
    }
}
