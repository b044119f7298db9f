/*
 * Pairs an open stream with the compression algorithm meant for it; both values are set by the
 * constructor and can be replaced later.
 */
using System.IO;

namespace Microsoft.Speech.Tools.AppDev
{
    public class DataStreamInfo
    {
        public DataStreamInfo(Stream dataStream, CompressionAlgorithm compressionAlgo)
        {
            DataStream = dataStream;
            CompressionAlgo = compressionAlgo;
        }

        public Stream DataStream { get; set; }

        public CompressionAlgorithm CompressionAlgo { get; set; }
    }
}
