/*
 * Reads a tab-separated list file and, for each non-blank line, opens read-only streams on the
 * file named in its first column, resolved against the list file's folder. With wildcards on, that
 * column is a search pattern and every matching file gets a stream; with them off, one stream is
 * opened through the stream factory. A line that yields no stream closes all streams opened so far
 * and throws, and a list with no usable lines also throws. Each read of InputFileListData re-reads
 * the list and opens new streams, which the caller then holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Speech.Tools;

namespace Microsoft.Speech.Tools.AppDev
{    
    /// <summary>
    /// Reads a list of files from an input file list 
    /// </summary>
    public class InputFileList
    {
        private string fileName;
        private bool supportWildCard;
        private char dataSeparator = '\t';

        /// <summary>
        /// Reads a list of files from an input file list 
        /// </summary>
        public InputFileList(string fileName, bool supportWildCard)
        {
            this.fileName = fileName;
            this.supportWildCard = supportWildCard;
        }

        /// <summary>
        /// Reads a list of files from an input file list 
        /// </summary>
        public List<InputFileList.Data> InputFileListData
        {
            get
            {
                List<InputFileList.Data> retVal = new List<InputFileList.Data>();
                // GetFullPath comes first so a relative list name such as "a.txt" still yields a
                // directory.
                string parentDir = Path.GetDirectoryName(Path.GetFullPath(fileName));
                DecoratorStreamFactory dataFileStreamFactory = new DecoratorStreamFactory(
                    new FileStreamFactory(parentDir));
                foreach (string line in System.IO.File.ReadAllLines(fileName))
                {
                    // RemoveEmptyEntries drops empty fields, so blank or all-tab lines give zero
                    // columns and are skipped, and "a.wav\t\tx" gives ["a.wav", "x"], shifting
                    // later column indexes.
                    InputFileList.Data data = new Data()
                    {
                        Columns = line.Split(new char[] { dataSeparator }, StringSplitOptions.RemoveEmptyEntries)
                    };
                    if (data.Columns.Length > 0)
                    {
                        bool atleastOneDataFileWasFound = false;
                        string dataFileName = data.Columns[0];
                        string dataFilePath = Path.Combine(parentDir, dataFileName);
                        if (supportWildCard)
                        {
                            string directory = Path.GetDirectoryName(dataFilePath);
                            if (Directory.Exists(directory))
                            {
                                // Only the file-name part is the pattern: "audio\*.wav" searches
                                // parentDir\audio for *.wav, and zero matches leaves the flag
                                // false.
                                foreach (string dataFile in Directory.GetFiles(directory, Path.GetFileName(dataFilePath)))
                                {
                                    atleastOneDataFileWasFound = true; 
                                    data.DataStreams.Add(dataFileStreamFactory.GetStream(dataFile,
                                        FileMode.Open, FileAccess.Read, FileShare.Read, 1024,
                                        false, -1));
                                }
                            }
                        }
                        else
                        {
                            try
                            {
                                // Only FileNotFoundException becomes the error below; any other
                                // exception from opening reaches the caller unchanged.
                                data.DataStreams.Add(dataFileStreamFactory.GetStream(dataFileName,
                                    FileMode.Open, FileAccess.Read, FileShare.Read, 1024, false, -1));
                                // Set after Add, so the flag is true only once a stream was really
                                // opened.
                                atleastOneDataFileWasFound = true;
                            }
                            catch (System.IO.FileNotFoundException)
                            {
                            }
                        }
                        if (atleastOneDataFileWasFound == false)
                        {
                            // The streams opened for earlier lines are closed, as the caller
                            // never gets them.
                            foreach (InputFileList.Data opened in retVal)
                            {
                                opened.DataStreams.ForEach(stream => stream.Dispose());
                            }
                            throw new ToolsException(string.Format("Invalid file path" +
                                " - a valid source file does not exist at {0} .", dataFilePath));
                        }
                        retVal.Add(data);
                    }
                }
                // Reached when every line of the list was blank.
                if (retVal.Count == 0)
                {
                    throw new ToolsException("No files found in " + fileName);
                }
                return retVal;
            }
        }

        /// <summary>
        /// Columns holds the split line with the file name at index 0; DataStreams holds one stream
        /// per opened file.
        /// </summary>
        public class Data
        {
            public Data()
            {
                DataStreams = new List<Stream>();
            }
            public List<Stream> DataStreams { get; set; }
            public string[] Columns { get; set; }
        }
    }
}
