/*
 * Tests the buffered window writer and reader and the byte-stream wrappers built on them. A writer
 * fed only as far as its announced window round-trips records through a file. A failed read
 * surfaces from a blocking read, and one buffered chunk wakes two waiting reads. The write-only
 * and read-only streams round-trip raw bytes, text lines and an empty stream. GatedStream's Gate
 * holds back data and its Fail flag makes reads or writes fail, so the timing and error paths can
 * be driven from the test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Example;
using Xunit;

namespace Microsoft.Speech.Tools.AppDev.Tests
{
    public class BufferedWindowTests
    {
        [Fact]
        public void WriterThenBlockingReaderRoundTripsRecordsAcrossChunks()
        {
            FileStreamFactory factory = new FileStreamFactory(Support.TempFolder());
            // 100 distinct keys, 0 to 297 in steps of 3, make 800 bytes of records, each expected
            // back with count 1.
            int[] keys = Enumerable.Range(0, 100).Select(i => i * 3).ToArray();
            BufferedWindowWriter<CountRecord> writer = new BufferedWindowWriter<CountRecord>(
                factory.GetStream("run", FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, true, 0), Support.SmallChunks(), 8, Support.Log);
            object gate = new object();
            // -1 keeps the first write waiting until the writer's first callback reports how far
            // it may write.
            long available = -1;
            ManualResetEventSlim flushed = new ManualResetEventSlim();
            writer.RegisterIndexAvailableCallBack((w, index) =>
            {
                lock (gate)
                {
                    available = index.AvailableEndIndex;
                    Monitor.PulseAll(gate);
                }
                // Flush completion arrives through the same callback as window progress.
                if (index.FlushComplete)
                {
                    flushed.Set();
                }
            });
            foreach (int key in keys)
            {
                lock (gate)
                {
                    while (writer.CurrentIndex > available)
                    {
                        // A false return means the wait timed out, which fails the test instead of
                        // hanging it.
                        Assert.True(Monitor.Wait(gate, Support.Timeout));
                    }
                }
                Assert.Equal(1, writer.WriteObject(new CountRecord(key, 1)));
            }
            writer.FlushAsynchronus();
            Support.Await(flushed);

            // The same name is reopened for reading only after the flush has been awaited.
            BufferedWindowReader<CountRecord> reader = new BufferedWindowReader<CountRecord>(
                factory.GetStream("run", FileMode.Open, FileAccess.Read, FileShare.Read, 4096, true, 0), Support.SmallChunks(), 8, Support.Log);
            Assert.Equal(Support.Merged(keys), Support.ReadAll(reader));
        }

        [Fact]
        public void BlockingReaderThrowsAFailedReadInsteadOfWaiting()
        {
            BufferedWindowReader<CountRecord> reader = new BufferedWindowReader<CountRecord>(
                new GatedStream(Support.Bytes(new[] { 1 })) { Fail = true }, Support.SmallChunks(), 8, Support.Log);
            reader.SupportBlockingRead = true;
            reader.StartBuffering(null);
            Assert.IsType<IOException>(Support.Thrown(() => reader.ReadObject(new CountRecord())));
        }

        [Fact]
        public void TwoWaitingBlockingReadsAreBothWokenByOneBufferedChunk()
        {
            GatedStream stream = new GatedStream(Support.Bytes(new[] { 1, 2 }));
            // With the gate reset the chunk is held back, so both reads have to wait.
            stream.Gate.Reset();
            BufferedWindowReader<CountRecord> reader = new BufferedWindowReader<CountRecord>(stream, Support.SmallChunks(), 8, Support.Log);
            reader.SupportBlockingRead = true;
            reader.StartBuffering(null);
            CountRecord[] records = { new CountRecord(), new CountRecord() };
            // LongRunning gives each read its own thread, so two blocked reads do not tie up pool
            // threads.
            Task[] reads = records.Select(record => Task.Factory.StartNew(() => reader.ReadObject(record), TaskCreationOptions.LongRunning)).ToArray();
            // Both reads are left time to wait before the chunk arrives.
            Thread.Sleep(300);
            stream.Gate.Set();
            Assert.True(Task.WaitAll(reads, Support.Timeout), "timed out");
            // Either read may get either record, so the values are sorted before comparing.
            Assert.Equal(new[] { 1, 2 }, records.Select(record => record.Value).OrderBy(v => v));
        }

        [Fact]
        public void WriteOnlyThenReadOnlyStreamsRoundTripBytesAndLines()
        {
            MemoryStreamFactory factory = new MemoryStreamFactory();
            // The byte cast keeps the low 8 bits of i * 7: i = 40 gives 280, stored as 24.
            byte[] bytes = Enumerable.Range(0, 1000).Select(i => (byte)(i * 7)).ToArray();
            using (Stream stream = new BufferedWindowWriteOnlyStream(factory.GetStream("bytes", FileMode.CreateNew, FileAccess.Write, FileShare.None, 0, true, 0), Support.SmallChunks(), Support.Log))
            {
                stream.Write(bytes, 0, bytes.Length);
            }
            using (Stream stream = new BufferedWindowReadOnlyStream(factory.GetStream("bytes", FileMode.Open, FileAccess.Read, FileShare.Read, 0, true, 0), Support.SmallChunks(), Support.Log))
            {
                MemoryStream read = new MemoryStream();
                stream.CopyTo(read);
                Assert.Equal(bytes, read.ToArray());
            }

            string[] lines = Enumerable.Range(0, 200).Select(i => "line " + i).ToArray();
            // Disposing the StreamWriter also disposes the wrapped window stream, so both are
            // flushed before the read below.
            using (StreamWriter writer = new StreamWriter(new BufferedWindowWriteOnlyStream(factory.GetStream("lines", FileMode.CreateNew, FileAccess.Write, FileShare.None, 0, true, 0), Support.SmallChunks(), Support.Log)))
            {
                foreach (string line in lines)
                {
                    writer.WriteLine(line);
                }
            }
            using (StreamReader reader = new StreamReader(new BufferedWindowReadOnlyStream(factory.GetStream("lines", FileMode.Open, FileAccess.Read, FileShare.Read, 0, true, 0), Support.SmallChunks(), Support.Log)))
            {
                List<string> read = new List<string>();
                string line;
                // ReadLine drops the newline that WriteLine added, so the lines compare equal.
                while ((line = reader.ReadLine()) != null)
                {
                    read.Add(line);
                }
                Assert.Equal(lines, read);
            }

            // Disposed unwritten, the stream still flushes and closes, leaving an empty stream.
            new BufferedWindowWriteOnlyStream(factory.GetStream("empty", FileMode.CreateNew, FileAccess.Write, FileShare.None, 0, true, 0), Support.SmallChunks(), Support.Log).Dispose();
            Assert.Equal(0, factory.GetStream("empty", FileMode.Open, FileAccess.Read, FileShare.Read, 0, true, 0).Length);
        }

        [Fact]
        public void WriteOnlyStreamThrowsAFailedWriteInsteadOfWaiting()
        {
            Stream stream = new BufferedWindowWriteOnlyStream(new GatedStream(new byte[1000]) { Fail = true }, Support.SmallChunks(), Support.Log);
            // The failure is raised by the write and raised again by the later Flush, rather than
            // either one blocking.
            Assert.IsType<IOException>(Support.Thrown(() => stream.Write(new byte[1000], 0, 1000)));
            Assert.IsType<IOException>(Support.Thrown(() => stream.Flush()));
        }
    }
}
