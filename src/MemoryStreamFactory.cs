/*
 * Keeps named in-memory streams. The first GetStream for a name creates and records a growable
 * stream for writing, and later calls for that name return a new fixed-size stream over the bytes
 * written so far. The mode, access, share, buffer and length arguments are not used. DeleteStream
 * forgets a name, so the next GetStream for it starts an empty stream.
 */
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Speech.Tools.AppDev
{
    /// <summary>
    /// As the name suggests.
    /// </summary>
    public class MemoryStreamFactory : IStreamFactory
    {
        Dictionary<string, MyMemoryStream> streamNameToStreamMap
            = new Dictionary<string, MyMemoryStream>();
        object lockObject = new object();

        #region IStreamFactory Members

        /// <summary>
        /// As the name suggests.
        /// </summary>
        public System.IO.Stream GetStream(string streamName, 
            System.IO.FileMode mode, System.IO.FileAccess access, 
            System.IO.FileShare share, int bufferSize, 
            bool useAsync, long lengthEstimate)
        {
            lock (lockObject)
            {
                MyMemoryStream stream;
                if (streamNameToStreamMap.TryGetValue(streamName, out stream))
                {
                    // The new stream shares the recorded stream's buffer, limited to MyLength
                    // bytes, and has its own position.
                    return new MemoryStream(stream.GetBuffer(), 0, (int)stream.MyLength);
                }
                else
                {
                    stream = new MyMemoryStream();
                    streamNameToStreamMap.Add(streamName, stream);
                    return stream;
                }
            }
        }

        /// <summary>
        /// As the name suggests
        /// </summary>
        /// <param name="streamName"></param>
        public void DeleteStream(string streamName)
        {
            lock (lockObject)
            {
                streamNameToStreamMap.Remove(streamName);
            }
        }

        class MyMemoryStream : MemoryStream
        {
            volatile bool isDisposed = false;
            long length;
            object lockObject = new object();

            public MyMemoryStream()
                : base(1024)
            {
            }

            public long MyLength
            {
                get
                {
                    // The lock keeps this read from overlapping Dispose, so it returns either the
                    // live Length or the saved one.
                    lock(lockObject)
                    {
                        if (isDisposed == false)
                        {
                            return this.Length;
                        } 
                        return length;
                    }
                }
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing && isDisposed == false)
                {
                    lock (lockObject)
                    {
                        // Length is saved before base.Dispose, because a disposed MemoryStream
                        // throws on Length.
                        length = this.Length;
                        isDisposed = true;
                        base.Dispose(disposing);
                    }
                }
            }
        }
        #endregion
    }
}
