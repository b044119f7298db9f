namespace Microsoft.Speech.Tools.AppDev
{
    /// <summary>
    /// The compression algorithm of a data stream
    /// </summary>
    public enum CompressionAlgorithm : int
    {
        /// <summary>
        /// The stream is not compressed
        /// </summary>
        Uncompressed = 0,

        /// <summary>
        /// The stream is GZip compressed
        /// </summary>
        GZip = 1,
    }
}
