using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;


namespace Microsoft.Speech.Tools.AppDev
{
    /// <summary>
    /// Class BufferedWindowMerger facilitates two way merge of reader objects to a writer object
    /// </summary>
    /// <typeparam name="T">T should be of type Stremable and Mergeable</typeparam>
    public class BufferedWindowMerger<T>
        where T : IStreamable, IMergeable<T>
    {
        /// <summary>
        /// Buffered Window Reader1
        /// </summary>
        private IBufferedWindowReader<T> reader1 = null;

        /// <summary>
        /// Buffered Window Reader2
        /// </summary>
        private IBufferedWindowReader<T> reader2 = null;

        /// <summary>
        /// Buffered Window Writer
        /// </summary>
        private IBufferedWindowWriter<T> writer = null;

        /// <summary>
        /// Guards the available indexes, the EOF flags and isWorking, which reader and writer
        /// callbacks update from other threads.
        /// </summary>
        private object lockObject = new object();

        /// <summary>
        /// Reader1 Available end index
        /// </summary>
        private long read1AvailableIndex = -1;
        /// <summary>
        /// Reader2 Available end index
        /// </summary>
        private long read2AvailableIndex = -1;
        /// <summary>
        /// Writer Available end index
        /// </summary>
        private long writeAvailableIndex = -1;


        /// <summary>
        /// Merge completion callback
        /// </summary>
        private Action<BufferedWindowMerger<T>, Exception, object> mergeCompleteCallback;


        /// <summary>
        /// Merge complete callback state
        /// </summary>
        private object state = null;

        /// <summary>
        /// Temporary refernece for value read from Reader1
        /// </summary>
        private T read1Value;

        /// <summary>
        /// Temporary reference for value read from Reader2
        /// </summary>
        private T read2Value;

        /// <summary>
        /// Temporary reference for value if it exists
        /// </summary>
        private bool read1ValueExists = false;

        /// <summary>
        /// Temporary reference for value if it exists
        /// </summary>
        private bool read2ValueExists = false;

        /// <summary>
        /// True while a MergeContents pass is queued or running; callbacks queue a new pass only
        /// when it is false, so at most one pass touches the readers and writer at a time.
        /// </summary>
        private bool isWorking = false;

        /// <summary>
        /// Reader 1 EOF
        /// </summary>
        private bool eof1 = false;

        /// <summary>
        /// Reader 2 EOF
        /// </summary>
        private bool eof2 = false;

        /// <summary>
        /// Comparer for comparing items
        /// </summary>
        private IComparer<T> comparer = null;

        /// <summary>
        /// Initializes a new instance of the <see cref="BufferedWindowMerger{T}"/> class.
        /// </summary>
        /// <param name="reader1">The reader1.</param>
        /// <param name="reader2">The reader2.</param>
        /// <param name="writer">The writer.</param>
        /// <param name="comparer">The comparer.</param>
        /// <param name="tmpObj1">The temporary object1.</param>
        /// <param name="tmpObj2">The temporary object2.</param>
        /// <exception cref="System.ArgumentException">
        /// reader1 is null
        /// or
        /// reader2 is null
        /// or
        /// writer is null
        /// or
        /// comparer is null
        /// or
        /// tmpObj1 == null || tmpObj2 == null
        /// </exception>
        public BufferedWindowMerger(IBufferedWindowReader<T> reader1,
            IBufferedWindowReader<T> reader2,
            IBufferedWindowWriter<T> writer,
            IComparer<T> comparer,
            T tmpObj1,
            T tmpObj2)
        {
            if (reader1 == null)
            {
                throw new ArgumentException("reader1 is null");
            }

            if (reader2 == null)
            {
                throw new ArgumentException("reader2 is null");
            }

            if (writer == null)
            {
                throw new ArgumentException("writer is null");
            }

            if (comparer == null)
            {
                throw new ArgumentException("comparer is null");
            }

            if (tmpObj1 == null || tmpObj2 == null)
            {
                throw new ArgumentException("tmpObj1 == null || tmpObj2 == null");
            }

            this.reader1 = reader1;
            this.reader2 = reader2;
            this.writer = writer;
            this.comparer = comparer;
            // These two instances are reused for every record read, so the merger never allocates
            // per record; the caller must not share them with anything else.
            this.read1Value = tmpObj1;
            this.read2Value = tmpObj2;

        }

        /// <summary>
        /// Starts the merging.
        /// </summary>
        /// <param name="mergeCompleteCallback">The action to invoke once merge is complete.</param>
        /// <param name="state">state to be passed on to callback</param>
        /// <exception cref="System.ArgumentException">mergeCompleteCallback is null</exception>
        public void StartMerging(Action<BufferedWindowMerger<T>, Exception, object> mergeCompleteCallback, object state)
        {
            if (mergeCompleteCallback == null)
            {
                throw new ArgumentException("mergeCompleteCallback is null");
            }

            this.mergeCompleteCallback = mergeCompleteCallback;
            this.state = state;

            // Buffering can call back as soon as it starts, so the completion callback and state
            // are set first.
            reader1.StartBuffering(Read1IndexAvailableCallBackMethod);
            reader2.StartBuffering(Read2IndexAvailableCallBackMethod);
            // The writer is registered last; merging starts only once the readers and the writer
            // have each reported an available index.
            writer.RegisterIndexAvailableCallBack(WriteIndexAvailableCallBackMethod);            
        }

        /// <summary>
        /// Merges the contents.
        /// </summary>
        /// <param name="state">The state corresponding to first merge optimize</param>
        private void MergeContents(Object state)
        {
            // Any exception ends the merge through the completion callback instead of escaping
            // onto the thread pool.
            try
            {
                bool read1Ready = false, read2Ready = false, writerReady = false, read1Done = false, read2Done = false;
                while (true)
                {
                    long currentIndex1;
                    long currentIndex2;
                    long currentWriteIndex;

                    long availableIndex1;
                    long availableIndex2;
                    long availableWriteIndex;

                    bool eof1;
                    bool eof2;
                    // The shared indexes and flags are copied under the lock, and the merge step
                    // below works on those copies without holding it.
                    lock (lockObject)
                    {
                        currentIndex1 = reader1.CurrentIndex;
                        currentIndex2 = reader2.CurrentIndex;
                        currentWriteIndex = writer.CurrentIndex;

                        availableIndex1 = read1AvailableIndex;
                        availableIndex2 = read2AvailableIndex;
                        availableWriteIndex = writeAvailableIndex;

                        eof1 = this.eof1;
                        eof2 = this.eof2;


                        // A reader is ready if its next position is already buffered, or if it hit
                        // EOF, in which case it has nothing left to wait for.
                        read1Ready = availableIndex1 >= currentIndex1 || eof1;
                        read2Ready = availableIndex2 >= currentIndex2 || eof2;
                        // The live field is read here rather than the local copy; both are read
                        // under the same lock in this check.
                        writerReady = writeAvailableIndex >= currentWriteIndex;

                        //current merge completed, yield
                        if (!(read1Ready && read2Ready && writerReady))
                        {
                            // Cleared under the same lock the callbacks take, so a callback
                            // arriving after this check queues a fresh pass and no update is lost.
                            isWorking = false;
                            return;
                        }
                    }

                    do
                    {
                        // A reader is done only when its buffered data is used up and it reported
                        // EOF; EOF alone may still leave buffered records.
                        read1Done = availableIndex1 < currentIndex1 && eof1;
                        read2Done = availableIndex2 < currentIndex2 && eof2;
                        //both reader done, flush and finish
                        if (read1Done && read2Done && !read1ValueExists && !read2ValueExists)
                        {
                            writer.FlushAsynchronus();
                            return;
                        }

                        // A value stays held across rounds until it is written, so each side reads
                        // again only after its last value was emitted.
                        if (!read1Done && !read1ValueExists)
                        {
                            reader1.ReadObject(read1Value);
                            read1ValueExists = true;
                        }

                        if (!read2Done && !read2ValueExists)
                        {
                            reader2.ReadObject(read2Value);
                            read2ValueExists = true;
                        }

                        // The smaller value is written first, keeping the output sorted when both
                        // inputs are sorted by the same comparer.
                        if (read1ValueExists && (!read2ValueExists || comparer.Compare(read1Value, read2Value) < 0))
                        {
                            writer.WriteObject(read1Value);
                            read1ValueExists = false;
                        }
                        else if (read2ValueExists && (!read1ValueExists || comparer.Compare(read2Value, read1Value) < 0))
                        {
                            writer.WriteObject(read2Value);
                            read2ValueExists = false;
                        }
                        else
                        {
                            // Equal keys are combined into one record; read1Value takes the merged
                            // result and read2Value is discarded.
                            read1Value.Merge(read2Value);
                            writer.WriteObject(read1Value);

                            read1ValueExists = false;
                            read2ValueExists = false;
                        }

                        // Indexes are refreshed after each write, while the available indexes stay
                        // at the snapshot; new availability is picked up on the next outer pass.
                        currentIndex1 = reader1.CurrentIndex;
                        currentIndex2 = reader2.CurrentIndex;
                        currentWriteIndex = writer.CurrentIndex;

                        read1Ready = availableIndex1 >= currentIndex1 || eof1;
                        read2Ready = availableIndex2 >= currentIndex2 || eof2;
                        writerReady = availableWriteIndex >= currentWriteIndex;

                    } while (read1Ready && read2Ready && writerReady);
                }

            }
            catch (Exception ex)
            {
                // The callback runs on the pool thread, and isWorking stays true, so no later
                // callback starts another pass.
                mergeCompleteCallback(this, ex, state);
            }
        }

        /// <summary>
        /// Writes the index available call back method.
        /// </summary>
        /// <param name="writer">The writer.</param>
        /// <param name="index">The index.</param>
        private void WriteIndexAvailableCallBackMethod(IBufferedWindowWriter<T> writer, IBufferedWindowWriterIndex index)
        {
            try
            {
                lock (lockObject)
                {
                    writeAvailableIndex = index.AvailableEndIndex;

                    // Once the writer reports its flush is done, the merge is complete and no
                    // further pass is started.
                    if (index.FlushComplete)
                    {
                        mergeCompleteCallback(this, null, state);
                        return;
                    }


                    if (!isWorking)
                    {
                        isWorking = true;
                        // The merge runs on a pool thread so the callback returns quickly and does
                        // not hold the lock during I/O.
                        ThreadPool.QueueUserWorkItem(MergeContents);
                    }
                }
            }
            catch (Exception ex)
            {
                mergeCompleteCallback(this, ex, state);
            }
        }

        /// <summary>
        /// Reads the index available call back method.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="index">The index.</param>
        private void Read1IndexAvailableCallBackMethod(IBufferedWindowReader<T> reader, IBufferedWindowReaderIndex index)
        {
            try
            {
                lock (lockObject)
                {
                    read1AvailableIndex = index.AvailableEndIndex;

                    // EOF is stored with the end index so the merge loop can tell a stalled reader
                    // from one that is finished.
                    this.eof1 = index.EOF;

                    if (!isWorking)
                    {
                        isWorking = true;
                        ThreadPool.QueueUserWorkItem(MergeContents);
                    }
                }
            }
            catch (Exception ex)
            {
                mergeCompleteCallback(this, ex, state);
            }
        }

        /// <summary>
        /// Reads the index available call back method.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="index">The index.</param>
        private void Read2IndexAvailableCallBackMethod(IBufferedWindowReader<T> reader, IBufferedWindowReaderIndex index)
        {
            try
            {
                lock (lockObject)
                {
                    read2AvailableIndex = index.AvailableEndIndex;
                    // Same as for reader 1; the two callbacks differ only in which fields they
                    // update.
                    this.eof2 = index.EOF;

                    if (!isWorking)
                    {
                        isWorking = true;
                        ThreadPool.QueueUserWorkItem(MergeContents);
                    }
                }
            }
            catch (Exception ex)
            {
                mergeCompleteCallback(this, ex, state);
            }
        }
    }
}
