namespace Microsoft.Speech.Tools.AppDev
{
    using System;

    /// <summary>
    /// An interface for memory allocation
    /// </summary>
    /// <typeparam name="T">Type of object</typeparam>
    public interface IMemoryAllocator<T> : IDisposable
    {
        /// <summary>
        /// Gets the maximum number of chunks to allocate
        /// </summary>
        int MaxChunksToAllocate
        {
            get;
        }

        /// <summary>
        /// Gets total number of chunks allocated
        /// </summary>
        int NumChunksAllocated
        {
            get;
        }

        /// <summary>
        /// Gets a value indicating whether to enforce the max chunks allowed
        /// </summary>
        bool IsMaxChunksEnforced
        {
            // When false, an allocator may hand out more chunks than MaxChunksToAllocate.
            get;
        }

        /// <summary>
        /// Gets a value indicating whether to share chunks
        /// </summary>
        bool ShareChunks
        {
            get;
        }

        /// <summary>
        /// Get a chunk
        /// </summary>
        /// <returns>Returns memory chunk</returns>
        MemoryChunk<T> GetChunk();

        /// <summary>
        /// Return a chunk
        /// </summary>
        /// <param name="memoryChunk">Memory chunk to return</param>
        void ReturnChunk(MemoryChunk<T> memoryChunk);

        /// <summary>
        /// Register for when a chunk is returned
        /// </summary>
        /// <param name="chunkReturnedNotifier">Notifier for when a chunk is returned</param>
        /// <param name="state">State object</param>
        void RegisterChunkReturnedNotifier(Action<IMemoryAllocator<T>, object> chunkReturnedNotifier, object state);

        /// <summary>
        /// Copy the contents of this allocator to another
        /// </summary>
        /// <param name="otherMemoryAllocator">The other memory allocator to copy to</param>
        void CopyTo(IMemoryAllocator<T> otherMemoryAllocator);
    }
}
