using System;
using System.Collections.Generic;
using System.Linq;


namespace Microsoft.Speech.Tools.AppDev
{
    /// <summary>
    /// Class BufferedWindowMerger facilitates N way merge of reader objects to a writer object.
    /// </summary>
    /// <typeparam name="T">T should be of type Stremable and Mergeable</typeparam>
    public class BufferedWindowNwayMergerSerial<T>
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
                // Ties on the value are broken by reader index, so no two elements compare equal
                // and a SortedSet keeps all of them.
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
        List<IBufferedWindowReaderSerial<T>> readers = null;

        /// <summary>
        /// Buffered Window Writer
        /// </summary>
        BufferedWindowWriterSerial<T> writer = null;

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
        private Action<BufferedWindowNwayMergerSerial<T>, Exception, object> mergeCompleteCallback;

        /// <summary>
        /// Merge complete callback state
        /// </summary>
        private object state = null;

        /// <summary>
        /// With no lock here, this flag only stops re-entry: a callback raised from inside
        /// MergeContents returns without merging again.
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
        /// Initializes a new instance of the <see cref="BufferedWindowNwayMergerSerial{T}" /> class.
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
        public BufferedWindowNwayMergerSerial(List<IBufferedWindowReaderSerial<T>> readers,
            BufferedWindowWriterSerial<T> writer,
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

            this.meetsFinalMergeCriteria = meetsFinalMergeCriterial;
            this.readers = readers;
            this.writer = writer;

            this.comparer = comparer;
            this.getTmpObjInstance = getTmpObjInstance;
            this.logger = logger;
            this.readAvailableIndex = new long[readers.Count];
            this.readEof = new bool[readers.Count];

            for (int i = 0; i < readers.Count; i++)
            {
                readAvailableIndex[i] = -1;
                readEof[i] = false;
            }
        }

        /// <summary>
        /// Disposes every reader and then the writer; the merger owns all of them once built.
        /// </summary>
        public void Dispose()
        {
            foreach (var reader in readers)
            {
                reader.Dispose();
            }

            writer.Dispose();
            
        }

        /// <summary>
        /// Gets the total merged count.
        /// </summary>
        /// <value>The total merged count.</value>
        public long TotalMergedCount
        {
            get
            {
                return totalMergedCount;
            }
            // The setter ignores its value, so the assignment when the flush completes has no
            // effect and the count stays the number of records written.
            set
            {

            }
        }

