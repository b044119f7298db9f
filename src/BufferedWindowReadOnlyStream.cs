/*
 * Exposes a byte-at-a-time BufferedWindowReader as a forward-only readable Stream. The first Read,
 * or an explicit StartBuffering, starts the inner reader's background buffering with a private
 * callback. That callback records the latest index and wakes any thread waiting on lockObject.
 * Read blocks until the inner CurrentIndex falls within the reported AvailableEndIndex, stores its
 * arguments in fields, and passes this object to the inner ReadObject, which calls back
 * ReadFromStream to copy out of the current memory chunk.
 */
using System;
using System.IO;

namespace Microsoft.Speech.Tools.AppDev
{
    /// <summary>
    /// This class wraps BufferedWindowReader by overriding Read (as well as all the Write and other methods which throw NotImplementedException). 
    /// </summary>
    public class BufferedWindowReadOnlyStream : Stream, IStreamable, IBufferedWindowReader<IStreamable>
    {
        /// <summary>
        /// Inner reader created with object size 1, so its indices count bytes; this stream is
        /// itself the object it reads into.
        /// </summary>
        BufferedWindowReader<BufferedWindowReadOnlyStream> bufferedStreamWindowReader;
        IAppDevToolsLog logger;

        /// <summary>
        /// Last index reported by the inner reader; starting at -1 with no EOF makes the first Read
        /// wait for the first report.
        /// </summary>
        IBufferedWindowReaderIndex index = new BufferedWindowReaderIndex(-1, false, null);
        object lockObject = new object();
        /// <summary>
        /// Caller's Read arguments, held so that ReadFromStream, called from inside the inner
        /// ReadObject, knows where and how much to copy; one Read must finish before another
        /// starts.
        /// </summary>
        byte[] bufferToFill;
        int offset;
        int count;
        bool startBufferingCalled = false;
        /// <summary>
        /// Optional outside listener, forwarded each report after the private callback handles it;
        /// may be null.
        /// </summary>
        Action<IBufferedWindowReader<IStreamable>, IBufferedWindowReaderIndex> indexAvailableCallBack;
        
        public BufferedWindowReadOnlyStream(Stream overflowStream, IMemoryAllocator<byte> memoryAllocator, IAppDevToolsLog logger)
        {
            bufferedStreamWindowReader = new BufferedWindowReader<BufferedWindowReadOnlyStream>(overflowStream, memoryAllocator, 1, logger);
            this.logger = logger;
        }

        #region System.IO.Stream override methods

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return false; } }
        public override long Length { get { throw new NotImplementedException(); } }
        public override long Position { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        
        #endregion System.IO.Stream override methods

        #region implement IStreamable methods

        /// <summary>
        /// Objects are single bytes, matching the size given to the inner reader so its ReadObject
        /// size check passes.
        /// </summary>
        public int ObjectSize { get { return 1; } }

        #endregion implement IStreamable methods

        #region implement IBufferedWindowReader methods

        public long CurrentIndex { get { return this.bufferedStreamWindowReader.CurrentIndex; } }
        public Object State { get { return this.bufferedStreamWindowReader.State; } set { this.bufferedStreamWindowReader.State = value; } }
        #endregion implement IBufferedWindowReader methods
        
        #region System.IO.Stream implementation

        public override void Flush()
        {
            throw new NotImplementedException();
        }
        public override int Read(byte[] buffer, int offset, int count)
        {
            // Reading without a prior StartBuffering starts buffering with no outside listener.
            if (!startBufferingCalled)
            {
                logger.LogMessage("BufferedWindowReadOnlyStream starting automatic buffering");
                StartBuffering(null);
            }
            bufferToFill = buffer; 
            this.offset = offset; 
            this.count = count;
            lock (lockObject)
            {
                // Example: after a first chunk of 4096 bytes the report is 4095, so reads proceed
                // while CurrentIndex is 0 to 4095 and wait at 4096 for the next report.
                while (CurrentIndex > index.AvailableEndIndex)
                {
                    // Error is checked before EOF because a failed background read is reported
                    // with EOF set as well as the error.
                    if (index.Error != null)
                    {
                        throw index.Error;
                    }
                    // All data consumed and no more coming: 0 is the Stream signal for end of
                    // stream.
                    if (index.EOF)
                    {
                        return 0;
                    }
                    logger.LogMessage("oops we have to BLOCK; This message is OK if it shows up only a few times. If this stream is being passed to StreamReader, consider increasing line length buffer before calling ReadLine ");
                    // Wait releases the lock until IndexAvailableCallBackMethod pulses it with a
                    // new index.
                    System.Threading.Monitor.Wait(lockObject);
                }
            }
            return bufferedStreamWindowReader.ReadObject(this);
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
            throw new NotImplementedException();
        }
        
        #endregion System.IO.Stream implementation

        #region implement IStreamable methods

        /// <summary>
        /// Called by the inner reader with its current chunk's stream; copies at most count bytes
        /// and returns how many it got.
        /// </summary>
        public int ReadFromStream(Stream stream)
        {
            return stream.Read(bufferToFill, offset, count);
        }
        public int WriteToStream(Stream stream)
        {
            throw new NotImplementedException();
        }

        #endregion implement IStreamable methods

        #region implement IBufferedWindowReader methods

        /// <summary>
        /// The inner reader always receives the private callback, so its null check passes even
        /// when the caller gives null.
        /// </summary>
        public void StartBuffering(Action<IBufferedWindowReader<IStreamable>, IBufferedWindowReaderIndex> indexAvailableCallBack)
        {
            startBufferingCalled = true;
            this.indexAvailableCallBack = indexAvailableCallBack; //usually there not to be called but just in case
            bufferedStreamWindowReader.StartBuffering(IndexAvailableCallBackMethod);
        }
        public int ReadObject(IStreamable obj)
        {
            throw new NotImplementedException();
        }
        #endregion implement IBufferedWindowReader methods

        #region dispose methods

        /// <summary>
        /// Disposing the inner reader waits for any pending background read, returns its chunks and
        /// closes the overflow stream.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                bufferedStreamWindowReader.Dispose();
            }
        }

        #endregion dispose methods

        #region private methods

        void IndexAvailableCallBackMethod(IBufferedWindowReader<BufferedWindowReadOnlyStream> reader, IBufferedWindowReaderIndex index)
        {
            lock (lockObject)
            {
                // Replaces the index and wakes every blocked Read under the lock so each re-checks
                // it; the outside listener runs after the lock is released.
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
