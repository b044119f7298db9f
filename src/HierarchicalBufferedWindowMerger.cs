using System;
using System.Threading;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Speech.Tools.AppDev
{
    /// <summary>
    /// Accepts chunks for merging in successive calls to Add(). Merges all chunks in pairs hierarchically into a single chunk.
    /// </summary>
    public class HierarchicalBufferedWindowMerger<T> where T : IStreamable, IMergeable<T>
    {
        public class MergeCompleteEventArgs
        {
            public MergeCompleteEventArgs(IBufferedWindowReader<T> finalMergedChunk,
                string finalMergedChunkStreamName, List<string> tmpStreamNames, object state)
            {
                FinalMergedChunkReader = finalMergedChunk;
                FinalMergedChunkStreamName = finalMergedChunkStreamName;
                TmpStreamNames = tmpStreamNames;
                State = state;
            }

            public MergeCompleteEventArgs(List<IBufferedWindowReader<T>> pausedReaders, List<string> tmpStreamNames, object state)
            {
                PausedReaders = pausedReaders;
                TmpStreamNames = tmpStreamNames;
                State = state;
            }

            public MergeCompleteEventArgs(Exception error)
            {
                Error = error;
            }

            public IBufferedWindowReader<T> FinalMergedChunkReader { get; private set; }

            public string FinalMergedChunkStreamName { get; private set; }

            public List<string> TmpStreamNames { get; private set; }

            public Exception Error { get; private set; }

            public object State { get; private set; }

            public List<IBufferedWindowReader<T>> PausedReaders { get; private set; }
        }

        /// <summary>
        /// Per-level state: at most one chunk waiting for a partner, the number of merges started
        /// at this level and not yet moved up, and whether the level will receive no more input.
        /// </summary>
        private class MergeLevel
        {
            public MergeLevel(Int32 level)
            {
                Level = level;
                DoneAdding = false;
                PendingCount = 0;
                ChunkToMerge = null;
            }
            public Int32 Level { get; set; }
            public Boolean DoneAdding { get; set; }
            public Int32 PendingCount { get; set; }
            public IBufferedWindowReader<T> ChunkToMerge { get; set; }
        }

        private class SubMergeState
        {
            public SubMergeState(Int32 level, string mergedStreamName)
            {
                Level = level;
                MergedStreamName = mergedStreamName;
            }

            public Int32 Level { get; set; }
            public string MergedStreamName { get; set; }
        }
        
        // Accessed directly using lock(lockObject)
        private Object lockObject = new object();
        private Func<T> getTmpObjInstance;
        private IComparer<T> comparer;
        private List<MergeLevel> mergeLevelList = new List<MergeLevel>();
        private object state;
        private Action<HierarchicalBufferedWindowMerger<T>, MergeCompleteEventArgs> mergeCompleteCallback;

        // used as unique temp stream infix for creating the new stream. Assumes that the application names the merger appropriately.
        // N-gram counts names this as "NGramCounts_<ngram_order>"
        private string tmpStreamNameKey;
        private IStreamFactory streamFactory;
        private Int32 tmpStreamNameIndex;
        private List<string> tmpStreamNames = new List<string>();
        private int objectSize;
        private Boolean level0DoneAdding = false;
        private Int32 mergesInitiated;
        private Int32 mergesCompleted;
        private int pauseAtLevel;
        private List<IBufferedWindowReader<T>> pausedReaders = new List<IBufferedWindowReader<T>>();
        private IMemoryAllocator<Byte> memoryAllocator;
        private IAppDevToolsLog logger;
        private IBufferedWindowReader<T> finalPausedReader;

        public HierarchicalBufferedWindowMerger(IComparer<T> comparer, Func<T> getTmpObjInstance, Action<HierarchicalBufferedWindowMerger<T>, MergeCompleteEventArgs> mergeCompleteCallback, IMemoryAllocator<Byte> memoryAllocator, IStreamFactory streamFactory, int pauseAtLevel, string tmpStreamNameKey, Object state, IAppDevToolsLog logger)
        {
            if (comparer == null)
                throw new ArgumentException("comparer is null");
            if (getTmpObjInstance == null)
                throw new Exception("tmoObjectFactory is null");
            if (mergeCompleteCallback == null)
                throw new ArgumentException("mergeCompleteCallback is null");
            if ( memoryAllocator == null )
				throw new ArgumentException("memoryAllocator == null");
            if( logger == null )
                throw new ArgumentException( "logger cannot be null" );
            if (streamFactory == null)
                throw new ArgumentException("streamFactory is null");
            this.memoryAllocator = memoryAllocator;
            this.logger = logger;
            // Null becomes an empty infix, giving names such as "<guid>__3".
            this.tmpStreamNameKey = tmpStreamNameKey == null ? String.Empty : tmpStreamNameKey;
            this.comparer = comparer;
            this.mergeCompleteCallback = mergeCompleteCallback;
            this.getTmpObjInstance = getTmpObjInstance;
            this.streamFactory = streamFactory;
            // Object size comes from a sample instance, so every record must serialize to the same
            // length.
            this.objectSize = this.getTmpObjInstance().ObjectSize;
            this.state = state;
            this.pauseAtLevel = pauseAtLevel;
        }

        public Boolean IsOutputStreamCompressed { get; set; }

        /// <summary>
        /// Moves every chunk held at the pause level into the next level as if its merge had just
        /// finished, then clears the pause; throws when no pause is set.
        /// </summary>
        public void UnPause()
        {
            lock(lockObject)
            {
                if (this.pauseAtLevel == 0)
                {
                    throw new ToolsException("this.pauseAtLevel == 0");
                }
                // If there are no paused readers then its a non-issue; just set this.pauseAtLevel = 0
                foreach (var pausedReader in this.pausedReaders)
                {
                    // AddToNextLevel decrements PendingCount once per paused reader; a lone chunk
                    // was counted when it was paused, like each merge at that level.
                    this.AddToNextLevel(pausedReader, this.pauseAtLevel-1);
                }
                this.pauseAtLevel = 0; // mark it as unpaused
                // no need to call mergeCompleteCallback
                // as this can wait till all source objects are moved to next level; AddToNextLevel does this in lock
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="chunkToMerge">ChunkToMerge</param>
        /// <param name="doneAdding">Signifies that the chunk being added is the final chunk to be added at the level being worked on. 
        /// doneAdding must be signified with a null chunk (for the first-level adding, if done adding is true, chunk can be non-null)</param>
        public void Add(IBufferedWindowReader<T> chunkToMerge, bool doneAdding)
        {
            if (level0DoneAdding)
            {
                throw new ToolsException("Add called after doneAdding = true");
            }
            // Recorded before the work starts, so a second doneAdding call is refused even if this
            // one fails.
            level0DoneAdding = doneAdding;
            Add(0, chunkToMerge, doneAdding);
        }

        public string GetTempStreamName()
        {
            // No need to lock this, calls are already serialized.
            var ret = string.Format("{0}_{1}_{2}", Guid.NewGuid().ToString("N"), tmpStreamNameKey, tmpStreamNameIndex);
            tmpStreamNameIndex++;
            return ret;
        }

        private void Add(Int32 level, IBufferedWindowReader<T> chunkToMerge, bool doneAdding)
        {
            try
            {
                lock (lockObject)
                {
                    // Levels are created one at a time, so a chunk may only go to an existing
                    // level or the next new one.
                    if (level > mergeLevelList.Count)
                    {
                        throw new ToolsException("level > mergeLevelList.Count");
                    }
                    MergeLevel currentMergeLevel;
                    if( level == mergeLevelList.Count ) // new level, create the mergelevel
                    {
                        // A done signal arriving at a level that does not yet exist means the
                        // chunk is the single result of all merging.
                        if( doneAdding ) // edgecase
                        {
                            // Merged outputs carry their temp stream name in State; a null State
                            // means the chunk never went through a merge.
                            var arrayName = (string) chunkToMerge.State;
                            // this clearly indicates an edge case
                            if (arrayName == null)
                            {
                                // HM - merge without spin-off
                                logger.LogMessage("This must be an edge case where there's just one chunk and it's the ngramcountsarrayreader ; not expecting this in production");
                                // in which case (special case where there's exactly one ngram file
                                if (level + 1 == pauseAtLevel) // HM
                                {
					logger.LogMessage("Adding ngram to PausedReaders (Edge case) " + DateTime.Now.ToString());
                                    pausedReaders.Add(chunkToMerge);
                                    MergeCompleteEventArgs eArgs1 = new MergeCompleteEventArgs(pausedReaders, tmpStreamNames, state);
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
                                MergeCompleteEventArgs eArgs1 = new MergeCompleteEventArgs(chunkToMerge, arrayName, tmpStreamNames, state);
                                // Raise the merge completed event
					logger.LogMessage("Done merging all levels. Final level:" + level.ToString() + " " + DateTime.Now.ToString());
                                this.mergeCompleteCallback(this, eArgs1);
                            }
                            return;
                        }
                        currentMergeLevel = new MergeLevel(level);
                        mergeLevelList.Add(currentMergeLevel);
                    }
                    else
                    {
                        currentMergeLevel = mergeLevelList[level];
                    }
                    if (currentMergeLevel.DoneAdding)
                    {
                        throw new ToolsException("Something went wrong: currentMergeLevel.DoneAdding");
                    }
                    currentMergeLevel.DoneAdding = doneAdding;
                    // A waiting chunk pairs with this one: both are merged into a new temp stream
                    // and the level gains one pending merge.
                    if (currentMergeLevel.ChunkToMerge != null)
                    {
                        var mergedStreamName = GetTempStreamName();
                        this.tmpStreamNames.Add(mergedStreamName);
                        // CreateNew makes the call fail rather than overwrite an existing stream
                        // with the same name.
                        Stream opStream = streamFactory.GetStream(mergedStreamName, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, true, 0);
                        if (this.IsOutputStreamCompressed)
                        {
                            opStream = new System.IO.Compression.GZipStream(new BufferedWindowWriteOnlyStream(opStream, this.memoryAllocator, logger), System.IO.Compression.CompressionMode.Compress);
                        }
                        var writer = new BufferedWindowWriter<T>(opStream, this.memoryAllocator, this.objectSize, logger);
                        writer.State = mergedStreamName;
                        logger.LogMessage("Queueing sorted ngram arrays for merging level:" + level.ToString() + " " + DateTime.Now.ToString());
                        var merger = new BufferedWindowMerger<T>(currentMergeLevel.ChunkToMerge, chunkToMerge, writer, comparer, getTmpObjInstance(), getTmpObjInstance());
                        // Cleared before starting so the next arriving chunk waits for a new
                        // partner.
                        currentMergeLevel.ChunkToMerge = null;
                        currentMergeLevel.PendingCount++;
                        var state = new SubMergeState(level, mergedStreamName);
                        merger.StartMerging(SubMergerCallback, state);
                        this.mergesInitiated++;
                    }
                    else if (!doneAdding) // chunk is non-null, level is not done adding; and the level does not have any pending merges
                    {
                        currentMergeLevel.ChunkToMerge = chunkToMerge;
                    }
                    else if (level+1 == pauseAtLevel)  // HM - if level is done adding then its a lone chunk @ this level; so chunkToMerge is the final chunk
                    {
                        // Complete only once every pending merge at this level has already
                        // delivered its output; otherwise the chunk waits for the last sub-merge
                        // callback.
                        if (currentMergeLevel.PendingCount == pausedReaders.Count)
                        {
                            logger.LogMessage("Adding ngram to PausedReaders (loner case) " + DateTime.Now.ToString());
                            pausedReaders.Add(chunkToMerge);
                            currentMergeLevel.PendingCount++;
                            MergeCompleteEventArgs eArgs1 = new MergeCompleteEventArgs(pausedReaders, tmpStreamNames, state);
                            // Raise the merge completed event
                            logger.LogMessage("Hierarchical merge callback at paused level." + DateTime.Now.ToString());
                            this.mergeCompleteCallback(this, eArgs1);
                        }
                        else // waiting for the last submerge callback to fire
                        {
                            this.finalPausedReader = chunkToMerge;
                        }
                    }
                    else if (currentMergeLevel.PendingCount > 0)
                    {
                        // null chunk or chunk is done adding at the block and there *are* pending merges
                        Add(level + 1, chunkToMerge, false);
                    }
                    else
                    {
                        // since the level is drained (pendingcount = 0); we are capable of raising doneAdding for the next level
                        Add(level + 1, chunkToMerge, true);
                    }
                }
            }
            catch (Exception ex)
            {
                ReportException(ex);
            }

        }

        /// <summary>
        /// Runs when one pairwise merge finishes; it reopens the merged output for reading and
        /// passes it up or into the paused set.
        /// </summary>
        private void SubMergerCallback(BufferedWindowMerger<T> source, Exception ex, object state)
        {
            // Updated outside the lock.
            this.mergesCompleted++;
            if (ex != null)
            {
                ReportException(ex);
                return;
            }
            try
            {
                // After computation is done, the input sources are garbage collected.
                // We have no reference to them. Instead look it up from the output
                // writer to find which chunks were merged to generate the output.
                // Close the output writer that was created for this merge operation.
                // Create a reader for the chunk that was output for this merge operation.
                SubMergeState subMergeState = (SubMergeState)state;

                int retryCnt = 0;
                Stream tmpStream = null;
                // Same five-attempt, five-second backoff as the file factory, logging each
                // failure.
                while (tmpStream == null && retryCnt < 5)
                {
                    retryCnt++;
                    try
                    {
                        tmpStream = streamFactory.GetStream(subMergeState.MergedStreamName, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, true, 0);
                    }
                    catch (Exception ex1)
                    {
                        this.logger.LogMessage(string.Format("Attempt {0}: We hit error trying to read {1}. Sleeping and trying again: {2}", retryCnt, subMergeState.MergedStreamName, ex1.ToString()), LogSeverity.Error);
                        // Back off and retry
                        Thread.Sleep(5000);
                    }
                }
                if (tmpStream == null)
                    throw new ToolsException("Couldn't open file " + subMergeState.MergedStreamName);

                // Must match the compression used when the output was written in Add.
                if (this.IsOutputStreamCompressed)
                {
                    tmpStream = new System.IO.Compression.GZipStream(new BufferedWindowReadOnlyStream(tmpStream, this.memoryAllocator, logger), System.IO.Compression.CompressionMode.Decompress);
                }

                BufferedWindowReader<T> mergedSourceChunkReader = new BufferedWindowReader<T>(tmpStream, this.memoryAllocator, this.objectSize, logger);

                mergedSourceChunkReader.State = subMergeState.MergedStreamName;

                lock (lockObject)
                {
                    if (subMergeState.Level + 1 == this.pauseAtLevel)
                    {
                        MergeLevel currMergeLevel = mergeLevelList[subMergeState.Level];
                        // When all merges at this level are complete, and all chunks have been propogated as pausedReaders
                        // (we can be sure all chunks have become pausedReaders when level.DoneAdding && level1.PendingCount == 0)
		        logger.LogMessage("Adding merged ngram to PausedReaders " + DateTime.Now.ToString());
                        pausedReaders.Add(mergedSourceChunkReader);
                        // The pause is complete when the level is done and every merge started at
                        // it has produced a paused reader.
                        if (currMergeLevel.DoneAdding && currMergeLevel.PendingCount == pausedReaders.Count)
                        {
                            // A loner chunk that arrived before the last merge finished is added
                            // now so the callback sees every chunk.
                            if (this.finalPausedReader != null)
                            {
                                logger.LogMessage("Adding finalPausedReader to PausedReaders " + DateTime.Now.ToString());
                                pausedReaders.Add(this.finalPausedReader);
                                currMergeLevel.PendingCount++;
                                this.finalPausedReader = null;
                            }
                            MergeCompleteEventArgs eArgs1 = new MergeCompleteEventArgs(pausedReaders, tmpStreamNames, this.state);
                            logger.LogMessage("Hierarchical merge callback (SubMergerCallback) at paused level ." + DateTime.Now.ToString());
                            this.mergeCompleteCallback(this, eArgs1);
                        }
                    }
                    else
                    {
                        logger.LogMessage("Adding merged ngram to HierMerge level: " + (subMergeState.Level + 1).ToString() + " " + DateTime.Now.ToString());
                        this.AddToNextLevel(mergedSourceChunkReader, subMergeState.Level);
                    }
                }

            }
            catch (Exception exi)
            {
                ReportException(exi);
            }

        }

        /// <summary>
        /// Moves one finished merge result from currentLevel to the next level, signalling done
        /// there when this level is done and has no merges left.
        /// </summary>
        private void AddToNextLevel(IBufferedWindowReader<T> chunkToMerge, int currentLevel)
        {
            try
            {
                lock (lockObject)
                {
                    MergeLevel currentMergeLevel = mergeLevelList[currentLevel];
                    currentMergeLevel.PendingCount--;
                    if (currentMergeLevel.PendingCount < 0)
                    {
                        throw new ToolsException("Something went wrong: currentMergeLevel.PendingCount < 0");
                    }
                    if (currentMergeLevel.DoneAdding && currentMergeLevel.ChunkToMerge != null)
                    {
                        throw new ToolsException("Something went wrong: currentMergeLevel.DoneAdding && currentMergeLevel.ChunkToMerge != null");
                    }
                    Boolean doneAdding = currentMergeLevel.DoneAdding && currentMergeLevel.PendingCount == 0;
                    this.Add(currentMergeLevel.Level + 1, chunkToMerge, doneAdding);
                }
            }
            catch (Exception ex)
            {
                ReportException(ex);
            }
        }

        /// <summary>
        /// All failures end up here and are passed to the callback as an Error event instead of
        /// propagating to the caller.
        /// </summary>
        private void ReportException(Exception ex)
        {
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
