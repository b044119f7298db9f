namespace Microsoft.Speech.Tools.AppDev
{
    using System.IO;

    /// <summary>
    /// Interface for a stream factory that manages streams and the current memory mapping
    /// </summary>
    public interface IStreamFactory
    {
        /// <summary>
        /// Get a stream object that supports long stream lengths
        /// </summary>
        /// <param name="streamName">The stream name</param>
        /// <param name="mode">The file mode to use for opening this stream</param>
        /// <param name="access">The file access to use for opening this stream</param>
        /// <param name="share">The file share mode to use for opening this stream</param>
        /// <param name="bufferSize">The buffer size</param>
        /// <param name="useAsync">A value indicating whether to use async file I/O</param>
        /// <param name="lengthEstimate">The estimate of stream length in bytes</param>
        /// <returns>Returns a stream</returns>
        Stream GetStream(string streamName, FileMode mode, FileAccess access, FileShare share, int bufferSize, bool useAsync, long lengthEstimate);

        /// <summary>
        /// Delete the stream asynchronously
        /// </summary>
        /// <param name="streamName">The stream to delete</param>
        void DeleteStream(string streamName);
    }
}
