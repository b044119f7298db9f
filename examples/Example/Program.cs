/*
 * Counts how often each integer occurs across text files. Each file is parsed into a run of
 * (value, 1) records on disk, and the runs are fed to a hierarchical merger. The single merged
 * stream is then read back, neighbouring equal values are summed, and each value is printed with
 * its count. Worker callbacks and the main thread meet through a lock object: Signal changes
 * shared locals under it and pulses, and WaitFor sleeps until its condition holds. Each run is
 * flushed before it is added, and the last Add carries the final flag that lets the merger finish
 * and call back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.Speech.Tools.AppDev;

namespace Example
{
    /// <summary>
    /// The example's record: a value and its count, 8 bytes; equal values merge by adding counts.
    /// ReadFromStream and WriteToStream return 1 for each record moved, -1 at the end of the stream.
    /// </summary>
    public class CountRecord : IStreamable, IMergeable<CountRecord>
    {
        public CountRecord()
        {
        }

        public CountRecord(int value, int count)
        {
            this.Value = value;
            this.Count = count;
        }

        public int Value { get; set; }

        public int Count { get; set; }

        /// <summary>
        /// Fixed record size: the 4-byte Value followed by the 4-byte Count, the layout
        /// ReadFromStream and WriteToStream share.
        /// </summary>
        public int ObjectSize
        {
            get { return 8; }
        }

        public int ReadFromStream(Stream stream)
        {
            // Bytes land in a local buffer first, so a short read leaves Value and Count
            // unchanged.
            byte[] bytes = new byte[8];
            // With throwing turned off, fewer than 8 bytes left, including a trailing partial
            // record, is reported as end of stream rather than as an exception.
            if (stream.ReadAtLeast(bytes, 8, false) < 8)
            {
                return -1;
            }
            this.Value = BitConverter.ToInt32(bytes, 0);
            this.Count = BitConverter.ToInt32(bytes, 4);
            return 1;
        }

        public int WriteToStream(Stream stream)
        {
            stream.Write(BitConverter.GetBytes(this.Value));
            stream.Write(BitConverter.GetBytes(this.Count));
            return 1;
        }

        public void Merge(CountRecord obj)
        {
            // Value is kept and only counts add, so callers merge only records with equal values,
            // as Main checks before calling this.
            this.Count += obj.Count;
        }

        public void CopyTo(CountRecord obj)
        {
            // Copies into another object so Main's running total survives the reader refilling its
            // own record.
            obj.Value = this.Value;
            obj.Count = this.Count;
        }
    }

    /// <summary>
    /// Orders records by value.
    /// </summary>
    public class CountRecordComparer : IComparer<CountRecord>
    {
        public int Compare(CountRecord x, CountRecord y)
        {
            // CompareTo avoids the overflow that subtracting two ints could give; Count plays no
            // part in the order.
            return x.Value.CompareTo(y.Value);
        }
    }

    /// <summary>
    /// The example's logger: errors go to the standard error, the rest is dropped.
    /// </summary>
    public class ConsoleLog : IAppDevToolsLog
    {
        public void LogMessage(string message, LogSeverity severity, Exception exception)
        {
            // Only Error and Fatal are printed; the exception argument is never shown.
            if (severity >= LogSeverity.Error)
            {
                Console.Error.WriteLine(severity + ": " + message);
            }
        }
    }

    /// <summary>
    /// Prints each distinct value of text files of ascending integers, one per line (a name ending
    /// .gz is gzip), with its total count.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // No input files exits with 2, apart from 1 for a failure and 0 for success.
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: Example FILE [FILE ...]");
                return 2;
            }
            ConsoleLog log = new ConsoleLog();
            // A fresh folder per run, named by a GUID without hyphens, so concurrent runs cannot
            // share run files.
            string folder = Path.Combine(Path.GetTempPath(), "appdev-example-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                FileStreamFactory factory = new FileStreamFactory(folder);
                IMemoryAllocator<byte> allocator = new MemoryManager<byte>(64, 1, 1, log).GetAllocator(64, false, false);
                object gate = new object();
                // Written only by the merger's callback under gate and null until the merge ends,
                // which is what Main waits for.
                HierarchicalBufferedWindowMerger<CountRecord>.MergeCompleteEventArgs merged = null;
                HierarchicalBufferedWindowMerger<CountRecord> merger = new HierarchicalBufferedWindowMerger<CountRecord>(
                    new CountRecordComparer(), () => new CountRecord(), (m, e) => Signal(gate, () => merged = e),
                    allocator, factory, 0, "runs", null, log);
                for (int i = 0; i < args.Length; i++)
                {
                    string runName = "run" + i;
                    // WriteRun returns only after the flush completes, so the stream opened next
                    // sees the whole run.
                    WriteRun(args[i], runName, factory, allocator, log);
                    BufferedWindowReader<CountRecord> run = new BufferedWindowReader<CountRecord>(
                        factory.GetStream(runName, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, true, 0), allocator, 8, log);
                    // A named chunk is a finished result, so a single run is the final one.
                    run.State = runName;
                    merger.Add(run, i == args.Length - 1);
                }
                WaitFor(gate, () => merged != null);
                if (merged.Error != null)
                {
                    // Goes to the catch below, which prints only the message and returns 1.
                    throw merged.Error;
                }

                BufferedWindowReader<CountRecord> reader = (BufferedWindowReader<CountRecord>)merged.FinalMergedChunkReader;
                // Blocking reads are turned on before buffering starts, the same order the
                // blocking-read tests use.
                reader.SupportBlockingRead = true;
                reader.StartBuffering(null);
                CountRecord record = new CountRecord();
                CountRecord total = null;
                // The same record instance is refilled on each pass, so a new total copies it
                // instead of keeping the reference.
                while (reader.ReadObject(record) > 0)
                {
                    // The mergers join equal values across runs only, so a value repeated within
                    // a file comes as neighbours and is added up here.
                    if (total != null && total.Value == record.Value)
                    {
                        total.Merge(record);
                        continue;
                    }
                    // A new value closes the previous total: reading (3,1), (3,1), (5,2) prints 3
                    // with count 2 when 5 arrives, then 5 with count 2 after the loop.
                    Print(total);
                    total = new CountRecord();
                    record.CopyTo(total);
                }
                // Prints the last total, which no later value closes; empty input leaves total
                // null and prints nothing.
                Print(total);
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
            finally
            {
                // Runs on every exit path, after the return value is set, and removes all run
                // files.
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Writes the integers of a text file as a sorted run of (value, 1) records and returns once
        /// the run is flushed.
        /// </summary>
        static void WriteRun(string path, string runName, IStreamFactory factory, IMemoryAllocator<byte> allocator, IAppDevToolsLog log)
        {
            BufferedWindowWriter<CountRecord> writer = new BufferedWindowWriter<CountRecord>(
                factory.GetStream(runName, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, true, 0), allocator, 8, log);
            object gate = new object();
            IBufferedWindowWriterIndex writable = null;
            bool parsed = false;
            Exception error = null;
            // Each callback replaces the index object; the waits below read its AvailableEndIndex,
            // FlushComplete and Error.
            writer.RegisterIndexAvailableCallBack((w, index) => Signal(gate, () => writable = index));
            TextCorpusParser parser = new TextCorpusParser((line, ex) =>
            {
                // A null line marks the end of parsing, and ex then holds the failure or null.
                if (line == null)
                {
                    Signal(gate, () => { parsed = true; error = ex; });
                    return;
                }
                // The writer takes a record only once its window has room for it.
                WaitFor(gate, () => writable.Error != null || writer.CurrentIndex <= writable.AvailableEndIndex);
                writer.WriteObject(new CountRecord(int.Parse(line), 1));
            });
            // The check ignores case, so a name ending .GZ is also read as gzip.
            CompressionAlgorithm compression = path.EndsWith(".gz", StringComparison.OrdinalIgnoreCase) ? CompressionAlgorithm.GZip : CompressionAlgorithm.Uncompressed;
            parser.StartParsing(new List<DataStreamInfo> { new DataStreamInfo(File.OpenRead(path), compression) }, 4, log);
            WaitFor(gate, () => parsed);
            if (error == null)
            {
                // Skipped after a parse failure; otherwise the flush is awaited until it completes
                // or the writer reports an error.
                writer.FlushAsynchronus();
                WaitFor(gate, () => writable.FlushComplete || writable.Error != null);
                error = writable.Error;
            }
            if (error != null)
            {
                // Parse and write failures alike are wrapped with the file path, so Main's message
                // names the file.
                throw new InvalidDataException(path + ": " + error.Message, error);
            }
        }

        static void Print(CountRecord record)
        {
            if (record != null)
            {
                Console.WriteLine("{0}\t{1}", record.Value, record.Count);
            }
        }

        /// <summary>
        /// The change and the pulse happen under one lock, so a waiter cannot test its condition
        /// between them and then sleep through the wake-up.
        /// </summary>
        static void Signal(object gate, Action change)
        {
            lock (gate)
            {
                change();
                Monitor.PulseAll(gate);
            }
        }

        /// <summary>
        /// The loop rechecks after every wake, because PulseAll also wakes waiters whose condition
        /// is still false; Monitor.Wait releases the lock while it sleeps. There is no timeout, so
        /// a signal that never comes blocks forever.
        /// </summary>
        static void WaitFor(object gate, Func<bool> condition)
        {
            lock (gate)
            {
                while (!condition())
                {
                    Monitor.Wait(gate);
                }
            }
        }
    }
}
