using System;
using System.IO;
using System.Threading;

namespace Microsoft.Speech.Tools.AppDev
{
    /// <summary>
    /// Implements buffered reads through a window into overflowStream
    /// Uses memoryAllocator.
    /// This class is thread safe for reads generally but the semantics for the non-blocking case are complex.
    /// Essentially, in non-blocking mode, reads must be mediated by the same coordination as blocking mode.
    /// This is part of an overall tree structure of the causality of the reading, which is shared between threads 
    /// in a cooperative way to carry out readObject operations on the controlled overflowStream.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class BufferedWindowReader<T> : BufferedWindow, IBufferedWindowReader<T>
        where T : IStreamable
    {
        /// <summary>
        /// Set from the moment a background read is queued until EndReadCallback or ReportError
        /// clears it. While it is set, BufferChunk belongs to the background read and must not be
        /// swapped or returned.
        /// </summary>
        volatile bool isBuffering = false;
        volatile bool eof = false;
        volatile bool startBufferingCalled = false;
        object lockObject = new object();
        Action<IBufferedWindowReader<T>, IBufferedWindowReaderIndex> indexAvailableCallBack = null;
        MemoryChunk<byte> initialBufferChunk = null;
        volatile bool isDisposed = false;
        volatile Exception error = null;

        public BufferedWindowReader(Stream overflowStream, IMemoryAllocator<byte> memoryAllocator, int objectSize, IAppDevToolsLog logger) 
        {
            if (overflowStream == null) throw new ToolsException("overflowStream == null");
            if (!overflowStream.CanRead) throw new ToolsException("overflowStream.CanRead is false");
            if (memoryAllocator == null) throw new ToolsException("memoryAllocator == null");
            if (logger == null) throw new ToolsException("logger cannot be null");
            if (objectSize <= 0) throw new ToolsException("this.ObjectSize <= 0");

            this.OverflowStream = overflowStream;
            this.MemoryAllocator = memoryAllocator;
            this.currentIndex = 0;
            // availableEndIndex is the last readable object index, inclusive. At -1 nothing is
            // readable yet, so a read at index 0 has to wait.
            this.availableEndIndex = -1;
            this.eof = false;
            this.ObjectSize = objectSize;
            this.Logger = logger;
        }

        /// <summary>
        /// This public property controls how BufferedWindowReader should behave when ReadObject is called and bufferedWindow is not available or there is not enough data to complete everything.
        /// if it is set, ReadObject blocks the calling thread until more data comes in, and the callback passed to StartBuffering may be null.
        /// if it is false, reads must be coordinated through indexAvailableCallBack; ReadObject throws when no data is available yet.
        /// </summary>
        public bool SupportBlockingRead { get; set; }

        /// <summary>
        /// This public property represents management of an in memory buffer by a previous buffer in-line within an async operation.
        /// In essence it is a way for a preceeding buffered read to signal to a BufferedWindowReader that the caller buffer is already setup and has some data;
        /// if this value is set, it is used as the first buffer and must be set before StartBuffering is called.
        /// </summary>
        public MemoryChunk<byte> InitialBufferChunk
        {
            get
            {
                return this.initialBufferChunk;
            }
            set
            {
                if (startBufferingCalled)
                {
                    throw new ToolsException("InitialBufferChunk cannot be set after startBufferingCalled");
                }
                this.initialBufferChunk = value;
            }
        }

        public long CurrentIndex { get { return this.currentIndex; } }

        public object State { get; set; }

        public void StartBuffering(Action<IBufferedWindowReader<T>, IBufferedWindowReaderIndex> indexAvailableCallBack)
        {
            if (indexAvailableCallBack == null && !SupportBlockingRead)
            {
                throw new ArgumentNullException("indexAvailableCallBack");
            }

            // Callbacks are combined, so a second call adds a listener rather than replacing one.
            // Only the first call starts buffering.
            this.indexAvailableCallBack += indexAvailableCallBack;
            if (startBufferingCalled)
            {
                return;
            }
            startBufferingCalled = true;
            if (initialBufferChunk == null)
            {
                BufferChunk = GetInitializedChunk();
                StartBufferingPrivate();
            }
            else
            {
                // The initial chunk must hold whole objects. For example, 12 bytes with ObjectSize
                // 4 is 3 objects, which moves availableEndIndex from -1 to 2.
                if (initialBufferChunk.StreamOnBuffer.Length % ObjectSize != 0)
                {
                    throw new ToolsException("initialBufferChunk is not compatible with current ObjectSize");
                }
                BufferChunk = initialBufferChunk;
                BufferChunk.StreamOnBuffer.Position = 0;
                availableEndIndex += BufferChunk.StreamOnBuffer.Length / ObjectSize;
                // An empty overflow stream means the initial chunk is all the data there is. It
                // becomes CurrChunk and no background read is ever queued. Otherwise the first
                // ReadObject swaps it in and starts the next read.
                eof = OverflowStream.Length == 0;
                if (eof)
                {
                    CurrChunk = BufferChunk;
                    BufferChunk = null;
                }
                // Raised on the caller's thread, before StartBuffering returns.
                FireIndexAvailableEvent(new BufferedWindowReaderIndex(availableEndIndex, eof, null));
            }
        }

        public int ReadObject(T obj)
        {
            if (isDisposed)
            {
                throw new ToolsException("disposed");
            }
            if (!startBufferingCalled)
            {
                throw new ToolsException("ReadObject cannot be called before StartBuffering is called");
            }
            if (obj.ObjectSize != ObjectSize)
            {
                throw new ToolsException("obj.ObjectSize != objectSize");
            }
            int curReadSize;
            lock (lockObject)
            {
                // In blocking mode this waits on lockObject, which EndReadCallback and ReportError
                // pulse.
                while (currentIndex > availableEndIndex)
                {
                    if (!this.SupportBlockingRead)
                    {
                        throw new ToolsException("bufferedWindowReaderIndex.currentIndex > bufferedWindowReaderIndex.AvailableEndIndex; non-blocking reads must be coordinated through indexAvailableCallBack");
                    }
                    else
                    {
                        // A failed background read is thrown to the blocked reader, as no more
                        // data will come.
                        if (error != null)
                        {
                            throw error;
                        }
                        // In blocking mode, end of data disposes the reader and returns 0. Any
                        // later call throws "disposed".
                        if (eof)
                        {
                            //now close off the stream to shut down the storage in the overflow buffer
                            Dispose();
                            return 0;
                        }
                        Monitor.Wait(lockObject);
                    }
                }
                // The current chunk is used up. The filled BufferChunk becomes current, and the
                // drained chunk is handed back for refilling. This is only allowed once the
                // background read is done.
                if (CurrChunk == null || CurrChunk.StreamOnBuffer.Position == CurrChunk.StreamOnBuffer.Length)
                {
                    if (isBuffering)
                    {
                        throw new ToolsException("isBuffering is true; reads must be coordinated through indexAvailableCallBack");
                    }
                    if (CurrChunk == null)
                    {
                        // On the first read no chunk is current yet. A fresh one is allocated so
                        // that the swap passes it to the background read.
                        CurrChunk = GetInitializedChunk(); //so initial condition is handled here
                    }
                    MemoryChunk<byte> temp = CurrChunk;
                    CurrChunk = BufferChunk;
                    BufferChunk = temp;
                    if (!eof)
                    {
                        StartBufferingPrivate();
                    }
                }
                // currentIndex advances by the count ReadFromStream returns, not by one.
                curReadSize = obj.ReadFromStream(CurrChunk.StreamOnBuffer);

                currentIndex += curReadSize;

                // Without blocking, no later call would find the end, so the reader disposes
                // itself right after the last available object is read.
                if (!this.SupportBlockingRead && eof && currentIndex > availableEndIndex)
                    Dispose();
            }
            
            return curReadSize;
        }

        public override void Dispose()
        {
            if (!isDisposed)
            {
                //wait for isBuffering to complete
                lock (lockObject)
                {
                    // Chunks are not returned and the stream is not closed while BeginRead may
                    // still be writing into BufferChunk.
                    while (isBuffering)
                    {
                        Logger.LogMessage(string.Format("BufferedWindowReader with state {0} is blocking to dispose", State == null ? string.Empty : State.ToString()));
                        Monitor.Wait(lockObject);
                    }
                }
                MemoryAllocator.ReturnChunk(CurrChunk);
                MemoryAllocator.ReturnChunk(BufferChunk);
                CurrChunk = null;
                BufferChunk = null;
                OverflowStream.Close();
                isDisposed = true;
                Logger.LogMessage(String.Format("BufferedWindowReader closed stream with state {0} {1}", State == null ? string.Empty : State.ToString(), DateTime.Now));
            }
        }

        #region private methods

        void FireIndexAvailableEvent(BufferedWindowReaderIndex index)
        {
            if (indexAvailableCallBack != null)
            {
                indexAvailableCallBack(this, index);
            }
        }
        MemoryChunk<byte> GetInitializedChunk()
        {
            MemoryChunk<byte> chunk = MemoryAllocator.GetChunk();
            if (ObjectSize > chunk.TArray.Length)
            {
                throw new ToolsException("objectSize > chunk.ByteBuffer.Length");
            }
            return chunk;
        }
        void StartBufferingPrivate()
        {
            lock (lockObject)
            {
                // Set under the lock before queuing, so a reader cannot swap BufferChunk before
                // the background read has begun.
                isBuffering = true;
                //fire up the thread to do the actual buffering to avoid deadlock on a spinlock on the call back
                ThreadPool.QueueUserWorkItem(this.ActuallyStartBufferingPrivate);
            }
        }
        void ActuallyStartBufferingPrivate(object state)
        {
            try
            {
                int bufferSize = BufferChunk.TArray.Length;
                // Rounds down to whole objects. For example, a 1000-byte chunk with ObjectSize 12
                // reads 996 bytes, which is 83 objects.
                bufferSize = bufferSize - bufferSize % ObjectSize;
                BufferChunk.StreamOnBuffer.SetLength(bufferSize);
                BufferChunk.StreamOnBuffer.Position = 0;
                // The requested byte count travels as AsyncState, so EndReadCallback can work out
                // how much is still missing.
                OverflowStream.BeginRead(BufferChunk.TArray, 0, bufferSize, this.EndReadCallback, bufferSize);
            }
            catch (Exception ex)
            {
                ReportError(ex);
            }
        }
        void ReportError(Exception ex)
        {
            lock (lockObject)
            {
                error = ex;
                if (isBuffering)
                {
                    isBuffering = false;
                    Monitor.PulseAll(lockObject);
                }
            }
            // Errors are reported as index -1 with EOF true. No further read is queued after this.
            FireIndexAvailableEvent(new BufferedWindowReaderIndex(-1, true, ex));
        }
        void EndReadCallback(IAsyncResult asyncResult)
        {
            try
            {
                int readCount = OverflowStream.EndRead(asyncResult);
                // diff is the number of bytes of this request still unfilled. A short read is
                // continued at offset Length - diff. For example, 996 requested and 400 returned
                // gives diff 596, so the next read asks for 596 bytes at offset 400.
                int diff = (int)asyncResult.AsyncState - readCount;
                if (readCount == 0 || diff == 0)
                {
                    lock (lockObject)
                    {
                        if (readCount == 0)
                        {
                            // A zero-byte read means end of stream, so the chunk is trimmed to the
                            // bytes received. In the example above, 996 - 596 leaves 400. Any
                            // leftover partial object is rejected.
                            BufferChunk.StreamOnBuffer.SetLength(BufferChunk.StreamOnBuffer.Length - diff);
                            if (BufferChunk.StreamOnBuffer.Length % ObjectSize != 0)
				            {
                                throw new ToolsException("overflow stream is corrupt and contains partial object size");
				            }
                            eof = true;
                        }
                        // A full chunk adds its whole capacity; a trimmed last chunk adds only its
                        // remaining objects.
                        availableEndIndex += BufferChunk.StreamOnBuffer.Length / ObjectSize;
                        isBuffering = false;
                        Monitor.PulseAll(lockObject);
                    }

                    // Raised after the lock is released, on the thread that completed the read.
                    FireIndexAvailableEvent(new BufferedWindowReaderIndex(availableEndIndex, eof, null));

                }
                else
                {
                    int offset = (int)BufferChunk.StreamOnBuffer.Length - diff;
                    OverflowStream.BeginRead(BufferChunk.TArray, offset, diff, this.EndReadCallback, diff);
                }

            }
            catch (Exception ex)
            {
                ReportError(ex);
            }
        }
        #endregion private methods
    }

    /// <summary>
    /// Snapshot passed to reader callbacks: the last readable index, whether the end was reached,
    /// and any error (then with index -1).
    /// </summary>
    public class BufferedWindowReaderIndex : IBufferedWindowReaderIndex
    {
        public BufferedWindowReaderIndex(long availableEndIndex, bool eof, Exception error)
        {
            this.AvailableEndIndex = availableEndIndex;
            this.EOF = eof;
            this.Error = error;
        }

        public long AvailableEndIndex { get; set; }
        public bool EOF { get; set;}
        public Exception Error { get; set; }
    }
}
