using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.Speech.Tools.AppDev
{
    /// <summary>
    /// MemoryManager handles the memory needs of a process that is multi threaded.
    /// The memory can only be accessed through the use of allocators (MemoryAllocator).
    /// 
    /// MemoryManager can be specified the max amount of memory size to use. However, if multiple
    /// multi threaded processes are to share the memory then it can hamper it. This class can
    /// be solely used by a multi threaded process and have it work well - however, the extra
    /// calculations for sharing memory only has overhead
    /// </summary>
    public class MemoryManager<T> : IMemoryManager<T>, IDisposable
    {
        #region Private/Internal data
        /// <summary>
        /// Max memory size that can be used by this memory manager (in Mega bytes)
        /// </summary>
        private int totalMemorySizeMB;

        /// <summary>
        /// Max size of a chunk in Mega Bytes
        /// </summary>
        private int maxBufferSizeMB;

        /// <summary>
        /// The actual size of the buffer in the memory chunks TArray
        /// </summary>
        private int bufferSize = -1;

        /// <summary>
        /// Total non shared chunks requested 
        /// </summary>
        private int totalnonSharedChunksRequested;

        /// <summary>
        /// A callback object to get the logs
        /// </summary>
        private IAppDevToolsLog logObject;

        /// <summary>
        /// List of chunks available
        /// </summary>
        private LinkedList<MemoryChunk<T>> memorychunkList =
            new LinkedList<MemoryChunk<T>>();

        /// <summary>
        /// Size of the object being stores in the chunk
        /// </summary>
        private int objectSizeBytes;
     
        /// <summary>
        /// Synchronization object 
        /// </summary>
        object lockObject = new object();

        /// <summary>
        /// If this instance is disposed
        /// </summary>
        bool isDisposed = false;

        /// <summary>
        /// Shared chunks requested
        /// </summary>
        List<int> sharedChunksRequested = new List<int>();

        internal int BufferSize
        {
            get
            {
                return bufferSize;
            }
            set
            {
                bufferSize = value;
            }
        }

        internal LinkedList<MemoryChunk<T>> MemorychunkList
        {
            get
            {
                return memorychunkList;
            }
            set
            {
                memorychunkList = value;
            }
        }
        #endregion
        #region Construction
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="totalMemorySizeMB">Max memory size that can be used by this memory 
        /// manager (in Mega bytes) </param>
        /// <param name="maxBufferSizeMB">>Max size of a chunk in Mega Bytes</param>
        /// <param name="objectSizeBytes">Size of the object being stores in the chunk</param>
        /// <param name="logObject">A callback object to get the logs</param>
        public MemoryManager(int totalMemorySizeMB, int maxBufferSizeMB, int objectSizeBytes, IAppDevToolsLog logObject)
        {
            if (totalMemorySizeMB <= 0)
            {
                throw new ArgumentException("totalMemorySizeBytes cannot be <= 0");
            }
            if (maxBufferSizeMB <= 0)
            {
                throw new ArgumentException("maxBufferSizeMB cannot be <= 0");
            }
            if (logObject == null)
            {
                throw new ArgumentNullException("logObject");
            }
            this.totalMemorySizeMB = totalMemorySizeMB;
            this.maxBufferSizeMB = maxBufferSizeMB;
            this.objectSizeBytes = objectSizeBytes;
            this.logObject = logObject;
        }
        #endregion
        #region IMemoryManager<T>
        /// <summary>
        /// Gets an allocator. Use this allocator to allocate for an amount of memory between 
        /// 0 and the memory specified in the constructor.
        /// </summary>
        /// <param name="maxChunksRequested">Max chunks requested for this allocator. Note
        /// that this is not necessarily the max amount of memory (in chunks)
        /// that can be allocated - the allocator can share chunks with other allocators </param>
        /// <param name="shareChunks">If shared chunks or not</param>
        /// <param name="isMaxChunksEnforced">True if the max chunks indicated by maxChunksRequested
        /// parameter should be enforced. False if the max chunks indicated is recomended only.
        /// </param>
        /// <returns></returns>
        public IMemoryAllocator<T> GetAllocator(int maxChunksRequested, bool shareChunks, 
            bool isMaxChunksEnforced)
        {
            if (maxChunksRequested <= 0)
            {
                throw new ToolsException("maxChunksRequested cannot be <= 0");
            }
            lock (lockObject)
            {
                // Requests made after chunks exist do not resize buffers, because the size was
                // fixed on the first allocation; this is only logged.
                if (memorychunkList.Count != 0)
                {
                    logObject.LogMessage("memorychunkList.Count != 0; "
                        + "GetAllocator was called after an allocation has been done ",
                        LogSeverity.Diagnostic, null);
                }
                if (shareChunks)
                {
                    sharedChunksRequested.Add(maxChunksRequested);
                }
                else
                {
                    totalnonSharedChunksRequested += maxChunksRequested;
                }
                return new MemoryAllocator<T>(
                    this, maxChunksRequested, isMaxChunksEnforced,
                    shareChunks, logObject);
            }
        }

        /// <summary>
        /// Get a chunk.
        /// </summary>
        /// <returns></returns>
        public MemoryChunk<T> GetChunk()
        {
            lock (lockObject)
            {
                if (memorychunkList.Count == 0)
                {
                    // Calculate the chunk size
                    if (bufferSize == -1)
                    {
                        int maxSharedChunksRequested = 0;
                        if (sharedChunksRequested.Count > 0)
                        {
                            maxSharedChunksRequested = sharedChunksRequested.Max();
                        }
                        int maxChunks = (maxSharedChunksRequested + totalnonSharedChunksRequested);
                        // Chunk size is the budget split over the largest shared request plus all
                        // non-shared requests, e.g. 1000 MB over 3 + 7 chunks gives 100 MB, capped
                        // at maxBufferSizeMB. With no allocator yet, maxChunks is 0 and the float
                        // division gives infinity, so the cap applies.
                        float chunkSizeMB = totalMemorySizeMB / (float)maxChunks;
                        if (chunkSizeMB > maxBufferSizeMB)
                        {
                            chunkSizeMB = maxBufferSizeMB;
                        }
                        // Size is set once, on the first new buffer; allocators taken later do not
                        // change it. Example: 100 MB with 16-byte objects gives 6553600 elements.
                        // checked throws if the byte count passes int range.
                        bufferSize = checked((int)(chunkSizeMB * 1024 * 1024)) / objectSizeBytes;
                        logObject.LogMessage("Calculated chunk size(MB): " + chunkSizeMB.ToString(),
                            LogSeverity.Diagnostic, null);
                    }
                    // Create a buffer
                    T[] tarray = new T[bufferSize];
                    
                    Stream streamOnByteBuffer = null;
                    // A stream is only made for byte chunks; for other T, StreamOnBuffer stays
                    // null.
                    if (typeof(T).Equals(typeof(byte)))
                    {
                        byte[] buffer = tarray as byte[];
                        streamOnByteBuffer = new MemoryStream(buffer);
                    }
                    return new MemoryChunk<T>(tarray, streamOnByteBuffer);
                }
                else
                {
                    // Reuses the most recently returned chunk first.
                    LinkedListNode<MemoryChunk<T>> lastnode = memorychunkList.Last;
                    MemoryChunk<T> memChunk = lastnode.Value;
                    memorychunkList.RemoveLast();
                    return memChunk;
                }
            }
        }

        /// <summary>
        /// Return used memory chunk
        /// </summary>
        public void ReturnChunk(MemoryChunk<T> memoryChunk)
        {
            if (memoryChunk != null && memoryChunk.TArray != null)
            {
                lock (lockObject)
                {
                    // After Dispose, returned chunks are dropped instead of kept in the pool.
                    if (isDisposed)
                    {
                        return;
                    }
                    memorychunkList.AddLast(memoryChunk);
                }
            }
        }

        public void ReturnAllocator(IMemoryAllocator<T> allocator)
        {
            lock (lockObject)
            {
                if (allocator.ShareChunks)
                {
                    // Removes one entry equal to this allocator's maximum; equal requests from
                    // other allocators are interchangeable, so the largest stays correct.
                    sharedChunksRequested.Remove(allocator.MaxChunksToAllocate);
                }
                else
                {
                    totalnonSharedChunksRequested -= allocator.MaxChunksToAllocate;
                    if (totalnonSharedChunksRequested < 0)
                    {
                        // Clamped so a double return cannot make the total negative.
                        totalnonSharedChunksRequested = 0;
                    }
                }
                int maxSharedChunksRequested = 0;
                if (sharedChunksRequested.Count > 0)
                {
                    maxSharedChunksRequested = sharedChunksRequested.Max();
                }
                int maxChunks = (maxSharedChunksRequested + totalnonSharedChunksRequested);
                // Trims the pool to what the remaining allocators may hold, dropping the oldest
                // returned chunks first.
                while (memorychunkList.Count > maxChunks)
                {
                    memorychunkList.RemoveFirst();
                }
            }
        }
        #endregion

        /// <summary>
        /// Counts the chunks one client holds and forwards real allocation to the manager. Chunks
        /// must go back through the same allocator so the count stays right.
        /// </summary>
        class MemoryAllocator<U> : IMemoryAllocator<U>, IDisposable
        {
            MemoryManager<U> memoryManager;
            int chunksAllocated;
            IAppDevToolsLog logger;
            Action<IMemoryAllocator<U>, object> chunkReturnedNotifier;
            object state;
            object lockObject = new object();

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="maxChunksToAllocate"></param>
            public MemoryAllocator(MemoryManager<U> memoryManager, 
                int maxChunksToAllocate, bool isMaxChunksEnforced, 
                bool shareChunks, IAppDevToolsLog logger)
            {
                if (logger == null)
                {
                    throw new ToolsException("logger cannot be null");
                }
                if (memoryManager == null)
                {
                    throw new ToolsException("memoryManager cannot be null");
                }
                this.logger = logger;
                this.memoryManager = memoryManager;
                MaxChunksToAllocate = maxChunksToAllocate;
                ShareChunks = shareChunks;
                IsMaxChunksEnforced = isMaxChunksEnforced;
            }

            /// <summary>
            /// Max chunks that can be allocated (used when the MemoryAllocator Gets
            /// destroyed - this way it can tell to its owner how many chunks it used)
            /// </summary>
            public int MaxChunksToAllocate
            {
                get;
                private set;
            }

            /// <summary>
            /// If the chunks are shared
            /// </summary>
            public bool ShareChunks
            {
                get;
                private set;
            }

            /// <summary>
            /// If true - the max proposed chunks returned by this instance cannot be
            /// breached. Else - a diagnostic message is printed out but with the correct
            /// implementation the performance will not be hampered - this is for diagnostic
            /// purposes only.
            /// </summary>
            public bool IsMaxChunksEnforced
            {
                get;
                private set;
            }

            /// <summary>
            /// Number of chunks allocated by this allocator
            /// </summary>
            public int NumChunksAllocated
            {
                get
                {
                    lock (lockObject)
                    {
                        return chunksAllocated;
                    }
                }
            }

            public void RegisterChunkReturnedNotifier(Action<IMemoryAllocator<U>, object> chunkReturnedNotifier, object state)
            {
                this.chunkReturnedNotifier += chunkReturnedNotifier;
                this.state = state;
            }

            /// <summary>
            /// Gets a chunk from the memory manager. The memory allocator does keep track
            /// of how many chunks it has allocated. Returns null if > maxChunksAllocated chunks are requested.
            /// </summary>
            public MemoryChunk<U> GetChunk()
            {
                lock (lockObject)
                {
                    // At or over the limit an enforced allocator returns null, and the caller must
                    // wait for the notifier before asking again; without a notifier that wait
                    // could never end, so it throws instead.
                    if (chunksAllocated >= MaxChunksToAllocate)
                    {
                        logger.LogMessage("chunksAllocated > MaxChunksToAllocate; This message is OK if it shows up only a few times. " + Environment.StackTrace,
                            LogSeverity.Diagnostic, null);

                        if (IsMaxChunksEnforced)
                        {
                            if (chunkReturnedNotifier == null)
                            {
                                throw new ToolsException("IsMaxChunksEnforced && this.chunkReturnedNotifier == null");
                            }
                            return null;
                        }
                    }
                    chunksAllocated++;
                    return memoryManager.GetChunk();
                }
            }

            public void ReturnChunk(MemoryChunk<U> memoryChunk)
            {
                if (memoryChunk != null)
                {
                    lock (lockObject)
                    {
                        chunksAllocated--;
                        memoryManager.ReturnChunk(memoryChunk);
                    }
                    // The notifier runs outside the lock so a handler that calls GetChunk on this
                    // allocator does not run while the count is held.
                    if (chunkReturnedNotifier != null)
                    {
                        chunkReturnedNotifier(this, state);
                    }
                }
            }

            /// <summary>
            /// Disposed the memory allocator
            /// </summary>
            public void Dispose()
            {
                // Releases the request this allocator made so the manager can trim its pool;
                // chunks still held are not returned here.
                memoryManager.ReturnAllocator(this);
            }

            /// <summary>
            /// Copies state, including the chunk count, onto another allocator of the same kind;
            /// other types are ignored.
            /// </summary>
            public void CopyTo(IMemoryAllocator<U> otherMemoryAllocator)
            {
                MemoryAllocator<U> otherAllocator = otherMemoryAllocator as MemoryAllocator<U>;
                if (otherAllocator != null)
                {
                    otherAllocator.chunkReturnedNotifier = this.chunkReturnedNotifier;
                    otherAllocator.chunksAllocated = this.chunksAllocated;
                    otherAllocator.IsMaxChunksEnforced = this.IsMaxChunksEnforced;
                    otherAllocator.MaxChunksToAllocate = this.MaxChunksToAllocate;
                    otherAllocator.memoryManager = this.memoryManager;
                    otherAllocator.ShareChunks = this.ShareChunks;
                    otherAllocator.state = this.state;
                }
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Dispose this object
        /// </summary>
        public void Dispose()
        {
            lock (lockObject)
            {
                while (memorychunkList.Count > 0)
                {
                    LinkedListNode<MemoryChunk<T>> lastnode = memorychunkList.Last;
                    memorychunkList.RemoveLast();
                    // Pooled chunks are cleared; chunks still out with allocators are not touched
                    // and are later dropped by ReturnChunk.
                    lastnode.Value.Dispose();
                }
                isDisposed = true;
            }
        }

        #endregion
    }
}
