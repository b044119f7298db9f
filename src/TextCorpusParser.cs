namespace Microsoft.Speech.Tools.AppDev
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Threading;

    /// <summary>
    /// A class for text corpus parsing
    /// This class also processes corpus with multiple data streams
    /// </summary>
    public class TextCorpusParser
    {
        /// <summary>
        /// The int used for the line length buffer
        /// The buffer is used so that we always have enough data available to fill the largest line length
        /// </summary>
        private static int lineLengthBuffer = 4 * 1024;

        /// <summary>
        /// The BufferedWindowReadOnlyStream to parse
        /// </summary>
        private BufferedWindowReadOnlyStream bufferedWindowReadOnlyStream;

        /// <summary>
        /// The streamReader
        /// </summary>
        private StreamReader streamReader;

        /// <summary>
        /// A value indicating whether the instance is working
        /// </summary>
        private bool isWorking;

        /// <summary>
        /// A value indicating whether eof is reached
        /// </summary>
        private bool eof;

        /// <summary>
        /// The callback that is called when each line is parsed
        /// </summary>
        private Action<string, Exception> parseLineCallBack;

        /// <summary>
        /// The exception of the read stream
        /// </summary>
        private Exception error;

        /// <summary>
        /// The list of streams to be parsed
        /// </summary>
        private List<DataStreamInfo> textCorpusStreams;

        /// <summary>
        /// The logger
        /// </summary>
        private IAppDevToolsLog logger;

        /// <summary>
        /// The index of the data stream to process
        /// </summary>
        private int dataStreamToProcess;

        /// <summary>
        /// The size of the memory buffers allocated
        /// </summary>
        private int memoryBufferSize;

        /// <summary>
        /// The object for the lock
        /// </summary>
        private object lockObject = new object();

        /// <summary>
        /// The index available to read
        /// </summary>
        private long readAvailableIndex = -1;

        /// <summary>
        /// The memory manager for parsing
        /// </summary>
        private MemoryManager<byte> textParserMemoryManager;

        /// <summary>
        /// The memoryAllocator for this instance of TextCorpusParser
        /// </summary>
        private IMemoryAllocator<byte> textParserMemoryAllocator;

        /// <summary>
        /// Initializes a new instance of the <see cref="TextCorpusParser"/> class
        /// </summary>
        /// <param name="parseLineCallBack">The callback that is called when each line is parsed</param>
        public TextCorpusParser(Action<string, Exception> parseLineCallBack)
        {
            // The callback is the only channel for lines, errors and completion, so a parser
            // without one could never report anything.
            if (parseLineCallBack == null)
            {
                throw new ArgumentException("parseLineCallBack is null");
            }

            this.parseLineCallBack = parseLineCallBack;
        }

        /// <summary>
        /// Gets or sets the int for the line buffer length
        /// </summary>
        internal static int LineLengthBuffer
        {
            get
            {
                return lineLengthBuffer;
            }

            set
            {
                lineLengthBuffer = value;
            }
        }

        /// <summary>
        /// Start parsing the next dataStream
        /// </summary>
        /// <param name="textCorpusStreams">Text corpus stream</param>
        /// <param name="memoryBufferSize">Memory buffer size to allocate for parsing</param>
        /// <param name="logger">AppDevTools logger</param>
        public void StartParsing(List<DataStreamInfo> textCorpusStreams, int memoryBufferSize, IAppDevToolsLog logger)
        {
            if (textCorpusStreams == null)
            {
                throw new ArgumentException("inputStream is null");
            }

            this.textCorpusStreams = textCorpusStreams;
            this.dataStreamToProcess = 0;
            this.logger = logger;
            this.memoryBufferSize = memoryBufferSize;

            // One memory manager serves every stream in the list; it is disposed only after the
            // last stream has been read.
            this.textParserMemoryManager = new MemoryManager<byte>(this.memoryBufferSize, 1024, 1, this.logger);
            // The allocator is created once here and shared by each BufferedWindowReadOnlyStream
            // built in ProcessNextDataStream.
            this.textParserMemoryAllocator = this.textParserMemoryManager.GetAllocator(Environment.ProcessorCount * 6, true, false);

            this.ProcessNextDataStream();
        }

        /// <summary>
        /// Process the next data stream
        /// </summary>
        private void ProcessNextDataStream()
        {
            // Reached either on the first call with an empty list or after the last stream's
            // reader returned null; a (null, null) callback marks the end of all input.
            if (this.dataStreamToProcess == this.textCorpusStreams.Count)
            {
                // This means that we are done with all the data streams.
                this.textParserMemoryManager.Dispose();
                this.textParserMemoryAllocator = null;
                this.parseLineCallBack(null, null);
                return;
            }

            Stream stream = this.textCorpusStreams[this.dataStreamToProcess].DataStream;
            CompressionAlgorithm compressionAlgorithm = this.textCorpusStreams[this.dataStreamToProcess].CompressionAlgo;
            this.bufferedWindowReadOnlyStream = new BufferedWindowReadOnlyStream(stream, this.textParserMemoryAllocator, this.logger);
            // The state names the source for diagnostics: the file name when the stream is a
            // FileStream, otherwise its position in the list, e.g. "Data stream 2".
            this.bufferedWindowReadOnlyStream.State = stream as FileStream != null ? ((FileStream)stream).Name : "Data stream " + this.dataStreamToProcess.ToString();

            // Create the stream reader
            switch (compressionAlgorithm)
            {
                case CompressionAlgorithm.GZip:
                    GZipStream gzipStream = new GZipStream(this.bufferedWindowReadOnlyStream, CompressionMode.Decompress);
                    this.streamReader = new StreamReader(gzipStream);
                    break;

                case CompressionAlgorithm.Uncompressed:
                    this.streamReader = new StreamReader(this.bufferedWindowReadOnlyStream);
                    break;

                default:
                    // An unrecognised algorithm throws here, after the buffered stream was created
                    // but before buffering starts, so that stream never begins reading.
                    throw new ArgumentException("inputStreamCompressionAlgo is unknown");
            }

            // The index moves on before buffering starts, because a short stream may be read to
            // its end, and the next one begun, before StartBuffering returns; the state text
            // above still used this stream's own position.
            this.dataStreamToProcess++;
            // Buffering starts only after the reader is in place, because the callback may queue
            // DoWork, which reads through this.streamReader at once.
            this.bufferedWindowReadOnlyStream.StartBuffering(this.ReadIndexAvailableCallBackMethod);
        }

        /// <summary>
        /// The call back for when the index is available
        /// </summary>
        /// <param name="reader">The reader whose index is available</param>
        /// <param name="index">The populated index</param>
        private void ReadIndexAvailableCallBackMethod(IBufferedWindowReader<IStreamable> reader, IBufferedWindowReaderIndex index)
        {
            try
            {
                lock (this.lockObject)
                {
                    // The error, end index and EOF flag are stored together under the lock so
                    // DoWork never sees a mix of two updates.
                    this.error = index.Error;
                    this.readAvailableIndex = index.AvailableEndIndex;
                    this.eof = index.EOF;

                    // At most one DoWork runs at a time; later notifications only refresh the
                    // stored index and rely on the running worker to pick it up.
                    if (!this.isWorking)
                    {
                        this.isWorking = true;
                        ThreadPool.QueueUserWorkItem(new WaitCallback(this.DoWork));
                    }
                }
            }
            catch (Exception e)
            {
                this.ReportError(e);
            }
        }

        /// <summary>
        /// Report error
        /// </summary>
        /// <param name="error">Error to report</param>
        private void ReportError(Exception error)
        {
            this.parseLineCallBack(null, error);
            // Clearing the flag lets a later index notification start a new worker; it is cleared
            // under the lock that notification takes.
            lock (this.lockObject)
            {
                this.isWorking = false;
            }
        }

        /// <summary>
        /// Work to do
        /// </summary>
        /// <param name="state">The state</param>
        private void DoWork(object state)
        {
            try
            {
                string line;
                bool hasData = false;

                while (true)
                {
                    long currentIndex, maxIndex;
                    bool isEof;

                    lock (this.lockObject)
                    {
                        currentIndex = this.bufferedWindowReadOnlyStream.CurrentIndex;
                        maxIndex = this.readAvailableIndex;
                        isEof = this.eof;
                        // A line is read only when at least lineLengthBuffer bytes are buffered
                        // ahead of the read position, or the stream is at EOF; with the default
                        // 4096 and a read position of 10000, reading waits until the available
                        // index reaches 14096.
                        hasData = (maxIndex >= currentIndex + lineLengthBuffer) || isEof;

                        if (!(hasData))
                        {
                            // The flag is cleared inside the same lock that the callback takes, so
                            // a notification arriving now either sees the flag clear and queues a
                            // new worker, or has already updated the index this check read.
                            this.isWorking = false;
                            return;
                        }
                    }

                    do
                    {
                        // An error from the buffering side stops parsing before any further line
                        // is read.
                        if (this.error != null)
                        {
                            this.ReportError(this.error);
                            return;
                        }

                        line = this.streamReader.ReadLine();

                        // This means that we have reached the end of the data stream
                        if (line == null)
                        {
                            // The finished stream's reader is closed, and the flag is cleared
                            // before moving on so the next stream's first notification can queue
                            // a fresh worker.
                            this.streamReader.Dispose();
                            this.isWorking = false;
                            this.ProcessNextDataStream();
                            return;
                        }
                        
                        this.parseLineCallBack(line, null);

                        currentIndex = this.bufferedWindowReadOnlyStream.CurrentIndex;
                        // maxIndex is the snapshot from the lock; the loop reads only while that
                        // snapshot still leaves a full line buffer, then goes back to refresh it.
                        hasData = (maxIndex >= currentIndex + lineLengthBuffer) || isEof;
                    }
                    while (hasData);
                }
            }
            catch (Exception e)
            {
                this.ReportError(e);
            }
        }
    }
}
