/*
 * Collects fixed-size objects into two memory chunks and writes them to the overflow stream in the
 * background. WriteObject copies into CurrChunk. When that chunk is full the two are swapped, and
 * the full one, now BufferChunk, is written by a BeginWrite started from the thread pool. Each
 * finished write raises availableEndIndex by one chunk and reports it through the registered
 * callback, telling callers how far they may write without overrunning a chunk still being
 * written. RegisterIndexAvailableCallBack must come first because it allocates both chunks;
 * FlushAsynchronus writes what remains and, once that write ends, disposes the writer.
 */
using System;
using System.IO;
using System.Threading;

namespace Microsoft.Speech.Tools.AppDev
{
    /// <summary>
    /// Implements buffered writes through a window into overflowStream
    /// Uses memoryAllocator.
    /// This class does not support multi-threaded callers.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class BufferedWindowWriter<T> : BufferedWindow, IBufferedWindowWriter<T> where T : IStreamable
    {
        /// <summary>
        /// True from queueing a disk write until its completion is handled; while set, BufferChunk
        /// belongs to the background write.
        /// </summary>
        volatile bool isWritingBufferToDisk = false;
        /// <summary>
        /// flushRequested blocks further writes; flushInProgress marks that the chunk now being
        /// written holds the last data.
        /// </summary>
        volatile bool flushRequested = false;
        volatile bool flushInProgress = false;
        /// <summary>
        /// Serialises flush requests against write completions, so a flush requested during a write
        /// is picked up by that write's completion.
        /// </summary>
        object flushLockObject = new object();
        Action<IBufferedWindowWriter<T>, IBufferedWindowWriterIndex> indexAvailableCallBack = null;
        volatile bool isDisposed = false;

        public BufferedWindowWriter(Stream overflowStream, IMemoryAllocator<byte> memoryAllocator, int objectSize, IAppDevToolsLog logger)
        {
            if (overflowStream == null) throw new ToolsException("overflowStream == null");
            if (!overflowStream.CanWrite) throw new ToolsException("overflowStream.CanWrite is false");
            if (memoryAllocator == null) throw new ToolsException("memoryAllocator == null");
            if (logger == null) throw new ToolsException("logger cannot be null");
            if (objectSize <= 0) throw new ToolsException("this.ObjectSize <= 0");
           
            this.OverflowStream = overflowStream;
            this.MemoryAllocator = memoryAllocator;
            this.currentIndex = 0;
            this.availableEndIndex = -1;
            this.ObjectSize = objectSize;
            this.Logger = logger;
        }

        public long CurrentIndex { get { return this.currentIndex; } }
        public object State { get; set; }

        /// <summary>
        /// Schedules a flush be done asynchronously.
        /// </summary>
        public void FlushAsynchronus()
        {
            // A flush after dispose does nothing.
            if (!isDisposed)
            {
                lock (flushLockObject)
                {
                    flushRequested = true;
                    // If a write is running, its completion sees flushRequested and writes the
                    // remaining chunk instead.
                    if (!isWritingBufferToDisk)
                    {
                        flushInProgress = true;
                        //prepare the current buffer for writing
                        MemoryChunk<byte> temp = CurrChunk;
                        // After the swap, BufferChunk is the chunk just filled and its Position
                        // marks how many bytes to write; the emptied chunk becomes current at
                        // position 0.
                        CurrChunk = BufferChunk;
                        BufferChunk = temp;
                        CurrChunk.StreamOnBuffer.Position = 0;
                        //write it out
                        WriteBufferToDisk();
                    }
                }
            }
        }

        public int WriteObject(T obj)
        {
            if (obj.ObjectSize != ObjectSize)
            {
                throw new ToolsException("obj.ObjectSize != objectSize");
            }
            // No callback means RegisterIndexAvailableCallBack has not run and no chunks exist
            // yet.
            if (indexAvailableCallBack == null)
            {
                throw new ToolsException("RegisterIndexAvailableCallBackAction should be called before WriteObject is called");
            }
            if (flushRequested)
            {
                throw new ToolsException("Flush in progress; writes must be coordinated through indexAvailableCallBack");
            }

            // Only a full chunk triggers a swap, so a partly filled chunk waits for more data or a
            // flush.
            if (CurrChunk.StreamOnBuffer.Position == CurrChunk.StreamOnBuffer.Length)
            {
                // The other chunk is still being written, which means the caller went past the
                // reported index.
                if (isWritingBufferToDisk)
                {
                    throw new ToolsException("isWritingBufferToDisk is true; writes must be coordinated through indexAvailableCallBack");
                }
                MemoryChunk<byte> temp = CurrChunk;
                CurrChunk = BufferChunk;
                BufferChunk = temp;
                CurrChunk.StreamOnBuffer.Position = 0;
                WriteBufferToDisk();
            }
            // The object copies what fits; the returned size advances currentIndex.
            int curWriteSize = obj.WriteToStream(CurrChunk.StreamOnBuffer);
            currentIndex += curWriteSize;
            return curWriteSize;
        }

        /// <summary>
        /// This method _starts_ the call back process. 
        /// </summary>
        /// <param name="indexAvailableCallBack"></param>
        public void RegisterIndexAvailableCallBack(Action<IBufferedWindowWriter<T>, IBufferedWindowWriterIndex> indexAvailableCallBack)
        {
            // Callbacks are combined, so each registration adds another listener.
            if (indexAvailableCallBack == null)
            {
                throw new ToolsException("indexAvailableCallBack cannot be null");
            }
            this.indexAvailableCallBack += indexAvailableCallBack;
            // Only the first registration allocates and reports; later ones just add the listener.
            if (CurrChunk == null)
            {
                CurrChunk = GetInitializedChunk();
                // Starting from -1, two chunks of L objects give 2L-1, the last index writable
                // before any disk write; for 1024-byte chunks and object size 1 that is 2047.
                availableEndIndex += CurrChunk.StreamOnBuffer.Length / ObjectSize; //initial condition for availableEndIndex
                BufferChunk = GetInitializedChunk();
                availableEndIndex += BufferChunk.StreamOnBuffer.Length / ObjectSize; //initial condition for availableEndIndex
                // Reports to the new listener only, on the calling thread.
                indexAvailableCallBack(this, new BufferedWindowWriterIndex(availableEndIndex, false, null));
            }
        }
        
        public override void Dispose()
        {
            if (!isDisposed)
            {
                // Marked first so later FlushAsynchronus calls do nothing.
                isDisposed = true;
                MemoryAllocator.ReturnChunk(CurrChunk);
                MemoryAllocator.ReturnChunk(BufferChunk);
                CurrChunk = null;
                BufferChunk = null;
                OverflowStream.Close();
                Logger.LogMessage(String.Format("BufferedWindowWriter closed stream with state {0}", State == null ? string.Empty : State.ToString()));
            }
        }

        #region private methods

        /// <summary>
        /// Runs with BufferChunk holding the data to write; the flag stays set until
        /// EndWriteCallback clears it.
        /// </summary>
        void WriteBufferToDisk()
        {
            isWritingBufferToDisk = true;
            //fire up the thread to do the actual buffering to avoid deadlock on a spinlock on the call back
            ThreadPool.QueueUserWorkItem(this.ActuallyWriteBufferToDisk);
        }
        void ActuallyWriteBufferToDisk(object state)
        {
            try
            {
                // Position, not Length, counts the bytes filled, so a partly filled chunk from a
                // flush writes only its data.
                int pos = (int)BufferChunk.StreamOnBuffer.Position;
                OverflowStream.BeginWrite(BufferChunk.TArray, 0, pos, this.EndWriteCallback, null);
            }
            catch (Exception ex)
            {
                // A failure to start the write is reported with index -1 and the exception.
                indexAvailableCallBack(this, new BufferedWindowWriterIndex(-1, false, ex));
            }
        }
        void EndWriteCallback(IAsyncResult asyncResult)
        {
            try
            {
                OverflowStream.EndWrite(asyncResult);
                // Adds a whole chunk's worth, since the chunk just written is free to reuse.
                availableEndIndex += BufferChunk.StreamOnBuffer.Length / ObjectSize;
                lock (flushLockObject)
                {
                    bool flushComplete = false;
                    if (flushRequested)
                    {
                        // The final write has ended: the flush is complete and the writer returns
                        // its chunks and closes its stream.
                        if (flushInProgress)
                        {
                            //future requests for FlushAsynchronus start a new set
                            flushComplete = true;
                            flushRequested = false;
                            flushInProgress = false;
                            Dispose();
                        }
                        else
                        {
                            //prepare the current buffer for writing
                            flushInProgress = true;
                            // A flush came during an ordinary write; that write is done, so the
                            // chunk holding the rest is written now and the report waits until it
                            // ends.
                            MemoryChunk<byte> temp = CurrChunk;
                            CurrChunk = BufferChunk;
                            BufferChunk = temp;
                            CurrChunk.StreamOnBuffer.Position = 0;
                            //write it out
                            WriteBufferToDisk();
                        }
                    }
                    // With a follow-up flush write started, no report is sent and the write flag
                    // stays set.
                    if (!flushInProgress)
                    {
                        isWritingBufferToDisk = false;
                        // A report with FlushComplete set is what ends a waiting Flush on the
                        // wrapping stream.
                        indexAvailableCallBack(this, new BufferedWindowWriterIndex(availableEndIndex, flushComplete, null));
                    }
                }
            }
            catch (Exception ex)
            {
                // Write failures are reported with index -1 and the exception.
                indexAvailableCallBack(this, new BufferedWindowWriterIndex(-1, false, ex));
            }
        }

        MemoryChunk<byte> GetInitializedChunk()
        {
            MemoryChunk<byte> chunk = MemoryAllocator.GetChunk();

            if (ObjectSize > chunk.TArray.Length)
            {
                throw new ToolsException("objectSize > chunk.ByteBuffer.Length");
            }

            // Trims the usable length to whole objects; for example, a 1000-byte chunk with object
            // size 3 gets length 999.
            int bufferSize = chunk.TArray.Length;
            bufferSize = bufferSize - bufferSize % ObjectSize;
            chunk.StreamOnBuffer.SetLength(bufferSize);
            chunk.StreamOnBuffer.Position = 0;
            return chunk;
        }

        #endregion private methods
    }

    /// <summary>
    /// One report from the writer: the last writable index, whether a flush has finished, and any
    /// error.
    /// </summary>
    public class BufferedWindowWriterIndex : IBufferedWindowWriterIndex
    {
        public BufferedWindowWriterIndex(long availableEndIndex, bool flushComplete, Exception error)
        {
            this.AvailableEndIndex = availableEndIndex;
            this.FlushComplete = flushComplete;
            this.Error = error;
        }

        public long AvailableEndIndex { get; set; }
        public bool FlushComplete { get; set; }
        public Exception Error { get; set; }
    }
}
