/*
 * Merges N reader streams into one writer, folding objects that the comparer reports as equal
 * together with Merge and optionally filtering each result before it is written. Reader and writer
 * callbacks record, under lockObject, how far each side has buffered and whether a reader reached
 * EOF. Each callback then queues MergeContents on the thread pool unless a run is already active,
 * which the isWorking flag guards. On its first run MergeContents builds a heap holding one
 * pending object per reader. It then keeps taking the heap minimum, either merging it into the
 * held currentElement or writing currentElement and taking the minimum's value. A run yields when
 * any reader or the writer runs out of window and resumes on the next callback; once all readers
 * are drained it writes the last element and flushes, and the writer's flush-complete callback
 * reports the end through the callback given to StartMerging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;


namespace Microsoft.Speech.Tools.AppDev
{
    /// <summary>
    /// Class BufferedWindowMerger facilitates N way merge of reader objects to a writer object.
    /// </summary>
    /// <typeparam name="T">T should be of type Stremable and Mergeable</typeparam>
    public class BufferedWindowNwayMerger<T>
        where T : IStreamable, IMergeable<T>
    {
        /// <summary>
        /// Merge element in merge Heap
        /// </summary>
        private class MergeElement : IComparable<MergeElement>
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="MergeElement"/> class.
            /// </summary>
            /// <param name="value">The value.</param>
            /// <param name="readerIndex">Index of the reader.</param>
            /// <param name="comparer">The comparer.</param>
            public MergeElement(T value, Int32 readerIndex, IComparer<T> comparer)
            {
                this.value = value;
                this.readerIndex = readerIndex;
                this.comparer = comparer;
            }

            /// <summary>
            /// Value of the merge element
            /// </summary>
            private T value;

            /// <summary>
            /// Gets or sets the value.
            /// </summary>
            /// <value>The value.</value>
            public T Value
            {
                get
                {
                    return value;
                }

                set
                {
                    this.value = value;
                }
            }

            /// <summary>
            /// Reader Index identifying reader corresponding to this merge element
            /// </summary>
            private Int32 readerIndex;

            /// <summary>
            /// Gets or sets the index of the reader.
            /// </summary>
            /// <value>The index of the reader.</value>
            public Int32 ReaderIndex
            {
                get
                {
                    return readerIndex;
                }

                set
                {
                    readerIndex = value;
                }
            }

            /// <summary>
            /// Comparer for comparing items
            /// </summary>
            private IComparer<T> comparer;

            /// <summary>
            /// Compares to.
            /// </summary>
            /// <param name="other">The other.</param>
            /// <returns>System.Int32.</returns>
            public Int32 CompareTo(MergeElement other)
            {
                // Ties between equal values are broken by reader index, so elements from different
                // readers never compare as equal. SortedSet drops an element that compares equal
                // to one already present, so without this, equal values from two readers would be
                // lost during the first fill. Example: value 5 from readers 0 and 2 gives -1,
                // keeping both with reader 0 first.
                Int32 result = comparer.Compare(this.value, other.value);
                if (result != 0)
                {
                    return result;
                }

                return this.readerIndex.CompareTo(other.readerIndex);
            }

        }

        /// <summary>
        /// Buffered Window Readers
        /// </summary>
        List<IBufferedWindowReader<T>> readers = null;

        /// <summary>
        /// Buffered Window Writer
        /// </summary>
        IBufferedWindowWriter<T> writer = null;

        /// <summary>
        /// Guards the available indexes, EOF flags and isWorking, which callbacks write from their
        /// own threads and MergeContents snapshots.
        /// </summary>
        private object lockObject = new object();

        /// <summary>
        /// Reader available end index
        /// </summary>

        long[] readAvailableIndex = null;

        /// <summary>
        /// Writer Available end index
        /// </summary>
        long writeAvailableIndex = -1;


        /// <summary>
        /// Merge completion callback
        /// </summary>
        private Action<BufferedWindowNwayMerger<T>, Exception, object> mergeCompleteCallback;

        /// <summary>
        /// Merge complete callback state
        /// </summary>
        private object state = null;

        /// <summary>
        /// Set when a callback queues MergeContents and cleared only when that run finds a side not
        /// ready. It keeps MergeContents to one run at a time, which is why the heap,
        /// currentElement and firstTime are used without the lock.
        /// </summary>
        private bool isWorking = false;

        /// <summary>
        /// Reader EOF
        /// </summary>
        bool[] readEof;

        /// <summary>
        /// Comparer for comparing items
        /// </summary>
        private IComparer<T> comparer = null;

        /// <summary>
        /// Function to get object instances
        /// </summary>
        private Func<T> getTmpObjInstance = null;

        /// <summary>
        /// Merge Heap
        /// </summary>
        private Heap<MergeElement> mergeHeap = null;

        /// <summary>
        /// Current element under consideration for merge
        /// </summary>
        private MergeElement currentElement = null;

        /// <summary>
        /// Flag for first time
        /// </summary>
        private bool firstTime = true;

        /// <summary>
        /// Logger for recording log messages
        /// </summary>
        private IAppDevToolsLog logger;

        /// <summary>
        /// returns true if value meets final merge criteria, else false
        /// </summary>
        private Func<T, bool> meetsFinalMergeCriteria;

        /// <summary>
        /// Keeps track of total merged count
        /// </summary>
        private long totalMergedCount;

        /// <summary>
        /// Initializes a new instance of the <see cref="BufferedWindowNwayMerger{T}" /> class.
        /// </summary>
        /// <param name="readers">The readers.</param>
        /// <param name="writer">The writer.</param>
        /// <param name="getTmpObjInstance">Function to get temporary object instances.</param>
        /// <param name="comparer">The comparer.</param>
        /// <exception cref="System.ArgumentException">
        /// readers == null
        /// or
        /// writer == null
        /// or
        /// getTmpObjInstance == null
        /// </exception>
        public BufferedWindowNwayMerger(List<IBufferedWindowReader<T>> readers,
            IBufferedWindowWriter<T> writer,
            Func<T> getTmpObjInstance,
            IComparer<T> comparer,
            Func<T, bool> meetsFinalMergeCriterial,
            IAppDevToolsLog logger)
        {
            if (readers == null)
            {
                throw new ArgumentException("readers == null");
            }

            if (writer == null)
            {
                throw new ArgumentException("writer == null");
            }

            if (getTmpObjInstance == null)
            {
                throw new ArgumentException("getTmpObjInstance == null");
            }

            if (comparer == null)
            {
                throw new ArgumentException("comparer == null");
            }

            if (logger == null)
            {
                throw new ArgumentException("logger == null");
            }

            // The final-merge predicate is not checked for null; with null, every merged object is
            // written.
            this.meetsFinalMergeCriteria = meetsFinalMergeCriterial;
            this.readers = readers;
            this.writer = writer;

            this.comparer = comparer;
            this.getTmpObjInstance = getTmpObjInstance;
            this.logger = logger;
            // Both arrays are sized from readers.Count here, so the list must keep its length
            // afterwards; -1 means nothing is buffered yet, and slot i is updated by callbacks
            // through the State value set in StartMerging.
            this.readAvailableIndex = new long[readers.Count];
            this.readEof = new bool[readers.Count];

            for (int i = 0; i < readers.Count; i++)
            {
                readAvailableIndex[i] = -1;
                readEof[i] = false;
            }
        }

        /// <summary>
        /// Gets the total merged count.
        /// </summary>
        /// <value>The total merged count.</value>
        public long TotalMergedCount
        {
            // Counts only objects handed to the writer, that is, those passing the final-merge
            // predicate, not objects read; it is read without the lock.
            get
            {
                return totalMergedCount;
            }
        }

        /// <summary>
        /// Starts the merging.
        /// </summary>
        /// <param name="mergeCompleteCallback">The action to invoke once merge is complete.</param>
        /// <param name="state">state to be passed on to mergeCompleteCallback</param>
        /// <exception cref="System.ArgumentException">mergeCompleteCallback is null</exception>
        public void StartMerging(Action<BufferedWindowNwayMerger<T>, Exception, object> mergeCompleteCallback, object state)
        {
            if (mergeCompleteCallback == null)
            {
                throw new ArgumentException("mergeCompleteCallback is null");
            }

            this.mergeCompleteCallback = mergeCompleteCallback;
            this.state = state;

            // Each reader's State is set to its position before its buffering starts, because
            // ReadIndexAvailableCallBackMethod casts State back to Int32 to find its slot in
            // readAvailableIndex and readEof.
            for (int i = 0; i < readers.Count; i++)
            {
                readers[i].State = i;
                readers[i].StartBuffering(ReadIndexAvailableCallBackMethod);
            }

            // Since writeAvailableIndex starts at -1, below any non-negative writer index,
            // MergeContents does no work until this callback has reported the writer's window at
            // least once.
            writer.RegisterIndexAvailableCallBack(WriteIndexAvailableCallBackMethod);
        }

        /// <summary>
        /// Merges the contents.
        /// </summary>
        /// <param name="state">The state corresponding to first merge optimize</param>
        private void MergeContents(Object state)
        {
            try
            {
                // These per-run arrays hold snapshots of shared state plus working flags;
                // readDone[i] becomes true once reader i's available end is below its current
                // index and it has reported EOF, meaning the value last read from it was its final
                // one.
                bool[] readReady = new bool[readers.Count];
                long[] readCurrentIndex = new long[readers.Count];
                long[] readAvailableIndexLocal = new long[readers.Count];
                bool[] readEofLocal = new bool[readers.Count];
                bool[] readDone = new bool[readers.Count];

                long currentWriteIndex;
                long availableWriteIndex;
                bool writerReady = false;

                while (true)
                {
                    bool allReadReady = true;
                    bool allReadDone = true;
                    lock (lockObject)
                    {
                        for (int i = 0; i < readers.Count; i++)
                        {
                            readCurrentIndex[i] = readers[i].CurrentIndex;
                            readAvailableIndexLocal[i] = readAvailableIndex[i];
                            readEofLocal[i] = readEof[i];

                            // The available end index is inclusive: available 10 with current 10
                            // means an object is buffered. Available 9 with current 10 means the
                            // reader must wait unless it has EOF, in which case it is both ready
                            // and done.
                            readReady[i] = readAvailableIndexLocal[i] >= readCurrentIndex[i] || readEofLocal[i];
                            readDone[i] = readAvailableIndexLocal[i] < readCurrentIndex[i] && readEofLocal[i];

                            allReadReady = allReadReady && readReady[i];
                            allReadDone = allReadDone && readDone[i];
                        }

                        currentWriteIndex = writer.CurrentIndex;
                        availableWriteIndex = writeAvailableIndex;

                        writerReady = writeAvailableIndex >= currentWriteIndex;

                        //current merge completed, yield
                        if (!(allReadReady && writerReady))
                        {
                            // When any reader or the writer has reached the end of its window, the
                            // run clears isWorking while still holding the lock, so the next
                            // callback that moves an index queues a fresh run; the heap and
                            // currentElement live in fields and carry over.
                            logger.LogMessage(string.Format("NwayMerger is not working; allReadReady({0}), writeReady({1}) {2}",
                                allReadReady, writerReady, DateTime.Now), LogSeverity.Warning);

                            isWorking = false;
                            return;
                        }
                    }

                    do
                    {

                        //if all readers reached eof, we are done
                        if (allReadDone && (mergeHeap == null || mergeHeap.Count == 0))
                        {
                            // Finishing needs every reader done and the heap empty. With firstTime
                            // still true nothing was ever read, as with zero readers or all-empty
                            // readers, so the writer is flushed with nothing written; otherwise
                            // currentElement holds the last pending object, which must still pass
                            // the predicate.
                            if (!firstTime)
                            {
                                if (currentElement == null || currentElement.Value == null)
                                {
                                    throw new ToolsException("currentElement == null || currentElement.Value == null, something went wrong");
                                }

                                if (this.meetsFinalMergeCriteria == null || this.meetsFinalMergeCriteria(currentElement.Value))
                                {
                                    ++totalMergedCount;
                                    writer.WriteObject(currentElement.Value);
                                }
                            }

                            // Flushing is asynchronous; completion is reported later, when
                            // WriteIndexAvailableCallBackMethod sees FlushComplete.
                            writer.FlushAsynchronus();
                            return;
                        }

   

                        // first time we have to fill the merge heap and set the first value
                        if (firstTime)
                        {
                            // One object is read from each reader that is not done, each into a
                            // fresh object from getTmpObjInstance, and the sorted set orders them
                            // so the overall smallest becomes currentElement.
                            SortedSet<MergeElement> mergeSet = new SortedSet<MergeElement>();
                            logger.LogMessage(String.Format("Starting {0}-way merge", readers.Count), LogSeverity.Warning);

                            for (int i = 0; i < readers.Count; i++)
                            {
                                T tmpObj = getTmpObjInstance();
                                if (!readDone[i])
                                {
                                    readers[i].ReadObject(tmpObj);
                                    readCurrentIndex[i] = readers[i].CurrentIndex;
                                    mergeSet.Add(new MergeElement(tmpObj, i, comparer));
                                }
                            }

                            // The smallest element leaves the set to become currentElement, and
                            // its reader is read once more so the heap again holds a pending
                            // object from it; every other reader already has one in the set.
                            currentElement = mergeSet.Min;
                            mergeSet.Remove(currentElement);

                            readDone[currentElement.ReaderIndex] = readAvailableIndexLocal[currentElement.ReaderIndex] < readCurrentIndex[currentElement.ReaderIndex] && readEofLocal[currentElement.ReaderIndex];

                            if (!readDone[currentElement.ReaderIndex])
                            {
                                // A reader that is not done yet has no further object buffered
                                // cannot supply that second read here, and the first run throws
                                // ToolsException instead of waiting.
                                if (readAvailableIndexLocal[currentElement.ReaderIndex] < readCurrentIndex[currentElement.ReaderIndex])
                                {
                                    throw new ToolsException("Edge case where reader buffered just one value is not handled - don't think this can possibly happen in production");
                                    
                                }
                                T tmpObj = getTmpObjInstance();
                                readers[currentElement.ReaderIndex].ReadObject(tmpObj);
                                mergeSet.Add(new MergeElement(tmpObj, currentElement.ReaderIndex, comparer));
                            }

                            MergeElement[] mergeSetArray = new MergeElement[mergeSet.Count];
                            mergeSet.CopyTo(mergeSetArray);
                            // The heap holds at most one element per reader with data left, and
                            // each element's Value object is reused for that reader's later reads.
                            mergeHeap = new Heap<MergeElement>(mergeSetArray, mergeSetArray.Length);
                            firstTime = false;

                            
                            // Leaving the inner loop makes the outer loop take a fresh snapshot
                            // under the lock, picking up the reads just made, before steady-state
                            // merging starts.
                            break;
                        }

                        // Equal keys are folded into currentElement with Merge; otherwise
                        // currentElement is complete, as the merge relies on each reader yielding
                        // objects in comparer order, and it is written if it passes the predicate
                        // before taking the minimum's value.
                        MergeElement currMinElement = mergeHeap.Min;

                        if (comparer.Compare(currentElement.Value, currMinElement.Value) == 0)
                        {
                            currentElement.Value.Merge(currMinElement.Value);
                        }
                        else
                        {
                            if (this.meetsFinalMergeCriteria == null || this.meetsFinalMergeCriteria(currentElement.Value))
                            {
                                ++totalMergedCount;
                                writer.WriteObject(currentElement.Value);
                            }

                            
                            // After a write, the writer's readiness is rechecked against the
                            // latest writeAvailableIndex so the loop stops once the writer's
                            // window is full.
                            currentWriteIndex = writer.CurrentIndex;
                            writerReady = writeAvailableIndex >= currentWriteIndex;



                            // The minimum's contents are copied into currentElement's object
                            // before the read below overwrites the minimum's Value object in
                            // place.
                            currMinElement.Value.CopyTo(currentElement.Value);
                        }

                        // If the minimum's reader is done, the value just consumed was its last
                        // and the element leaves the heap; otherwise the same element is refilled
                        // from that reader and handed back with ReplaceRoot.
                        if (!readDone[currMinElement.ReaderIndex])
                        {
                            readers[currMinElement.ReaderIndex].ReadObject(currMinElement.Value);
                            readCurrentIndex[currMinElement.ReaderIndex] = readers[currMinElement.ReaderIndex].CurrentIndex;
                            // Only this reader advanced, so only its flags change; allReadReady
                            // can only turn false here, and when this reader becomes done every
                            // reader's done flag is recomputed to decide whether the merge can
                            // finish.
                            readReady[currMinElement.ReaderIndex] = readAvailableIndexLocal[currMinElement.ReaderIndex] >= readCurrentIndex[currMinElement.ReaderIndex] || readEofLocal[currMinElement.ReaderIndex];
                            readDone[currMinElement.ReaderIndex] = readAvailableIndexLocal[currMinElement.ReaderIndex] < readCurrentIndex[currMinElement.ReaderIndex] && readEofLocal[currMinElement.ReaderIndex];

                            allReadReady = allReadReady && readReady[currMinElement.ReaderIndex];

                            if (readDone[currMinElement.ReaderIndex])
                            {
                                allReadDone = true;
                                for (int j = 0; j < readers.Count; j++)
                                {
                                    readDone[j] = readAvailableIndexLocal[j] < readCurrentIndex[j] && readEofLocal[j];
                                    allReadDone = allReadDone && readDone[j];
                                }
                            }

                            // Trace with reader 0 = [1,3] and reader 1 = [1,2]: the first run
                            // makes reader 0's 1 current, with heap {1, 3}. Reader 1's 1 is merged
                            // in and it refills with 2, now done. 2 differs, so the merged 1 is
                            // written, 2 becomes current and reader 1's element is removed. 3
                            // causes 2 to be written and is removed too. The final branch then
                            // writes 3 and flushes.
                            mergeHeap.ReplaceRoot(currMinElement);

                        }
                        else
                        {
                            mergeHeap.RemoveMin();
                        }
                        

                    } while (allReadReady && writerReady);
                }

            }
            catch (Exception ex)
            {
                // An exception from reading, comparing, merging or writing ends this run and goes
                // to mergeCompleteCallback; isWorking stays true, so later callbacks queue no new
                // run.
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
                // A writer error is reported at once, without taking the lock, and its available
                // index is not recorded.
                if (index.Error != null)
                {
                    mergeCompleteCallback(this, index.Error, state);
                    return;
                }

                lock (lockObject)
                {
                    writeAvailableIndex = index.AvailableEndIndex;

                    // FlushComplete ends the merge with a null exception and returns before any
                    // work is queued; the callback runs while lockObject is held.
                    if (index.FlushComplete)
                    {
                        mergeCompleteCallback(this, null, state);
                        return;
                    }

                    // A run is queued only when none is active; an active run sees the new index
                    // at its next snapshot.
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
        private void ReadIndexAvailableCallBackMethod(IBufferedWindowReader<T> reader, IBufferedWindowReaderIndex index)
        {
            try
            {
                // A reader error ends the merge through the callback before any index or EOF flag
                // is recorded.
                if (index.Error != null)
                {
                    mergeCompleteCallback(this, index.Error, state);
                    return;
                }
                lock (lockObject)
                {
                    // A State that is not an Int32 fails this cast, and the exception is reported
                    // through the catch below.
                    Int32 i = (Int32)reader.State;
                    readAvailableIndex[i] = index.AvailableEndIndex;

                    // Recording EOF together with the end index lets MergeContents tell a reader
                    // that is merely behind from one that is finished.
                    this.readEof[i] = index.EOF;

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
