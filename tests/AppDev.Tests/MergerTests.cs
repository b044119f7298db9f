/*
 * Tests the two-way, n-way and serial n-way mergers on runs of (value, 1) records. Outputs must
 * match Support.Merged, so values equal across inputs are joined with summed counts. The tests
 * also check that a filter drops records, that a reader failure reaches the completion callback,
 * and that the serial merger fills a memory chunk it hands back as callback state.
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
    public class MergerTests
    {
        static List<string> MergeTwoFiles(int[] keys1, int[] keys2)
        {
            string folder = Support.TempFolder();
            FileStreamFactory factory = new FileStreamFactory(folder);
            File.WriteAllBytes(Path.Combine(folder, "in1"), Support.Bytes(keys1));
            File.WriteAllBytes(Path.Combine(folder, "in2"), Support.Bytes(keys2));
            // Two readers, a writer, the comparer, and two spare records for the merger to fill.
            BufferedWindowMerger<CountRecord> merger = new BufferedWindowMerger<CountRecord>(
                new BufferedWindowReader<CountRecord>(factory.GetStream("in1", FileMode.Open, FileAccess.Read, FileShare.Read, 4096, true, 0), Support.SmallChunks(), 8, Support.Log),
                new BufferedWindowReader<CountRecord>(factory.GetStream("in2", FileMode.Open, FileAccess.Read, FileShare.Read, 4096, true, 0), Support.SmallChunks(), 8, Support.Log),
                new BufferedWindowWriter<CountRecord>(factory.GetStream("out", FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, true, 0), Support.SmallChunks(), 8, Support.Log),
                new CountRecordComparer(), new CountRecord(), new CountRecord());
            Exception error = null;
            ManualResetEventSlim done = new ManualResetEventSlim();
            // Completion, with any error, comes through the callback; the event lets the test wait
            // for it.
            merger.StartMerging((m, ex, state) => { error = ex; done.Set(); }, null);
            Support.Await(done);
            Assert.Null(error);
            using (Stream output = File.OpenRead(Path.Combine(folder, "out")))
            {
                return Support.Records(output);
            }
        }

        [Fact]
        public void BufferedWindowMergerMergesTwoSortedFiles()
        {
            // Multiples of 6 from 0 to 114 occur in both inputs, so they come out with count 2.
            int[] keys1 = Enumerable.Range(0, 60).Select(i => i * 2).ToArray();
            int[] keys2 = Enumerable.Range(0, 50).Select(i => i * 3).ToArray();
            Assert.Equal(Support.Merged(keys1, keys2), MergeTwoFiles(keys1, keys2));
            // An empty first input still yields the second input's records unchanged.
            Assert.Equal(Support.Merged(keys2), MergeTwoFiles(new int[0], keys2));
        }

        static BufferedWindowNwayMerger<CountRecord> NwayMerger(List<IBufferedWindowReader<CountRecord>> readers, MemoryStream output, Func<CountRecord, bool> filter, out Func<Exception> result)
        {
            BufferedWindowNwayMerger<CountRecord> merger = new BufferedWindowNwayMerger<CountRecord>(readers,
                new BufferedWindowWriter<CountRecord>(output, Support.SmallChunks(), 8, Support.Log),
                () => new CountRecord(), new CountRecordComparer(), filter, Support.Log);
            Exception error = null;
            ManualResetEventSlim done = new ManualResetEventSlim();
            merger.StartMerging((m, ex, state) => { error = ex; done.Set(); }, null);
            // result blocks until completion, so a caller can keep the returned merger and inspect
            // it after waiting.
            result = () => { Support.Await(done); return error; };
            return merger;
        }

        [Fact]
        public void NwayMergerMergesEqualKeysFiltersAndCounts()
        {
            int[][] keyLists =
            {
                Enumerable.Range(0, 40).Select(i => i * 2).ToArray(),
                new int[0],
                Enumerable.Range(0, 30).Select(i => i * 3).ToArray(),
                Enumerable.Range(10, 25).ToArray(),
            };
            MemoryStream output = new MemoryStream();
            Func<Exception> result;
            BufferedWindowNwayMerger<CountRecord> merger = NwayMerger(keyLists.Select(k => (IBufferedWindowReader<CountRecord>)Support.Reader(k)).ToList(), output,
                record => record.Count > 1, out result);

            Assert.Null(result());
            List<string> expected = Support.Merged(keyLists).Where(r => !r.EndsWith(":1")).ToList();
            Assert.Equal(expected, Support.Records(new MemoryStream(output.ToArray())));
            // TotalMergedCount must equal the number of records left after filtering.
            Assert.Equal(expected.Count, merger.TotalMergedCount);
        }

        [Fact]
        public void NwayMergerReportsAReaderError()
        {
            // Five bytes are not a whole record, so the reader fails.
            BufferedWindowReader<CountRecord> broken = new BufferedWindowReader<CountRecord>(new MemoryStream(new byte[5]), Support.SmallChunks(), 8, Support.Log);
            Func<Exception> result;
            // A healthy reader next to the broken one shows that one failing input fails the whole
            // merge.
            NwayMerger(new List<IBufferedWindowReader<CountRecord>> { Support.Reader(new[] { 1, 2 }), broken }, new MemoryStream(), null, out result);
            Assert.IsType<ToolsException>(result());
        }

        [Fact]
        public void NwayMergerSerialMergesSerialReadersIntoTheWritersChunk()
        {
            int[][] keyLists =
            {
                new[] { 1, 4, 5, 9 },
                new[] { 2, 4, 9, 10, 11 },
                new[] { 0, 1, 4 },
            };
            MemoryManagerSerial<byte> manager = new MemoryManagerSerial<byte>(1, 1, 1, Support.Log);
            List<IBufferedWindowReaderSerial<CountRecord>> readers = keyLists
                .Select(k => (IBufferedWindowReaderSerial<CountRecord>)new BufferedWindowReaderSerial<CountRecord>(new MemoryStream(Support.Bytes(k)), manager.GetAllocator(2, false, false), 8, Support.Log))
                .ToList();
            BufferedWindowNwayMergerSerial<CountRecord> merger = new BufferedWindowNwayMergerSerial<CountRecord>(readers,
                new BufferedWindowWriterSerial<CountRecord>(manager.GetAllocator(2, false, false), 8, Support.Log),
                () => new CountRecord(), new CountRecordComparer(), null, Support.Log);
            Exception error = new Exception("not called");
            MemoryChunk<byte> chunk = null;
            // The callback runs before StartMerging returns and passes the output chunk as state;
            // the sentinel exception shows whether it ran.
            merger.StartMerging((m, ex, state) => { error = ex; chunk = (MemoryChunk<byte>)state; }, null);

            Assert.Null(error);
            List<string> expected = Support.Merged(keyLists);
            Assert.Equal(expected.Count, merger.TotalMergedCount);
            // Only the first expected.Count * 8 bytes hold records: the distinct values 0, 1, 2,
            // 4, 5, 9, 10, 11 make 8 records, 64 bytes.
            Assert.Equal(expected, Support.Records(new MemoryStream(chunk.TArray, 0, expected.Count * 8)));

            // Disposing the merger leaves no cleared chunk in the pool for the next user.
            merger.Dispose();
            Assert.NotNull(manager.GetAllocator(2, false, false).GetChunk().TArray);
        }
    }
}
