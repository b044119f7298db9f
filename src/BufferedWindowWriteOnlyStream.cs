/*
 * Exposes a byte-at-a-time BufferedWindowWriter as a forward-only writable Stream. The first Write
 * or Flush registers a private callback with the inner writer, which allocates two chunks and
 * reports how far writing may run before blocking. Later reports come from background disk writes.
 * Write splits the caller's data into passes, each waiting until CurrentIndex is within the
 * reported AvailableEndIndex and then calling the inner WriteObject, which calls back
 * WriteToStream to copy what fits in the current chunk. Flush, and so Dispose, requests the final
 * write and waits for a report with FlushComplete set.
 */
using System;
using System.IO;

namespace Microsoft.Speech.Tools.AppDev
{
    /// <summary>
    /// This class wraps BufferedWindowWriter by overriding Write (as well as all the Read and other methods which throw NotImplementedException). 
    /// </summary>
    public class BufferedWindowWriteOnlyStream : Stream, IStreamable, IBufferedWindowWriter<IStreamable>
    {
        /// <summary>
        /// Inner writer created with object size 1, so its indices count bytes.
        /// </summary>
        BufferedWindowWriter<BufferedWindowWriteOnlyStream> bufferedStreamWindowWriter;
        IAppDevToolsLog logger;

        /// <summary>
        /// Last index report; -1 until registration reports the room in the two initial chunks.
        /// </summary>
        IBufferedWindowWriterIndex index = new BufferedWindowWriterIndex(-1, false, null);
        object lockObject = new object();
        /// <summary>
        /// The part of the caller's Write still to copy, shared with WriteToStream and advanced
        /// after each pass.
        /// </summary>
        byte[] bufferToWrite;
        int offset;
        int count;
        bool isIndexAvailableCallBackRegistered = false;
        Action<IBufferedWindowWriter<IStreamable>, IBufferedWindowWriterIndex> indexAvailableCallBack;

        public BufferedWindowWriteOnlyStream(Stream overflowStream, IMemoryAllocator<byte> memoryAllocator, IAppDevToolsLog logger)
        {
            bufferedStreamWindowWriter = new BufferedWindowWriter<BufferedWindowWriteOnlyStream>(overflowStream, memoryAllocator, 1, logger);
            this.logger = logger;
        }

        /// <summary>
        /// Builds its allocator from a MemoryManager of the given buffer size instead of taking one
        /// from the caller.
        /// </summary>
        public BufferedWindowWriteOnlyStream(Stream overflowStream, int memoryBufferSize, IAppDevToolsLog logger)
        {
            this.logger = logger;
            using (MemoryManager<byte> memoryManager = new MemoryManager<byte>(memoryBufferSize, 1024, 1, logger))
            {
                IMemoryAllocator<byte> memoryAllocator = memoryManager.GetAllocator(2, true, false);
                bufferedStreamWindowWriter = new BufferedWindowWriter<BufferedWindowWriteOnlyStream>(overflowStream, memoryAllocator, 1, logger);
            }
        }

        #region System.IO.Stream override methods

