/*
 * Tests chunk sizing, reuse and limits in both memory managers. The enforced allocator throws past
 * its limit, but after a notifier is registered it returns null and calls the notifier on return.
 * The serial manager returns null at its limit.
 */
using System;
using Xunit;

namespace Microsoft.Speech.Tools.AppDev.Tests
{
    public class MemoryManagerTests
    {
        [Fact]
        public void MemoryManagerSizesReusesAndLimitsChunks()
        {
            MemoryManager<byte> manager = new MemoryManager<byte>(1, 1, 1, Support.Log);
            // The largest shared request (2) plus every non-shared one (2): 1 MB over 4 chunks.
            IMemoryAllocator<byte> enforced = manager.GetAllocator(2, false, true);
            manager.GetAllocator(2, true, false);
            manager.GetAllocator(1, true, false);
            MemoryChunk<byte> first = enforced.GetChunk();
            Assert.Equal(262144, first.TArray.Length);
            Assert.NotNull(first.StreamOnBuffer);

            enforced.ReturnChunk(first);
            // A returned chunk is handed out again before a new one is made.
            Assert.Same(first, enforced.GetChunk());
            enforced.GetChunk();
            Assert.Throws<ToolsException>(() => enforced.GetChunk());

            int notified = 0;
            enforced.RegisterChunkReturnedNotifier((allocator, state) => notified += (int)state, 5);
            // Once a notifier is registered, the limit gives null instead of throwing, and the
            // next return calls it with state 5.
            Assert.Null(enforced.GetChunk());
            enforced.ReturnChunk(first);
            Assert.Equal(5, notified);
        }

        [Fact]
        public void MemoryManagerSerialCapsChunksAndReturnsNullAtItsLimit()
        {
            // 8 MB over 2 chunks is capped at the 1 MB maximum: 131072 records of 8 bytes.
            MemoryManagerSerial<long> manager = new MemoryManagerSerial<long>(8, 1, 8, Support.Log);
            IMemoryAllocator<long> allocator = manager.GetAllocator(2, false, true);
            MemoryChunk<long> first = allocator.GetChunk();
            Assert.Equal(131072, first.TArray.Length);
            Assert.Null(first.StreamOnBuffer);

            allocator.GetChunk();
            Assert.Null(allocator.GetChunk());
            allocator.ReturnChunk(first);
            Assert.Same(first, allocator.GetChunk());
        }
    }
}
