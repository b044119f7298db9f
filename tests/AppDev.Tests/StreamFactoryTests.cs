/*
 * Tests the stream factories and the input list reader. The file factory maps names to files in
 * its folder, and the memory factory keeps a closed stream readable by name until it is deleted.
 * The decorator gzips names ending .gz in either case, and it rejects bad gzip data and read-write
 * access. InputFileList opens one stream per listed file, including gzip files and wildcard
 * matches, and refuses missing files and empty lists.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace Microsoft.Speech.Tools.AppDev.Tests
{
    public class StreamFactoryTests
    {
        [Fact]
        public void FileStreamFactoryCreatesReopensAndDeletesInItsFolder()
        {
            string folder = Support.TempFolder();
            FileStreamFactory factory = new FileStreamFactory(folder);
            using (Stream stream = factory.GetStream("run", FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, false, 0))
            {
                stream.Write(new byte[] { 1, 2, 3 });
            }
            Assert.True(File.Exists(Path.Combine(folder, "run")));
            using (Stream stream = factory.GetStream("run", FileMode.Open, FileAccess.Read, FileShare.Read, 4096, false, 0))
            {
                // ReadBytes asks for 10 bytes but gets only the 3 present.
                Assert.Equal(new byte[] { 1, 2, 3 }, new BinaryReader(stream).ReadBytes(10));
            }
            factory.DeleteStream("run");
            Assert.False(File.Exists(Path.Combine(folder, "run")));

            // After deletion, opening the name fails as a missing file.
            Assert.Throws<FileNotFoundException>(() => factory.GetStream("run", FileMode.Open, FileAccess.Read, FileShare.Read, 4096, false, 0));
            // A folder that does not exist is refused at construction.
            Assert.Throws<ArgumentException>(() => new FileStreamFactory(Path.Combine(folder, "missing")));
        }

        [Fact]
        public void MemoryStreamFactoryReadsBackAClosedNameUntilDeleted()
        {
            MemoryStreamFactory factory = new MemoryStreamFactory();
            using (Stream stream = factory.GetStream("run", FileMode.CreateNew, FileAccess.Write, FileShare.None, 0, false, 0))
            {
                stream.Write(Enumerable.Range(0, 2000).Select(i => (byte)i).ToArray());
            }
            Stream again = factory.GetStream("run", FileMode.Open, FileAccess.Read, FileShare.Read, 0, false, 0);
            // Asking for 5000 bytes returns exactly the 2000 stored.
            Assert.Equal(Enumerable.Range(0, 2000).Select(i => (byte)i).ToArray(), new BinaryReader(again).ReadBytes(5000));

            factory.DeleteStream("run");
            // CreateNew on a deleted name succeeds and starts at length 0.
            Assert.Equal(0, factory.GetStream("run", FileMode.CreateNew, FileAccess.Write, FileShare.None, 0, false, 0).Length);
        }

        [Fact]
        public void DecoratorStreamFactoryGzipsNamesEndingInGz()
        {
            MemoryStreamFactory baseFactory = new MemoryStreamFactory();
            DecoratorStreamFactory factory = new DecoratorStreamFactory(baseFactory);
            foreach (string name in new[] { "a.gz", "b.GZ" })
            {
                using (StreamWriter writer = new StreamWriter(factory.GetStream(name, FileMode.CreateNew, FileAccess.Write, FileShare.None, 0, false, 0)))
                {
                    writer.Write("plain text");
                }
                Stream raw = baseFactory.GetStream(name, FileMode.Open, FileAccess.Read, FileShare.Read, 0, false, 0);
                // 0x1f 0x8b are the gzip header bytes, so the base factory holds compressed data.
                Assert.Equal(new[] { 0x1f, 0x8b }, new[] { raw.ReadByte(), raw.ReadByte() });
                using (StreamReader reader = new StreamReader(factory.GetStream(name, FileMode.Open, FileAccess.Read, FileShare.Read, 0, false, 0)))
                {
                    Assert.Equal("plain text", reader.ReadToEnd());
                }
            }

            using (Stream stream = baseFactory.GetStream("bad.gz", FileMode.CreateNew, FileAccess.Write, FileShare.None, 0, false, 0))
            {
                stream.Write(new byte[] { 65, 66, 67, 68 });
            }
            // ABCD has no gzip header, so opening fails with the name in the message.
            ToolsException error = Assert.Throws<ToolsException>(() => factory.GetStream("bad.gz", FileMode.Open, FileAccess.Read, FileShare.Read, 0, false, 0));
            Assert.Contains("bad.gz", error.Message);
            // Opening a .gz name for read-write access is refused.
            Assert.Throws<ToolsException>(() => factory.GetStream("c.gz", FileMode.Create, FileAccess.ReadWrite, FileShare.None, 0, false, 0));
        }

        [Fact]
        public void InputFileListOpensAStreamPerListedFile()
        {
            string folder = Support.TempFolder();
            File.WriteAllText(Path.Combine(folder, "a.txt"), "A");
            using (StreamWriter writer = new StreamWriter(new GZipStream(File.Create(Path.Combine(folder, "b.txt.gz")), CompressionMode.Compress)))
            {
                writer.Write("B");
            }
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            File.WriteAllText(Path.Combine(folder, "sub", "c1.txt"), "C1");
            File.WriteAllText(Path.Combine(folder, "sub", "c2.txt"), "C2");
            string list = Path.Combine(folder, "list.tsv");
            // Only the two lines naming files become entries; the blank and tabs-only lines yield
            // nothing, and the empty column in a.txt\t\tx\ty is dropped, giving a.txt, x, y.
            File.WriteAllText(list, "a.txt\t\tx\ty\n\n\t\nb.txt.gz\tz\n");

            var data = new InputFileList(list, false).InputFileListData;
            Assert.Equal(2, data.Count);
            Assert.Equal(new[] { "a.txt", "x", "y" }, data[0].Columns);
            Assert.Equal("A", new StreamReader(data[0].DataStreams.Single()).ReadToEnd());
            // The gzip file reads back as plain B, so it is decompressed on opening.
            Assert.Equal("B", new StreamReader(data[1].DataStreams.Single()).ReadToEnd());

            File.WriteAllText(list, "sub/c*.txt\n");
            // With wildcards on, sub/c*.txt is one entry with one stream per match; contents are
            // sorted before comparing, so match order does not matter.
            var wildcard = new InputFileList(list, true).InputFileListData.Single();
            Assert.Equal(new[] { "C1", "C2" }, wildcard.DataStreams.Select(s => new StreamReader(s).ReadToEnd()).OrderBy(s => s));

            File.WriteAllText(list, "a.txt\nmissing.txt\n");
            // A missing file fails the whole list, and the message names the file.
            Assert.Contains("missing.txt", Assert.Throws<ToolsException>(() => new InputFileList(list, false).InputFileListData).Message);
            File.WriteAllText(list, "\n\t\t\n");
            // A list with no names at all also fails.
            Assert.Throws<ToolsException>(() => new InputFileList(list, false).InputFileListData);
        }
    }
}
