using System;
using System.IO;

namespace Microsoft.Speech.Tools.AppDev
{
    /// <summary>
    /// This implements IBufferedWindowReaderSerial. This does not buffer in memory and does not consume a chunk.
    /// This implementation instead delegates to the overflow stream directly, and designed basically to be wrapped
    /// by a streamreader or a streamwriter so you can get stream locking semantics around reads (or around writes)
    /// </summary>
    public class BufferedWindowReaderSerial<T> : BufferedWindow, IBufferedWindowReaderSerial<T> where T : IStreamable
    {
        volatile bool isDisposed = false;

        public BufferedWindowReaderSerial(Stream overflowStream, IMemoryAllocator<byte> memoryAllocator, int objectSize, IAppDevToolsLog logger)
        {
            if (overflowStream == null) throw new ToolsException("overflowStream == null");
            if (!overflowStream.CanRead) throw new ToolsException("overflowStream.CanRead is false");
            if (memoryAllocator == null) throw new ToolsException("memoryAllocator == null");
            if (logger == null) throw new ToolsException("logger cannot be null");
            if (objectSize <= 0) throw new ToolsException("this.ObjectSize <= 0");

            this.OverflowStream = overflowStream;
            this.MemoryAllocator = memoryAllocator;
            this.currentIndex = 0;
            // Never advanced by this class; only currentIndex changes.
            this.availableEndIndex = -1;
            this.ObjectSize = objectSize;
            this.Logger = logger;
        }

        /// <summary>
        /// This is a no-op; defined only to conform to the BufferedWindowReader pattern
        /// </summary>
        public bool SupportBlockingRead { get; set; }

        public long CurrentIndex { get { return this.currentIndex; } }

        public object State { get; set; }

        public int ReadObject(T obj)
        {
            if (isDisposed)
            {
                throw new ToolsException("disposed");
            }
            if (obj.ObjectSize != ObjectSize)
            {
                throw new ToolsException("obj.ObjectSize != objectSize");
            }
            // Reads directly from the overflow stream. The returned count is added to currentIndex
            // as it is.
            int curReadSize = obj.ReadFromStream(OverflowStream);
            currentIndex += curReadSize;
            return curReadSize;
        }

        /// <summary>
        /// Cleans up the resources.
        /// </summary>
        public override void Dispose()
        {
            if (!isDisposed)
            {
                // This class never assigns CurrChunk or BufferChunk itself.
                MemoryAllocator.ReturnChunk(CurrChunk);
                MemoryAllocator.ReturnChunk(BufferChunk);
                if (CurrChunk != null) CurrChunk.Dispose();
                if (BufferChunk != null) BufferChunk.Dispose();
                CurrChunk = null;
                BufferChunk = null;
                OverflowStream.Dispose();
                // Cleared after disposal; a later ReadObject throws "disposed" before the stream
                // would be used.
                OverflowStream = null;
                isDisposed = true;
                Logger.LogMessage(String.Format("BufferedWindowReader closed stream with state {0} {1}", State == null ? string.Empty : State.ToString(), DateTime.Now));
            }
        }

        #region private methods

        /// <summary>
        /// This signature is defined only for API compatibility purposes: Since this is not asynchronous,
        /// it simply calls indexAvailableCallBack and returns the results; there is no expectation of callback.
        /// </summary>
        /// <param name="indexAvailableCallBack"></param>
        public void StartBuffering(Action<IBufferedWindowReaderSerial<T>, IBufferedWindowReaderIndex> indexAvailableCallBack)
        {
            // The callback must be non-null. It is invoked at once on the calling thread with the
            // index of the last whole object in the overflow stream, at end.
            indexAvailableCallBack(this, new BufferedWindowReaderIndex(OverflowStream.Length / ObjectSize - 1, true, null));
        }

        #endregion private methods
    }

}