        /// <summary>
        /// Starts the merging.
        /// </summary>
        /// <param name="mergeCompleteCallback">The action to invoke once merge is complete.</param>
        /// <param name="state">state to be passed on to mergeCompleteCallback</param>
        /// <exception cref="System.ArgumentException">mergeCompleteCallback is null</exception>
        public void StartMerging(Action<BufferedWindowNwayMergerSerial<T>, Exception, object> mergeCompleteCallback, object state)
        {
            if (mergeCompleteCallback == null)
            {
                throw new ArgumentException("mergeCompleteCallback is null");
            }

            this.mergeCompleteCallback = mergeCompleteCallback;
            this.state = state;

            for (int i = 0; i < readers.Count; i++)
            {
                readers[i].State = i;
                // Buffering may call back at once on this thread and start merging, so the
                // completion callback must be set before this loop.
                readers[i].StartBuffering(ReadIndexAvailableCallBackMethod);
            }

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

                    // No lock is taken: readers, writer and this merger all run on the calling
                    // thread.
                    for (int i = 0; i < readers.Count; i++)
                    {
                        readCurrentIndex[i] = readers[i].CurrentIndex;
                        readAvailableIndexLocal[i] = readAvailableIndex[i];
                        readEofLocal[i] = readEof[i];

                        // Ready means the next position is buffered or the reader hit EOF; done
                        // means buffered data is used up and EOF was reported.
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
                        logger.LogMessage(string.Format("NwayMerger is not working; allReadReady({0}), writeReady({1}) {2}",
                            allReadReady, writerReady, DateTime.Now), LogSeverity.Warning);

                        // Clearing the flag lets the next index callback from a reader or the
                        // writer run the merge on the same thread.
                        isWorking = false;
                        return;
                    }


                    do
                    {

                        //if all readers reached eof, we are done
                        if (allReadDone && (mergeHeap == null || mergeHeap.Count == 0))
                        {
                            // On the first pass nothing has been read, so with all readers empty
                            // from the start only CompleteWrite is called.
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

                            // CompleteWrite replaces the asynchronous flush; completion is
                            // reported through the writer's FlushComplete callback.
                            writer.CompleteWrite();
                            return;
                        }



                        // first time we have to fill the merge heap and set the first value
                        if (firstTime)
                        {
                            SortedSet<MergeElement> mergeSet = new SortedSet<MergeElement>();
                            logger.LogMessage(String.Format("Starting {0}-way merge", readers.Count), LogSeverity.Warning);
                            // looping over the streams
                            for (int i = 0; i < readers.Count; i++)
                            {
                                // create a tempObj to store the ngram read from the stream
                                T tmpObj = getTmpObjInstance();
                                if (!readDone[i])
                                {
                                    readers[i].ReadObject(tmpObj);
                                    readCurrentIndex[i] = readers[i].CurrentIndex;
                                    // add the value read, together with the index of its reader, to the sorted set
                                    mergeSet.Add(new MergeElement(tmpObj, i, comparer));
                                }
                            }

                            currentElement = mergeSet.Min;
                            mergeSet.Remove(currentElement);

                            // The reader that supplied the minimum is checked again, since it must
                            // give its next value to keep one entry per live reader in the heap.
                            readDone[currentElement.ReaderIndex] = readAvailableIndexLocal[currentElement.ReaderIndex] < readCurrentIndex[currentElement.ReaderIndex] && readEofLocal[currentElement.ReaderIndex];

                            if(!readDone[currentElement.ReaderIndex])
                            {
                                if (readAvailableIndexLocal[currentElement.ReaderIndex] < readCurrentIndex[currentElement.ReaderIndex])
                                {
                                    // A reader whose buffer ran out with EOF unset here cannot be
                                    // read further in this pass, so the setup stops with an
                                    // exception.
                                    throw new ToolsException("Edge case where reader buffered just one value is not handled - don't think this can possibly happen in production");
                                    
                                }

                                T tmpObj = getTmpObjInstance();
                                readers[currentElement.ReaderIndex].ReadObject(tmpObj);
                                mergeSet.Add(new MergeElement(tmpObj, currentElement.ReaderIndex, comparer));
                            }

                            MergeElement[] mergeSetArray = new MergeElement[mergeSet.Count];
                            mergeSet.CopyTo(mergeSetArray);
                            // The heap is built from the set in ascending order and holds at most
                            // one element per reader that is not done.
                            mergeHeap = new Heap<MergeElement>(mergeSetArray, mergeSetArray.Length);
                            firstTime = false;


                            // Setup leaves the inner loop so readiness is recomputed from fresh
                            // reader state before merging starts.
                            break;
                        }
                        MergeElement currMinElement = mergeHeap.Min;

                        // Equal keys from any reader fold into currentElement, so each distinct
                        // key is written once with combined data.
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

                            // A write may raise the writer callback here, which updates
                            // writeAvailableIndex before this check reads it.
                            currentWriteIndex = writer.CurrentIndex;
                            writerReady = writeAvailableIndex >= currentWriteIndex;



                            // here the smallest element of the heap is going to replace the currentElement.
                            currMinElement.Value.CopyTo(currentElement.Value);
                        }
                        if (!readDone[currMinElement.ReaderIndex])
                        {
                            // The heap element's instance is reused for the reader's next value,
                            // and ReplaceRoot then moves it to its sorted place.
                            readers[currMinElement.ReaderIndex].ReadObject(currMinElement.Value);
                            readCurrentIndex[currMinElement.ReaderIndex] = readers[currMinElement.ReaderIndex].CurrentIndex;
                            readReady[currMinElement.ReaderIndex] = readAvailableIndexLocal[currMinElement.ReaderIndex] >= readCurrentIndex[currMinElement.ReaderIndex] || readEofLocal[currMinElement.ReaderIndex];
                            readDone[currMinElement.ReaderIndex] = readAvailableIndexLocal[currMinElement.ReaderIndex] < readCurrentIndex[currMinElement.ReaderIndex] && readEofLocal[currMinElement.ReaderIndex];

                            allReadReady = allReadReady && readReady[currMinElement.ReaderIndex];

                            // When this reader finishes, every flag is recomputed so allReadDone
                            // can end the merge once the heap drains.
                            if (readDone[currMinElement.ReaderIndex])
                            {
                                allReadDone = true;
                                for (int j = 0; j < readers.Count; j++)
                                {
                                    readDone[j] = readAvailableIndexLocal[j] < readCurrentIndex[j] && readEofLocal[j];
                                    allReadDone = allReadDone && readDone[j];
                                }
                            }
                            
                            mergeHeap.ReplaceRoot(currMinElement);

                        }
                        else
                        {
                            // A finished reader's element leaves the heap for good, so the heap
                            // only holds readers with data left.
                            mergeHeap.RemoveMin();
                        }


                    } while (allReadReady && writerReady);
                }

            }
            catch (Exception ex)
            {
                mergeCompleteCallback(this, ex, state);
            }
        }

        /// <summary>
        /// Writes the index available call back method.
        /// </summary>
        /// <param name="writer">The writer.</param>
        /// <param name="index">The index.</param>
        private void WriteIndexAvailableCallBackMethod(BufferedWindowWriterSerial<T> writer, IBufferedWindowWriterIndex index)
        {
            try
            {
                if (index.Error != null)
                {
                    mergeCompleteCallback(this, index.Error, state);
                    return;
                }

                writeAvailableIndex = index.AvailableEndIndex;

                if (index.FlushComplete)
                {
                    // The setter discards this value; the count reported stays the number of
                    // records written.
                    TotalMergedCount = index.AvailableEndIndex;
                    // The callback gets the writer's current chunk in place of the caller's state,
                    // so the caller can take the merged output from memory.
                    mergeCompleteCallback(this, null, writer.GetCurrentChunk());
                    return;
                }

                if (!isWorking)
                {
                    isWorking = true;
                    //just call this method directly as we already on the same thread
                    MergeContents(null);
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
        private void ReadIndexAvailableCallBackMethod(IBufferedWindowReaderSerial<T> reader, IBufferedWindowReaderIndex index)
        {
            try
            {
                if (index.Error != null)
                {
                    mergeCompleteCallback(this, index.Error, state);
                    return;
                }

                // State was set to the reader's list position in StartMerging; it picks this
                // reader's slot.
                Int32 i = (Int32)reader.State;
                readAvailableIndex[i] = index.AvailableEndIndex;
                this.readEof[i] = index.EOF;


                if (!isWorking)
                {
                    isWorking = true;
                    //just call this method directly as we already on the same thread
                    MergeContents(null);
                }

            }
            catch (Exception ex)
            {
                mergeCompleteCallback(this, ex, state);
            }
        }
    }
}