        public override bool CanRead { get { return false; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }
        public override long Length { get { throw new NotImplementedException(); } }
        public override long Position { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }

        #endregion System.IO.Stream override methods

        #region implement IBufferedWindowWriter methods
        public long CurrentIndex { get { return this.bufferedStreamWindowWriter.CurrentIndex; } }
        /// <summary>
        /// Kept on this stream only; it is not passed to the inner writer.
        /// </summary>
        public Object State { get; set; }
        #endregion implement IBufferedWindowWriter methods

        #region implement IStreamable methods

        public int ObjectSize { get { return 1; } }

        /// <summary>
        /// Requests the final write without waiting for it to finish.
        /// </summary>
        public void FlushAsynchronus()
        {
            bufferedStreamWindowWriter.FlushAsynchronus();
        }

        #endregion implement IStreamable methods

        #region implement IBufferedWindowWriter methods

        /// <summary>
        /// The inner writer always receives the private callback, so its null check passes when the
        /// caller gives null; the first registration allocates the chunks and reports at once on
        /// this thread.
        /// </summary>
        public void RegisterIndexAvailableCallBack(System.Action<IBufferedWindowWriter<IStreamable>, IBufferedWindowWriterIndex> indexAvailableCallBack)
        {
            isIndexAvailableCallBackRegistered = true;
            this.indexAvailableCallBack = indexAvailableCallBack; //usually there not to be called but just in case
            bufferedStreamWindowWriter.RegisterIndexAvailableCallBack(IndexAvailableCallBackMethod);
        }

        #endregion implement IBufferedWindowWriter methods

        #region system.io.stream override methods

        /// <summary>
        /// Starts an asynchronous flush and blocks until a callback reports FlushComplete, or
        /// throws the error a callback reports. The writer disposes itself when the flush
        /// completes, closing the overflow stream, so no Write can follow a Flush.
        /// </summary>
        public override void Flush()
        {
            if (!isIndexAvailableCallBackRegistered)
            {
                // Nothing was written yet; registering fetches the chunks and lets the flush
                // report its completion.
                RegisterIndexAvailableCallBack(null);
            }
            bufferedStreamWindowWriter.FlushAsynchronus();
            lock (lockObject)
            {
                // Loops until a report says FlushComplete; a report carrying an error ends the
                // wait with that error.
                while (!index.FlushComplete)
                {
                    if (index.Error != null)
                    {
                        throw index.Error;
                    }
                    logger.LogMessage("oops we have to BLOCK; waiting for flush to complete ");
                    System.Threading.Monitor.Wait(lockObject);
                }
            }
        }
        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotImplementedException();
        }
        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotImplementedException();
        }
        public override void SetLength(long value)
        {
            throw new NotImplementedException();
        }
        public override void Write(byte[] buffer, int offset, int count)
        {
            if (!isIndexAvailableCallBackRegistered)
            {
                logger.LogMessage("BufferedWindowWriteOnlyStream starting automatic buffering");
                RegisterIndexAvailableCallBack(null);
            }
            bufferToWrite = buffer;
            this.offset = offset;
            this.count = count;
            // Example: with 1024-byte chunks, writing 1500 bytes into a fresh stream takes two
            // passes. The first fills the current chunk with 1024 bytes; the second finds it full,
            // so the inner writer swaps chunks, starts a disk write and copies the other 476
            // bytes.
            while (this.count > 0)
            {
                lock (lockObject)
                {
                    // Registration reports 2047 for two 1024-byte chunks and each finished disk
                    // write adds 1024, so with nothing yet written to disk this waits only after
                    // 2048 bytes.
                    while (CurrentIndex > index.AvailableEndIndex)
                    {
                        // A failed background write is thrown; the index would stay at -1.
                        if (index.Error != null)
                        {
                            // Errors from the background write come with index -1, so without this
                            // check the loop would wait forever.
                            throw index.Error;
                        }
                        logger.LogMessage("oops we have to BLOCK; This message is OK if it shows up only a few times. If this stream is being passed to StreamWriter, consider increasing line length buffer before calling WriteLine "
                            + Environment.StackTrace);
                        System.Threading.Monitor.Wait(lockObject);
                    }
                }
                // Returns the bytes copied in this pass, never more than count.
                int bytesWritten = bufferedStreamWindowWriter.WriteObject(this);
                this.offset += bytesWritten;
                this.count -= bytesWritten;
            }
        }
        #endregion system.io.stream override methods

        #region implement IStreamable methods

        public int WriteObject(IStreamable obj)
        {
            throw new NotImplementedException();
        }
        public int ReadFromStream(Stream stream)
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// Copies the lesser of the remaining count and the room left before the chunk stream's
        /// length, which the inner writer sets to the usable chunk size, and returns that number.
        /// </summary>
        public int WriteToStream(Stream stream)
        {
            int bytesWritten = (int)(stream.Length - stream.Position);
            bytesWritten = (count < bytesWritten) ? count : bytesWritten; //don't write more than is in caller buffer or room left in stream
            stream.Write(bufferToWrite, offset, bytesWritten);
            return bytesWritten;
        }

        #endregion implement IStreamable methods

        #region dispose methods

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Flush waits for the final write, so Dispose blocks until buffered data has been
                // written or an error is reported.
                Flush();
            }
        }

        #endregion dispose methods

        #region private methods

        void IndexAvailableCallBackMethod(IBufferedWindowWriter<BufferedWindowWriteOnlyStream> writer, IBufferedWindowWriterIndex index)
        {
            lock (lockObject)
            {
                // Replaces the index and wakes every blocked Write or Flush under the lock; the
                // outside listener runs after the lock is released.
                this.index = index;
                System.Threading.Monitor.PulseAll(lockObject);
            }
            if (indexAvailableCallBack != null)
            {
                indexAvailableCallBack(this, index);
            }
        }

        #endregion private methods
    }
}
