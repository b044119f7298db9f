using System;
using System.IO;

namespace Microsoft.Speech.Tools.AppDev
{
    /// <summary>
    /// Base for a window over a stream: subclasses track a read or write position against the end
    /// index made available so far, and own the chunks and overflow stream they set up.
    /// </summary>
    public abstract class BufferedWindow : IDisposable
    {

        /// <summary>
        /// Current Index in stream
        /// </summary>
        protected long currentIndex = 0;

        /// <summary>
        /// Available EndIndex in stream
        /// </summary>
        protected long availableEndIndex = 0;


        /// <summary>
        /// Gets or sets the memory allocator.
        /// </summary>
        /// <value>The memory allocator.</value>
        public IMemoryAllocator<byte> MemoryAllocator { get; set; }

        /// <summary>
        /// Gets or sets the overflow stream.
        /// </summary>
        /// <value>The overflow stream.</value>
        public Stream OverflowStream { get; set; }

        /// <summary>
        /// Gets or sets the current chunk to be written to.
        /// </summary>
        /// <value>The current chunk.</value>
        protected MemoryChunk<byte> CurrChunk { get; set; }

        /// <summary>
        /// Gets or sets the buffer chunk.
        /// </summary>
        /// <value>The buffer chunk.</value>
        protected MemoryChunk<byte> BufferChunk { get; set; }


        /// <summary>
        /// Gets or sets the size of the object.
        /// </summary>
        /// <value>The size of the object.</value>
        protected int ObjectSize { get; set; }

        /// <summary>
        /// Gets or sets the logger.
        /// </summary>
        /// <value>The logger.</value>
        protected IAppDevToolsLog Logger { get; set; }

        /// <summary>
        /// Subclasses release their chunks and streams here; the base holds no cleanup of its own.
        /// </summary>
        public abstract void Dispose();

    }
}
