namespace Microsoft.Speech.Tools.AppDev
{
    using System;

    /// <summary>
    /// A memory mapped window/buffer reader
    /// </summary>
    /// <typeparam name="T">The type of object that this window stores</typeparam>
    public interface IBufferedWindowReader<T> : IDisposable
    {
        /// <summary>
        /// Gets the current read index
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
        /// Start reading
        /// </summary>
        /// <param name="indexAvailableCallBack">The callback for when the index is available</param>
        void StartBuffering(Action<IBufferedWindowReader<T>, IBufferedWindowReaderIndex> indexAvailableCallBack);

        /// <summary>
        /// Reads an object of type T
        /// </summary>
        /// <param name="obj">The object to populate</param>
        /// <returns>The result of the read</returns>
        int ReadObject(T obj);
    }
}
