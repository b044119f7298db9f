namespace Microsoft.Speech.Tools.AppDev
{
    using System;

    /// <summary>
    /// An interface for pool of multiple memory allocators
    /// </summary>
    /// <typeparam name="T">Type of object</typeparam>
    public interface IMemoryManager<T> : IDisposable
    {
        /// <summary>
        /// Get a memory allocator
        /// </summary>
        /// <param name="numChunksRequested">The number of memory chunks to allocate</param>
        /// <param name="shareChunks">A value indicating whether to share chunks</param>
        /// <param name="isMaxChunksEnforced">A value indicating whether to enforce the max chunks allowed</param>
        /// <returns>Returns the memory allocator</returns>
        IMemoryAllocator<T> GetAllocator(int numChunksRequested, bool shareChunks, bool isMaxChunksEnforced);
    }
}
