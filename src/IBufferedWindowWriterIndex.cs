namespace Microsoft.Speech.Tools.AppDev
{
    using System;

    /// <summary>
    /// An interface that wraps the index of BufferedWindowWriter
    /// </summary>
    public interface IBufferedWindowWriterIndex
    {
        /// <summary>
        /// Gets a value indicating the available end index
        /// Note: This is the write index and does not indicate that the content is flushed to disk at this point.
        /// In the case of having a flush stream, the valid range of the write index is
        /// {maxBufferIndex - AvailableMemoryBufferSize, maxBufferIndex {]} and
        /// {0, AvailableFileBufferSize}
        /// where the first is the memory buffer and the second is the file buffer.
        /// where maxBufferIndex = MaxLongInt - 2 * AvailableMemoryBufferSize
        ///
        /// Also if the index indicates that the end of buffer is reached (currentIndex == maxBufferIndex),
        /// the client must call FlushAsyc to flush to disk and then the index will be updated to reflect the latest availability.
        /// </summary>
        long AvailableEndIndex
        {
            // At currentIndex == maxBufferIndex no more can be written until FlushAsynchronus has
            // run and the index has been updated.
            get;
        }

        /// <summary>
        /// Gets a value indicating The flush status
        /// </summary>
        bool FlushComplete
        {
            // Read together with AvailableEndIndex to decide whether writing can continue or must
            // wait for a flush.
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
