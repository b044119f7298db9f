/*
 * Tests the hierarchical mergers. With no pause level, five chunks reach one final reader,
 * compressed or not. A pause level of 1 hands back that level's merged readers, including a lone
 * leftover chunk, until UnPause lets the merge finish. The serial merger passes a single chunk
 * through unmerged. Merge collects every callback in a blocking collection, so each test takes
 * results in order with a timeout and a null-error check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Example;
using Xunit;

namespace Microsoft.Speech.Tools.AppDev.Tests
{
    public class HierarchicalMergerTests
    {
        static int[][] Chunks(int count)
        {
            // Chunk c holds 20 + c multiples of c + 1: chunk 0 is 0 to 19 and chunk 1 is 0, 2, …
            // 40. Values therefore repeat across chunks and merge to counts above 1.
            return Enumerable.Range(0, count).Select(c => Enumerable.Range(0, 20 + c).Select(i => i * (c + 1)).ToArray()).ToArray();
        }

        /// <summary>
        /// Adds each chunk to a new merger and returns it with a function that waits for its next callback.
        /// </summary>
        static HierarchicalBufferedWindowMerger<CountRecord> Merge(int[][] chunks, int pauseAtLevel, bool compressed,
            out Func<HierarchicalBufferedWindowMerger<CountRecord>.MergeCompleteEventArgs> next)
        {
            var results = new System.Collections.Concurrent.BlockingCollection<HierarchicalBufferedWindowMerger<CountRecord>.MergeCompleteEventArgs>();
            var merger = new HierarchicalBufferedWindowMerger<CountRecord>(new CountRecordComparer(), () => new CountRecord(),
                (m, e) => results.Add(e), Support.SmallChunks(), new FileStreamFactory(Support.TempFolder()), pauseAtLevel, "test", null, Support.Log);
            merger.IsOutputStreamCompressed = compressed;
            for (int i = 0; i < chunks.Length; i++)
            {
                // The last Add carries the flag that no more chunks follow.
                merger.Add(Support.Reader(chunks[i]), i == chunks.Length - 1);
            }
            next = () =>
            {
                HierarchicalBufferedWindowMerger<CountRecord>.MergeCompleteEventArgs result;
                Assert.True(results.TryTake(out result, Support.Timeout), "timed out");
                Assert.Null(result.Error);
                return result;
            };
            return merger;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void MergesEveryChunkIntoTheFinalReader(bool compressed)
        {
            int[][] chunks = Chunks(5);
            Func<HierarchicalBufferedWindowMerger<CountRecord>.MergeCompleteEventArgs> next;
            Merge(chunks, 0, compressed, out next);
            var result = next();
            Assert.NotNull(result.FinalMergedChunkStreamName);
            Assert.Equal(Support.Merged(chunks), Support.ReadAll(result.FinalMergedChunkReader));
        }

        [Fact]
        public void PausesAtALevelWithThePausedReaders()
        {
            int[][] chunks = Chunks(4);
            Func<HierarchicalBufferedWindowMerger<CountRecord>.MergeCompleteEventArgs> next;
            Merge(chunks, 1, false, out next);
            // Paused readers come in no fixed order, so each is flattened to a string and the
            // strings are sorted.
            var paused = next().PausedReaders.Select(r => string.Join(",", Support.ReadAll(r))).OrderBy(r => r);
            // At level 1 the four chunks pair off as 0 with 1 and 2 with 3.
            var expected = new[] { Support.Merged(chunks[0], chunks[1]), Support.Merged(chunks[2], chunks[3]) }.Select(r => string.Join(",", r)).OrderBy(r => r);
            Assert.Equal(expected, paused);
        }

        [Fact]
        public void UnPauseWithALoneChunkReachesTheFinalReader()
        {
            int[][] chunks = Chunks(5);
            Func<HierarchicalBufferedWindowMerger<CountRecord>.MergeCompleteEventArgs> next;
            HierarchicalBufferedWindowMerger<CountRecord> merger = Merge(chunks, 1, false, out next);
            // Five chunks at level 1 leave two merged pairs and one lone chunk: three paused
            // readers.
            Assert.Equal(3, next().PausedReaders.Count);
            merger.UnPause();
            // After UnPause the next callback carries the final reader holding all five chunks.
            Assert.Equal(Support.Merged(chunks), Support.ReadAll(next().FinalMergedChunkReader));
        }

        [Fact]
        public void SerialMergerHandsALoneChunkToTheCallbackAsPaused()
        {
            HierarchicalBufferedWindowMergerSerial<CountRecord>.MergeCompleteEventArgs result = null;
            // The callback runs before Add returns, so result is read below without waiting.
            var merger = new HierarchicalBufferedWindowMergerSerial<CountRecord>(new CountRecordComparer(), () => new CountRecord(),
                (m, e) => result = e, null, 1, null, "state", Support.Log);
            var chunk = new BufferedWindowReaderSerial<CountRecord>(new MemoryStream(Support.Bytes(new[] { 1, 2 })), Support.SmallChunks(), 8, Support.Log);
            merger.Add(chunk, true);
            // The lone chunk comes back as the very same reader object.
            Assert.Same(chunk, result.PausedReaders.Single());
            Assert.Equal("state", result.State);
        }
    }
}
