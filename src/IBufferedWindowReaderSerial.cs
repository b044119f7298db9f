namespace Microsoft.Speech.Tools.AppDev
{
    using System;

    /// <summary>
    /// An interface for sequential reading a bufferedWindowReaderSerial
    /// </summary>
    /// <typeparam name="T">Type of object</typeparam>
    public interface IBufferedWindowReaderSerial<T> : IDisposable
    {
        /// <summary>
        /// Gets a value indicating index for the total object size read
        /// </summary>
        long CurrentIndex
        {
            get;
        }

        /// <summary>
        /// Gets or sets a value indicating the state of the Reader
        /// </summary>
        object State
        {
            get;
            set;
        }

        /// <summary>
        /// Read the next object
        /// </summary>
        /// <param name="obj">The object to populate</param>
        /// <returns>The total length read</returns>
        int ReadObject(T obj);

        /// <summary>
        /// Start the buffering in the background.
        /// The callback is called first when reading is complete and again when eof is reached
        /// </summary>
        /// <param name="indexAvailableCallBack">Call back when the index available</param>
        void StartBuffering(Action<IBufferedWindowReaderSerial<T>, IBufferedWindowReaderIndex> indexAvailableCallBack);
    }
}
