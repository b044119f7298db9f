/*
 * Wraps another stream factory so that names ending in ".gz", matched without regard to case, come
 * back as gzip streams: decompressing for read access and compressing for write access. Read-write
 * access is refused. Other names pass straight through, and deletion is forwarded unchanged. For
 * reads the file is opened twice: once to check that its data decompresses, then again for the
 * stream handed back.
 */
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Speech.Tools.AppDev
{
    public class DecoratorStreamFactory : IStreamFactory
    {
        private IStreamFactory baseStreamFactory;

        public DecoratorStreamFactory(IStreamFactory baseStreamFactory)
        {
            this.baseStreamFactory = baseStreamFactory;
        }

        private List<string> gzipExtensions = new List<string> {".gz"};

        public Stream GetStream(string streamName, FileMode mode, FileAccess access, FileShare share, int bufferSize,
            bool useAsync, long lengthEstimate)
        {
            Stream ret = baseStreamFactory.GetStream(streamName, mode, access, share, bufferSize, useAsync, lengthEstimate);
            // Path.GetExtension takes only the last extension, so "counts.tar.gz" matches and
            // "counts.gz.bak" does not.
            if (gzipExtensions.Contains(Path.GetExtension(streamName), System.StringComparer.OrdinalIgnoreCase))
            {
                if (access == FileAccess.Read)
                {
                    // Disposing this probe also closes ret, which is why a fresh stream is fetched
                    // below instead of reusing it.
                    using (System.IO.Compression.GZipStream gtest = new System.IO.Compression.GZipStream(ret, System.IO.Compression.CompressionMode.Decompress))
                    {
                        try
                        {
                            // Reading one byte forces the gzip header to be parsed, so a non-gzip
                            // file fails here with its name in the message; the using block still
                            // closes the probe.
                            gtest.ReadByte();
                        }
                        catch (System.Exception ex)
                        {
                            throw new ToolsException(string.Format("{0} is not a valid gzip stream. Inner error: {1}", streamName, ex.Message));
                        }
                    }
                    ret = baseStreamFactory.GetStream(streamName, mode, access, share, bufferSize, useAsync, lengthEstimate);
                    return new System.IO.Compression.GZipStream(ret, System.IO.Compression.CompressionMode.Decompress);
                }
                else if (access == FileAccess.Write)
                {
                    return new System.IO.Compression.GZipStream(ret, System.IO.Compression.CompressionMode.Compress);
                }
                else
                {
                    // A gzip stream works in one direction only, so ReadWrite access is refused,
                    // and the stream already opened is closed.
                    ret.Dispose();
                    throw new ToolsException("Gzip stream cannot be opened for ReadWrite");
                }
            }
            else
            {
                return ret;
            }
        }

        public void DeleteStream(string streamName)
        {
            baseStreamFactory.DeleteStream(streamName);
        }

    }
}
