namespace Microsoft.Speech.Tools.AppDev
{
    using System;

    /// <summary>
    /// An interface that wraps the index of BufferedWindowReader.
    /// Also when AvailableEndIndex is the maximum value of Int64, this means that the end of the buffer has been reached.
    /// </summary>
    public interface IBufferedWindowReaderIndex
    {
        /// <summary>
        /// Gets a value indicating the available end index
        /// </summary>
        long AvailableEndIndex
        {
            // Reaching the maximum value of Int64 means the end of the buffer has been reached.
            get;
        }

        /// <summary>
        /// Gets a value indicating the The EOF of this reader
        /// </summary>
        bool EOF
        {
            get;
        }

        /// <summary>
        /// Gets the exception if any
        /// </summary>
        Exception Error
        {
            get;
        }
    }
}
