using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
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

        public static string TempFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "appdev-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
