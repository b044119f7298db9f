namespace Microsoft.Speech.Tools.AppDev
{
    using System;

    /// <summary>
    /// A memory mapped window/buffer writer
    /// </summary>
    /// <typeparam name="T">The type of object that this window stores</typeparam>
    public interface IBufferedWindowWriter<T> where T : IStreamable
    {
        /// <summary>
        /// Gets the current write index
        /// </summary>
        long CurrentIndex
        {
            get;
        }

        /// <summary>
        /// Gets or sets the state information passed in for diagnostics reporting
        /// </summary>
        object State
        {
            get;
            set;
        }

        /// <summary>
        /// Writes an object of type T
        /// </summary>
        /// <param name="obj">The object to write</param>
        /// <returns>The result of the write</returns>
        int WriteObject(T obj);

        /// <summary>
        /// Flush the buffers to the disk but continue writing to the stream in a loop 
        /// </summary>
        void FlushAsynchronus();

        /// <summary>
        /// Register a call back for when data is available
        /// </summary>
        /// <param name="indexAvailableCallBack">The call back</param>
        void RegisterIndexAvailableCallBack(Action<IBufferedWindowWriter<T>, IBufferedWindowWriterIndex> indexAvailableCallBack);
    }
}
