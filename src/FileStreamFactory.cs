/*
 * Opens and deletes files under one working directory fixed at construction, retrying failures.
 * Each operation makes up to five attempts and sleeps five seconds after every failure, the last
 * one included, so a path that keeps failing costs about 25 seconds before its final error is
 * thrown. Opening for write with a positive length estimate also pre-sizes the file.
 */
using System;
using System.IO;
using System.Threading;

namespace Microsoft.Speech.Tools.AppDev
{
    public class FileStreamFactory : IStreamFactory
    {
        private string workingDirectory;

        public FileStreamFactory(string workingDirectory)
        {
            // The directory must exist when the factory is built; later removal is not checked
            // here.
            if (workingDirectory == null || Directory.Exists(workingDirectory) == false)
                throw new ArgumentException("workingDirectory == null || !Directory.Exists(workingDirectory)");
            this.workingDirectory = workingDirectory;
        }

        public Stream GetStream(string streamName, FileMode mode, FileAccess access, FileShare share, int bufferSize,
            bool useAsync, long lengthEstimate)
        {
            // Path.Combine returns streamName unchanged when it is rooted, so absolute names
            // bypass the working directory.
            string fullPath = Path.Combine(workingDirectory, streamName);
            FileStream fileStream = null;

            var retryCnt = 0;
            Exception lastException = null;
            while (fileStream == null && retryCnt < 5)
            {
                retryCnt++;
                // Cleared on every attempt, so only a failure of the final attempt is rethrown;
                // earlier failures followed by success are dropped.
                lastException = null;
                try
                {
                    fileStream = new FileStream(fullPath, mode, access, share, bufferSize, useAsync);
                }
                catch (FileNotFoundException)
                {
                    // A missing file is rethrown at once, with no retry or delay.
                    throw;
                }
                catch (Exception ex)
                {
                    lastException = ex;
                    Thread.Sleep(5000); 
                }
            }
            if (lastException != null)
                throw lastException;

            // Only pure Write access is pre-sized; ReadWrite skips this even with an estimate.
            if (access == FileAccess.Write && lengthEstimate > 0)
            {
                try
                {
                    fileStream.SetLength(lengthEstimate);
                }
                catch
                {
                    // The file is closed before the error goes on, so no handle stays open.
                    fileStream.Dispose();
                    throw;
                }
            }

            return fileStream;
        }

        public void DeleteStream(string streamName)
        {
            string fullPath = Path.Combine(workingDirectory, streamName);

            var retryCnt = 0;
            Exception lastException = null;
            var isFileDeleted = false;
            while (isFileDeleted == false && retryCnt < 5)
            {
                retryCnt++;
                lastException = null;
                try
                {
                    // File.Delete does not throw when the file is absent, so a name that does not
                    // exist ends the loop on the first attempt.
                    File.Delete(fullPath);
                    isFileDeleted = true;
                }
                catch (Exception ex)
                {
                    lastException = ex;
                    Thread.Sleep(5000);
                }
            }
            if (lastException != null)
                throw lastException; 
        }

        public void Dispose()
        {
        }
    }
}
