/*
 * Tests that the text corpus parser reports every line of plain and gzip streams in stream order
 * and then one end callback with a null line, and that it reports a bad gzip stream as an error.
 * The Parse helper turns each callback into a string and blocks until the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace Microsoft.Speech.Tools.AppDev.Tests
{
    public class TextCorpusParserTests
    {
        /// <summary>
        /// Parses the streams and returns each callback as a line or "error: " and its type, up to
        /// and including the first callback with neither a line nor an error, or the first error.
        /// </summary>
        static List<string> Parse(params DataStreamInfo[] streams)
        {
            List<string> calls = new List<string>();
            ManualResetEventSlim done = new ManualResetEventSlim();
            // Any callback with a null line sets done, so an error callback without a line also
            // ends the wait.
            TextCorpusParser parser = new TextCorpusParser((line, error) =>
            {
                calls.Add(error != null ? "error: " + error.GetType().Name : line);
                if (line == null)
                {
                    done.Set();
                }
            });
            parser.StartParsing(streams.ToList(), 1, Support.Log);
            // Fails the test if no end callback arrives within Support.Timeout (60 seconds).
            Support.Await(done);
            return calls;
        }

        [Fact]
        public void GivesEveryLineOfPlainAndGzipStreamsThenTheEnd()
        {
            string[] plain = Enumerable.Range(0, 3000).Select(i => "plain line " + i).ToArray();
            string[] zipped = Enumerable.Range(0, 3000).Select(i => "zipped line " + i).ToArray();
            MemoryStream gzip = new MemoryStream();
            // Disposing the writer closes the GZipStream, which writes the gzip footer before
            // gzip.ToArray is called.
            using (StreamWriter writer = new StreamWriter(new GZipStream(gzip, CompressionMode.Compress)))
            {
                writer.Write(string.Join("\n", zipped));
            }
            List<string> calls = Parse(
                new DataStreamInfo(new MemoryStream(Encoding.UTF8.GetBytes(string.Join("\n", plain))), CompressionAlgorithm.Uncompressed),
                new DataStreamInfo(new MemoryStream(gzip.ToArray()), CompressionAlgorithm.GZip));
            // Expects the 3000 plain lines, then the 3000 zipped lines, then a single null for the
            // end.
            Assert.Equal(plain.Concat(zipped).Append(null), calls);

            // With no streams, the only callback is the end.
            Assert.Equal(new string[] { null }, Parse());
        }

        [Fact]
        public void ReportsAStreamMarkedGzipThatIsNot()
        {
            List<string> calls = Parse(new DataStreamInfo(new MemoryStream(Encoding.UTF8.GetBytes("not gzip\n")), CompressionAlgorithm.GZip));
            Assert.Equal(new[] { "error: InvalidDataException" }, calls);
        }
    }
}
