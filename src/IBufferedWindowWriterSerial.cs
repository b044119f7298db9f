namespace Microsoft.Speech.Tools.AppDev
{
    /// <summary>
    /// An interface for sequential writing a bufferedWindowWriterSerial
    /// </summary>
    /// <typeparam name="T">Type of object</typeparam>
    public interface IBufferedWindowWriterSerial<T> where T : IStreamable
    {
        /// <summary>
        /// Gets a value indicating index for the total object size written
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
        /// Write the next object
        /// </summary>
        /// <param name="obj">The object to write</param>
        /// <returns>The total length read</returns>
        int WriteObject(T obj);
    }
}
