using System;
using System.IO;

namespace Microsoft.Speech.Tools.AppDev
{
    /// <summary>
    /// This class makes a T[] array IDisposable.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class MemoryChunk<T>: IDisposable
    {
        /// <summary>
        /// This class makes a T[] array IDisposable.
        /// </summary>
        public MemoryChunk(T[] tarray, Stream streamOnBuffer)
        {
            // For byte chunks the stream is a MemoryStream over the same array, so writes through
            // it land in TArray.
            TArray = tarray;
            StreamOnBuffer = streamOnBuffer;
        }

        /// <summary>
        /// This class makes a T[] array IDisposable.
        /// </summary>
        public T[] TArray { get; private set; }
        /// <summary>
        /// This class makes a T[] array IDisposable.
        /// </summary>
        public Stream StreamOnBuffer { get; private set; }

        #region IDisposable Members

        /// <summary>
        /// Only drops the references so the arrays can be collected; the stream is not closed here.
        /// </summary>
        public void Dispose()
        {
            TArray = null;
            StreamOnBuffer = null;
        }
        #endregion
    }
}
