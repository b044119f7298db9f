using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.Speech.Tools.AppDev
{
    /// <summary>
    /// MemoryManager handles the memory needs of a process that is single threaded.
    /// The memory can only be accessed through the use of allocators (MemoryAllocator).
    /// 
    /// MemoryManager can be specified the max amount of memory size to use. However, if multiple
    /// multi threaded processes are to share the memory then it can hamper it. This class can
    /// be solely used by a multi threaded process and have it work well - however, the extra
    /// calculations for sharing memory only has overhead
    /// </summary>
    public class MemoryManagerSerial<T>: IMemoryManager<T>, IDisposable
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
        public MemoryManagerSerial(int totalMemorySizeMB, int maxBufferSizeMB, int objectSizeBytes, IAppDevToolsLog logObject)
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
            // Chunk size is fixed on the first allocation, so later requests do not change it;
            // this is only logged.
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
            return new MemoryAllocatorSerial<T>(
                this, maxChunksRequested, isMaxChunksEnforced,
                shareChunks, logObject);
        }

        /// <summary>
        /// Get a chunk.
        /// </summary>
        /// <returns></returns>
        public MemoryChunk<T> GetChunk()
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
                    // With no allocator registered maxChunks is 0 and the float division gives
                    // infinity, so the chunk size falls to maxBufferSizeMB. Example: 1000 MB over
                    // 2 + 8 chunks gives 100 MB.
                    float chunkSizeMB = totalMemorySizeMB / (float)maxChunks;
                    if (chunkSizeMB > maxBufferSizeMB)
                    {
                        chunkSizeMB = maxBufferSizeMB;
                    }
                    // Fixed once on the first new buffer; checked throws if the byte count
                    // overflows int. Example: 100 MB with 8-byte objects gives 13107200 elements.
                    bufferSize = checked((int)(chunkSizeMB * 1024 * 1024)) / objectSizeBytes;
                    logObject.LogMessage("Calculated chunk size(MB): " + chunkSizeMB.ToString(),
                        LogSeverity.Diagnostic, null);
                }
                // Create a buffer
                T[] tarray = new T[bufferSize];
                
                Stream streamOnByteBuffer = null;
                // Only byte chunks get a stream over the buffer; other types leave it null.
                if (typeof(T).Equals(typeof(byte)))
                {
                    byte[] buffer = tarray as byte[];
                    streamOnByteBuffer = new MemoryStream(buffer);
                }
                return new MemoryChunk<T>(tarray, streamOnByteBuffer);
            }
            else
            {
                // Last returned chunk is reused first.
                LinkedListNode<MemoryChunk<T>> lastnode = memorychunkList.Last;
                MemoryChunk<T> memChunk = lastnode.Value;
                memorychunkList.RemoveLast();
                return memChunk;
            }
        }

        /// <summary>
        /// Return used memory chunk
        /// </summary>
        public void ReturnChunk(MemoryChunk<T> memoryChunk)
        {
            if (isDisposed)
            {
                return;
            }
            if (memoryChunk != null && memoryChunk.TArray != null)
            {
                memorychunkList.AddLast(memoryChunk);
            }
        }

        public void ReturnAllocator(IMemoryAllocator<T> allocator)
        {
            if (allocator.ShareChunks)
            {
                // Removes one matching entry; equal requests are interchangeable, so the maximum
                // stays correct.
                sharedChunksRequested.Remove(allocator.MaxChunksToAllocate);
            }
            else
            {
                totalnonSharedChunksRequested -= allocator.MaxChunksToAllocate;
                if (totalnonSharedChunksRequested < 0)
                {
                    totalnonSharedChunksRequested = 0;
                }
            }
            int maxSharedChunksRequested = 0;
            if (sharedChunksRequested.Count > 0)
            {
                maxSharedChunksRequested = sharedChunksRequested.Max();
            }
            int maxChunks = (maxSharedChunksRequested + totalnonSharedChunksRequested);
            // Drops the oldest pooled chunks beyond what remaining allocators may hold.
            while (memorychunkList.Count > maxChunks)
            {
                memorychunkList.RemoveFirst();
            }
        }
        #endregion


        /// <summary>
        /// Single-threaded copy of the allocator with no locks and no return notifier.
        /// </summary>
        class MemoryAllocatorSerial<U> : IMemoryAllocator<U>, IDisposable
        {
            MemoryManagerSerial<U> memoryManager;
            int chunksAllocated;
            IAppDevToolsLog logger;
            object state;

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="maxChunksToAllocate"></param>
            public MemoryAllocatorSerial(MemoryManagerSerial<U> memoryManager, 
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
                    return chunksAllocated;
                }
            }

            /// <summary>
            /// Gets a chunk from the memory manager. The memory allocator does keep track
            /// of how many chunks it has allocated. Returns null if > maxChunksAllocated chunks are requested.
            /// </summary>
            public MemoryChunk<U> GetChunk()
            {
                if (chunksAllocated >= MaxChunksToAllocate)
                {
                    logger.LogMessage("chunksAllocated > MaxChunksToAllocate; This message is OK if it shows up only a few times. " + Environment.StackTrace,
                        LogSeverity.Diagnostic, null);

                    // With enforcement a full allocator returns null; without it the request only
                    // logs and still succeeds.
                    if (IsMaxChunksEnforced)
                    {
                        return null;
                    }
                }
                chunksAllocated++;
                return memoryManager.GetChunk();
            }

            public void ReturnChunk(MemoryChunk<U> memoryChunk)
            {
                if (memoryChunk != null)
                {
                    chunksAllocated--;
                    memoryManager.ReturnChunk(memoryChunk);
                }
            }

            /// <summary>
            /// Disposed the memory allocator
            /// </summary>
            public void Dispose()
            {
                memoryManager.ReturnAllocator(this);
            }

            public void CopyTo(IMemoryAllocator<U> otherMemoryAllocator)
            {
                MemoryAllocatorSerial<U> otherAllocator = otherMemoryAllocator as MemoryAllocatorSerial<U>;
                if (otherAllocator != null)
                {
                    otherAllocator.chunksAllocated = this.chunksAllocated;
                    otherAllocator.IsMaxChunksEnforced = this.IsMaxChunksEnforced;
                    otherAllocator.MaxChunksToAllocate = this.MaxChunksToAllocate;
                    otherAllocator.memoryManager = this.memoryManager;
                    otherAllocator.ShareChunks = this.ShareChunks;
                    otherAllocator.state = this.state;
                }
            }

            /// <summary>
            /// This class has no notifier, so callers that wait for a returned chunk cannot use it.
            /// </summary>
            public void RegisterChunkReturnedNotifier(Action<IMemoryAllocator<U>, object> chunkReturnedNotifier, object state)
            {
                throw new NotSupportedException();
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Dispose this object
        /// </summary>
        public void Dispose()
        {
            // Only pooled chunks are cleared; chunks returned later are dropped because isDisposed
            // is set.
            while (memorychunkList.Count > 0)
            {
                LinkedListNode<MemoryChunk<T>> lastnode = memorychunkList.Last;
                memorychunkList.RemoveLast();
                lastnode.Value.Dispose();
            }
            isDisposed = true;
        }

        #endregion
    }
}
