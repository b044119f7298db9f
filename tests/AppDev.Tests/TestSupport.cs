using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Example;
using Xunit;

namespace Microsoft.Speech.Tools.AppDev.Tests
{
    public static class Support
    {
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

        public static readonly ConsoleLog Log = new ConsoleLog();

        /// <summary>
        /// An allocator of 64-byte chunks (8 records), so a few records span several chunks.
        /// </summary>
        public static IMemoryAllocator<byte> SmallChunks()
        {
            return new MemoryManager<byte>(1, 1, 1, Log).GetAllocator(16384, false, false);
        }

        /// <summary>
        /// The records (key, count) for each key in keys, with count 1.
        /// </summary>
        public static byte[] Bytes(IEnumerable<int> keys)
        {
            MemoryStream stream = new MemoryStream();
            foreach (int key in keys)
            {
                new CountRecord(key, 1).WriteToStream(stream);
            }
            return stream.ToArray();
        }

        public static List<string> Records(Stream stream)
        {
            List<string> records = new List<string>();
            CountRecord record = new CountRecord();
            while (record.ReadFromStream(stream) == 1)
            {
                records.Add(record.Value + ":" + record.Count);
            }
            return records;
        }

        /// <summary>
        /// A reader over the records, unstarted, as the mergers take it.
        /// </summary>
        public static BufferedWindowReader<CountRecord> Reader(IEnumerable<int> keys)
        {
            return new BufferedWindowReader<CountRecord>(new MemoryStream(Bytes(keys)), SmallChunks(), 8, Log);
        }

        /// <summary>
        /// Reads every record of a reader in blocking mode.
        /// </summary>
        public static List<string> ReadAll(IBufferedWindowReader<CountRecord> reader)
        {
            BufferedWindowReader<CountRecord> blockingReader = (BufferedWindowReader<CountRecord>)reader;
            blockingReader.SupportBlockingRead = true;
            blockingReader.StartBuffering(null);
            List<string> records = new List<string>();
            CountRecord record = new CountRecord();
            while (blockingReader.ReadObject(record) > 0)
            {
                records.Add(record.Value + ":" + record.Count);
            }
            return records;
        }

        /// <summary>
        /// "key:count" for each key of the merged result of the given key lists.
        /// </summary>
        public static List<string> Merged(params int[][] keyLists)
        {
            SortedDictionary<int, int> counts = new SortedDictionary<int, int>();
            foreach (int[] keys in keyLists)
            {
                foreach (int key in keys)
                {
                    counts[key] = counts.GetValueOrDefault(key) + 1;
                }
            }
            List<string> records = new List<string>();
            foreach (KeyValuePair<int, int> pair in counts)
            {
                records.Add(pair.Key + ":" + pair.Value);
            }
            return records;
        }

        public static void Await(ManualResetEventSlim done)
        {
            Assert.True(done.Wait(Timeout), "timed out");
        }

        /// <summary>
        /// Runs the action on another thread and returns what it throws, or null; fails if it
        /// has not ended within the timeout.
        /// </summary>
        public static Exception Thrown(Action action)
        {
            Task task = Task.Run(action);
            Assert.True(Task.WaitAny(new[] { task }, Timeout) == 0, "timed out");
            return task.Exception == null ? null : task.Exception.InnerException;
        }

        public static string TempFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "appdev-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    /// <summary>
    /// A memory stream whose reads wait until Gate is set, and whose reads and writes throw once
    /// Fail is set.
    /// </summary>
    public class GatedStream : MemoryStream
    {
        public GatedStream(byte[] bytes) : base(bytes)
        {
        }

        public ManualResetEventSlim Gate { get; } = new ManualResetEventSlim(true);

        public bool Fail { get; set; }

        public override int Read(byte[] buffer, int offset, int count)
        {
            this.Gate.Wait();
            if (this.Fail)
            {
                throw new IOException("read failed");
            }
            return base.Read(buffer, offset, count);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (this.Fail)
            {
                throw new IOException("write failed");
            }
            base.Write(buffer, offset, count);
        }
    }
}
