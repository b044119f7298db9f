namespace Microsoft.Speech.Tools.AppDev
{
    using System.IO;

    /// <summary>
    /// Interface for an object that is streamable
    /// </summary>
    public interface IStreamable
    {
        /// <summary>
        /// Gets the object size in bytes including any serialization headers
        /// </summary>
        int ObjectSize
        {
            // The size includes serialization headers, so it can exceed the payload length.
            get;
        }

        /// <summary>
        /// Read from a stream
        /// </summary>
        /// <param name="stream">The stream object reads from</param>
        /// <returns>0 for success, -1 for end of stream, -2 for invalid data</returns>
        int ReadFromStream(Stream stream);

        /// <summary>
        /// Write to a stream
        /// </summary>
        /// <param name="stream">The stream object writes to</param>
        /// <returns>0 for success, &lt;0 for failure</returns>
        int WriteToStream(Stream stream);
    }
}
