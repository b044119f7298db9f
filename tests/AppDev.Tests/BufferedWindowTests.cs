using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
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
            int[] keys = Enumerable.Range(0, 100).Select(i => i * 3).ToArray();
            BufferedWindowWriter<CountRecord> writer = new BufferedWindowWriter<CountRecord>(
                factory.GetStream("run", FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, true, 0), Support.SmallChunks(), 8, Support.Log);
            object gate = new object();
            long available = -1;
            ManualResetEventSlim flushed = new ManualResetEventSlim();
            writer.RegisterIndexAvailableCallBack((w, index) =>
            {
                lock (gate)
                {
                    available = index.AvailableEndIndex;
                    Monitor.PulseAll(gate);
                }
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
                        Assert.True(Monitor.Wait(gate, Support.Timeout));
                    }
                }
                Assert.Equal(1, writer.WriteObject(new CountRecord(key, 1)));
            }
            writer.FlushAsynchronus();
            Support.Await(flushed);

            BufferedWindowReader<CountRecord> reader = new BufferedWindowReader<CountRecord>(
                factory.GetStream("run", FileMode.Open, FileAccess.Read, FileShare.Read, 4096, true, 0), Support.SmallChunks(), 8, Support.Log);
            Assert.Equal(Support.Merged(keys), Support.ReadAll(reader));
        }

        [Fact]
        public void WriteOnlyThenReadOnlyStreamsRoundTripBytesAndLines()
        {
            MemoryStreamFactory factory = new MemoryStreamFactory();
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
                while ((line = reader.ReadLine()) != null)
                {
                    read.Add(line);
                }
                Assert.Equal(lines, read);
            }
        }
    }
}
