using System;

namespace Microsoft.Speech.Tools.AppDev
{
    /// <summary>
    /// Writer that serializes fixed-size objects into the current memory chunk and reports through
    /// a registered callback the highest object index that may be written.
    /// </summary>
    public class BufferedWindowWriterSerial<T> : BufferedWindow, IBufferedWindowWriterSerial<T>
        where T : IStreamable
    {
        private volatile bool flushRequested;

        private Action<BufferedWindowWriterSerial<T>, IBufferedWindowWriterIndex>
            indexAvailableCallBack;

        private volatile bool isDisposed;

        // Should be used only as a SourceChunk when reading
        public MemoryChunk<byte> GetCurrentChunk()
        {
            return CurrChunk;
        }

        public BufferedWindowWriterSerial(IMemoryAllocator<byte> memoryAllocator,
            int objectSize, IAppDevToolsLog logger)
        {
            if (memoryAllocator == null)
            {
                throw new ToolsException("memoryAllocator == null");
            }
            if (logger == null)
            {
                throw new ToolsException("logger cannot be null");
            }
            
            // Every chunk length is trimmed to a whole multiple of ObjectSize, so zero or negative
            // sizes are rejected before any chunk is fetched.
            if (objectSize <= 0)
            {
                throw new ToolsException("this.ObjectSize <= 0");
            }

            MemoryAllocator = memoryAllocator;
            currentIndex    = 0; // The first index is 0
            // Starts at -1 so that adding the object capacity of each fetched chunk yields the
            // last usable zero-based index, e.g. two chunks of 1000 objects give 1999.
            availableEndIndex = -1; // No index available
            ObjectSize      = objectSize;
            Logger          = logger;
        }

        public long CurrentIndex
        {
            get { return currentIndex; } // No need to lock as it can be either just read or incremented in WriteObject
        }

        public object State { get; set; }

        /// <summary>
        /// Returns what WriteToStream returns and advances CurrentIndex by it, so a record that
        /// returns 1 makes CurrentIndex count objects, as availableEndIndex does.
        /// </summary>
        public int WriteObject(T obj)
        {
            // Objects of another size would break the rule that no object spans two buffers.
            if (obj.ObjectSize != ObjectSize)
            {
                throw new ToolsException("obj.ObjectSize != objectSize");
            }

            if (indexAvailableCallBack == null)
            {
                throw new ToolsException(
                    "RegisterIndexAvailableCallBackAction should be called before WriteObject is called");
            }

            if (flushRequested)
            {
                throw new ToolsException(
                    "Flush in progress; writes must be coordinated through indexAvailableCallBack");
            }

            int size = obj.WriteToStream(CurrChunk.StreamOnBuffer);
            currentIndex += size;
            return size;
        }

        public void RegisterIndexAvailableCallBack(
            Action<BufferedWindowWriterSerial<T>, IBufferedWindowWriterIndex> indexAvailableCallBack)
        {
            if (indexAvailableCallBack == null)
                throw new ToolsException("indexAvailableCallBack cannot be null");
            // Callbacks are combined with +=, so registering twice makes each notification go to
            // both.
            this.indexAvailableCallBack += indexAvailableCallBack;
            // No chunk is already fetched
            if (CurrChunk == null)
            {
                CurrChunk       =   GetInitializedChunk();
                availableEndIndex += (CurrChunk.StreamOnBuffer.Length/ObjectSize);
                BufferChunk     =   GetInitializedChunk();
                availableEndIndex += (BufferChunk.StreamOnBuffer.Length/ObjectSize);
                // This calls the parameter rather than the combined field, so only the callback
                // passed in this call receives the initial index.
                indexAvailableCallBack(this, new BufferedWindowWriterIndex(availableEndIndex, false, null));
            }
        }

        // Closes the overflow stream if there is one, but does not delete it.
        public override void Dispose()
        {
            // isDisposed guards against returning the same chunks to the allocator twice.
            if (!isDisposed)
            {
                isDisposed = true;
                // Chunks are cleared before they go back, so the pool drops them instead of
                // handing out a cleared chunk. A writer that never registered has none.
                if (CurrChunk != null) CurrChunk.Dispose();
                if (BufferChunk != null) BufferChunk.Dispose();
                MemoryAllocator.ReturnChunk(CurrChunk);
                MemoryAllocator.ReturnChunk(BufferChunk);
                CurrChunk = null;
                BufferChunk = null;
                if (OverflowStream != null)
                {
                    OverflowStream.Close();
                }
                Logger.LogMessage(String.Format("BufferedWindowWriter closed stream with state {0}",
                    (State == null) ? String.Empty : State.ToString()));
            }
        }

        public void CompleteWrite()
        {
            // The true flag marks the final notification; availableEndIndex is not advanced here.
            indexAvailableCallBack(this, new BufferedWindowWriterIndex(availableEndIndex, true, null));
        }

        private MemoryChunk<byte> GetInitializedChunk()
        {
            MemoryChunk<byte> chunk = MemoryAllocator.GetChunk();
            if (ObjectSize > chunk.TArray.Length)
            {
                throw new ToolsException("objectSize > chunk.ByteBuffer.Length");
            }
            // Ensure objects do not span buffers
            int length = chunk.TArray.Length;
            // Drops the tail that cannot hold a whole object, e.g. 4096 bytes with 24-byte objects
            // gives 4080.
            length -= (length%ObjectSize);

            // Initialize the state to length and position=0
            chunk.StreamOnBuffer.SetLength(length);
            chunk.StreamOnBuffer.Position = 0;
            return chunk;
        }
    }
}
