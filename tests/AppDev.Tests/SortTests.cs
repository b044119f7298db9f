/*
 * Tests in-memory sorting and the heap. QuickSortAndMakeUnique must order the records and merge
 * equal values, trimming the chunk's stream to the merged records. Heap must give ascending minima
 * after a root replacement and throw when asked to remove from empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Example;
using Xunit;

namespace Microsoft.Speech.Tools.AppDev.Tests
{
    public class SortTests
    {
        [Fact]
        public void QuickSortAndMakeUniqueSortsAndMergesEqualRecords()
        {
            // 16 keys with repeats leave 11 distinct values; 3 and 9 occur three times each and 7
            // twice.
            int[] keys = { 9, 3, 7, 3, 1, 9, 9, 4, 0, 7, 12, 5, 3, 8, 2, 11 };
            MemoryChunk<byte> chunk = new MemoryManager<byte>(1, 1, 1, Support.Log).GetAllocator(4096, false, false).GetChunk();
            StreamableArray<CountRecord> array = new StreamableArray<CountRecord>(chunk, 8);
            foreach (int key in keys)
            {
                array.Add(new CountRecord(key, 1));
            }
            Exception error = new Exception("not called");
            array.QuickSortAndMakeUnique((sorted, ex, state) => error = ex, () => new CountRecord(), new CountRecordComparer(), null);

            Assert.Null(error);
            List<string> expected = Support.Merged(keys);
            Assert.Equal(expected.Count, array.Count);
            // 11 merged records take 88 bytes, not the 128 of the 16 records added.
            Assert.Equal(expected.Count * 8, chunk.StreamOnBuffer.Length);
            Assert.Equal(expected, Enumerable.Range(0, array.Count).Select(i => array.ReadObject(i, new CountRecord())).Select(r => r.Value + ":" + r.Count));
        }

        [Fact]
        public void HeapGivesAscendingOrderAndRefusesRemovingFromEmpty()
        {
            Heap<int> heap = new Heap<int>(new[] { 2, 4, 6, 8, 10, 12 }, 6);
            // Replacing the minimum 2 with 9 makes 4 the new minimum, so 2 never comes out.
            heap.ReplaceRoot(9);
            List<int> order = new List<int>();
            while (heap.Count > 0)
            {
                order.Add(heap.Min);
                heap.RemoveMin();
            }
            Assert.Equal(new[] { 4, 6, 8, 9, 10, 12 }, order);
            Assert.Throws<ToolsException>(() => heap.RemoveMin());
        }
    }
}
