/*
 * Collects serial chunk readers for a hierarchical merge and reports the outcome through one
 * callback. Each public Add is forwarded at level 0. The case acted on is the final call, whose
 * reader has a null State, while pauseAtLevel is 1: that reader joins the paused list, and the
 * callback receives the list with the caller's state object. Exceptions from that work are logged
 * as fatal and passed to the same callback as an error instead of being thrown. The merger's
 * Dispose releases the paused readers.
 */
using System;
using System.Collections.Generic;

namespace Microsoft.Speech.Tools.AppDev
{
    /// <summary>
    /// Accepts serial chunks for merging in successive calls to Add(). Merges all chunks in pairs hierarchically into a single chunk.
    /// </summary>
    public class HierarchicalBufferedWindowMergerSerial<T> where T : IStreamable, IMergeable<T>
    {
        public class MergeCompleteEventArgs
        {
            public MergeCompleteEventArgs(List<IBufferedWindowReaderSerial<T>> pausedReaders, object state)
            {
                this.PausedReaders = pausedReaders;
                this.State = state;
            }

            public MergeCompleteEventArgs(Exception error)
            {
                this.Error = error;
            }

            /// <summary>
            /// PausedReaders is the merger's own list object, not a copy, so this disposes the same
            /// readers the merger's Dispose does.
            /// </summary>
            public void Dispose()
            {
                if (PausedReaders != null)
                {
                    foreach (var pausedReader in PausedReaders)
                    {
                        pausedReader.Dispose();
                    }
                }
                if (FinalMergedChunkReader != null)
                {
                    FinalMergedChunkReader.Dispose();
                }
            }

            public IBufferedWindowReaderSerial<T> FinalMergedChunkReader { get; private set; }

            public String FinalMergedChunkStreamName { get; private set; }

            public Exception Error { get; private set; }

            public object State { get; private set; }

            public List<IBufferedWindowReaderSerial<T>> PausedReaders { get; private set; }
        }

        private Func<T> getTmpObjInstance;
        private IComparer<T> comparer;
        private object state;
        private Action<HierarchicalBufferedWindowMergerSerial<T>, MergeCompleteEventArgs> mergeCompleteCallback;
        private int objectSize;
        private Boolean level0DoneAdding = false;
        private int pauseAtLevel;
        private List<IBufferedWindowReaderSerial<T>> pausedReaders = new List<IBufferedWindowReaderSerial<T>>();
        private IMemoryAllocator<Byte> memoryAllocator;
        private IAppDevToolsLog logger;

        /// <summary>
        /// getTmpObjInstance is called once here only to read ObjectSize, so it must already work
        /// at construction; a null factory raises a plain Exception, not an ArgumentException.
        /// </summary>
        public HierarchicalBufferedWindowMergerSerial(IComparer<T> comparer, Func<T> getTmpObjInstance, Action<HierarchicalBufferedWindowMergerSerial<T>, MergeCompleteEventArgs> mergeCompleteCallback, IMemoryAllocator<Byte> memoryAllocator, int pauseAtLevel, string tmpStreamNameKey, Object state, IAppDevToolsLog logger)
        {
            if (comparer == null)
                throw new ArgumentException("comparer is null");
            if (getTmpObjInstance == null)
                throw new Exception("tmoObjectFactory is null");
            if (mergeCompleteCallback == null)
                throw new ArgumentException("mergeCompleteCallback is null");
            if( logger == null )
                throw new ArgumentException( "logger cannot be null" );
            this.memoryAllocator = memoryAllocator;
            this.logger = logger;
            this.comparer = comparer;
            this.mergeCompleteCallback = mergeCompleteCallback;
            this.getTmpObjInstance = getTmpObjInstance;
            this.objectSize = this.getTmpObjInstance().ObjectSize;
            this.state = state;
            this.pauseAtLevel = pauseAtLevel;
        }

        public Boolean IsOutputStreamCompressed { get; set; }

        public void Dispose()
        {
            foreach (var pausedReader in pausedReaders)
            {
                pausedReader.Dispose();
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="chunkToMerge">ChunkToMerge</param>
        /// <param name="doneAdding">Signifies that the chunk being added is the final chunk to be added at the level being worked on. 
        /// doneAdding must be signified with a null chunk (for the first-level adding, if done adding is true, chunk can be non-null)</param>
        public void Add(IBufferedWindowReaderSerial<T> chunkToMerge, bool doneAdding)
        {
            // This check runs outside the try, so a call after a final one throws ToolsException
            // to the caller instead of reaching the callback.
            if (level0DoneAdding)
            {
                throw new ToolsException("Add called after doneAdding = true");
            }
            // Stored from every call, so the flag stays false until the first call that passes
            // true; after that, every further call is refused.
            level0DoneAdding = doneAdding;
            Add(0, chunkToMerge, doneAdding);
        }

        private void Add(Int32 level, IBufferedWindowReaderSerial<T> chunkToMerge, bool doneAdding)
        {
            try
            {
                if (doneAdding) // edgecase
                {
                    // State must be a string or null: any other type makes the cast throw, and so
                    // does a null chunk, both ending in ReportException.
                    var arrayName = (string)chunkToMerge.State;
                    // this clearly indicates an edge case
                    if (arrayName == null)
                    {
                        // HM - merge without spin-off
                        logger.LogMessage("This must be an edge case where there's just one chunk and it's the ngramcountsarrayreader ; not expecting this in production");
                        // in which case (special case where there's exactly one ngram file
                        if (level + 1 == pauseAtLevel) // HM
                        {
                            // Reached only when pauseAtLevel is 1, since public Add always passes
                            // level 0 and 0 + 1 == 1; with pauseAtLevel 2, 0 + 1 != 2 and the
                            // NotImplementedException below goes to the callback.
                            logger.LogMessage("Adding ngram to PausedReaders (Edge case) " + DateTime.Now.ToString());
                            pausedReaders.Add(chunkToMerge);
                            // The args hold the live pausedReaders list, so later changes to the
                            // merger's list show through them.
                            MergeCompleteEventArgs eArgs1 = new MergeCompleteEventArgs(pausedReaders, state);
                            // Raise the merge completed event
                            logger.LogMessage("Hierarchical merge callback at paused level." + DateTime.Now.ToString());
                            this.mergeCompleteCallback(this, eArgs1);
                        }
                        else
                        {
                            throw new NotImplementedException("Edge case for Hierarchicalmerge without pause - not implemented");
                        }

                    }
                    else
                    {
                        throw new Exception();
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure inside the try, including the exceptions thrown above, ends here,
                // so this private Add never throws to its caller.
                ReportException(ex);
            }
        }

        private void ReportException(Exception ex)
        {
            // The error is logged before the callback runs, and the error args leave State and
            // PausedReaders null.
            logger.LogMessage(ex.ToString(), LogSeverity.Fatal);
            if (ex != null)
            {
                MergeCompleteEventArgs eArgs2 = new MergeCompleteEventArgs(ex);
                mergeCompleteCallback(this, eArgs2);
                return;
            }
        }
    }
}
