/*
 * Keeps a capped list of time-named log files in the log dump folder and hands out a writer for
 * the newest one. UpdateLogRotator rebuilds the list from disk, deletes the earliest names beyond
 * the cap and picks the current file. RotateLogFile closes the writer, creates a new file and
 * deletes the oldest one if the list is over the cap. GetFileWriter reuses one open writer until
 * CloseFileWriter releases it. Storage calls run synchronously by blocking on their results, and
 * FileLogPersister locks this object around writing and rotating.
 */
namespace IxsaRix.LogUtils
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using IxsaRix.LoggerEngine;
    using IxsaRix.LoggerExceptions;
    using Windows.Storage;

    internal class LogRotator
    {
        private string logFileNamePrefix = "IxsaRix";
        private const string logsDumpLocation = "IxsaRix";
        /// <summary>
        /// The list is kept oldest first by name, and the first entry is the one deleted whenever
        /// the cap is exceeded.
        /// </summary>
        private LinkedList<StorageFile> logfilesGeneratedTillNow;
        /// <summary>
        /// The maximum number of log files kept.
        /// </summary>
        private int queueSize;
        /// <summary>
        /// Public so that FileLogPersister can compare its running size against it.
        /// </summary>
        public uint maxFileSize;
        private StorageFile lastLogfile;
        private StorageFolder localFolder;
        /// <summary>
        /// Null whenever no file is open. GetFileWriter and CloseFileWriter set and clear it
        /// together with stream.
        /// </summary>
        private StreamWriter lastLogFileWriter = null;
        private Stream stream;

        private string localDirectory = LoggerUtils.GetLogDumpLocation(logsDumpLocation);

        internal LogRotator(int maxNumberOfLogFiles, int maxLogFileSize)
        {
            this.UpdateLogRotator(maxNumberOfLogFiles, maxLogFileSize);
        }

        internal void UpdateLogRotator(int maxNumberOfLogFiles, int maxLogFileSize)
        {
            // Starts from an empty list on every call, so afterwards the list reflects only what
            // is on disk now.
            this.logfilesGeneratedTillNow = new LinkedList<StorageFile>();
            this.queueSize = maxNumberOfLogFiles;
            this.maxFileSize = (uint)maxLogFileSize;
            List<StorageFile> files = new List<StorageFile>();

            // The dump folder is created here as well as on activation, because a file persister
            // config can be set before the file persister is activated. If the folder still does
            // not exist, localFolder stays null and GetNewLogFile returns null, leaving no current
            // file.
            LoggerUtils.CreateLogsDumpLocation(logsDumpLocation);
            if (System.IO.Directory.Exists(localDirectory))
            {
                localFolder = StorageFolder.GetFolderFromPathAsync(localDirectory).AsTask().Result;
                foreach (StorageFile file in localFolder.GetFilesAsync().AsTask().Result)
                {
                    // The prefix and the .log extension are matched without regard to case, so
                    // other files in the folder are left alone.
                    if (file.DisplayName.ToLower().StartsWith(logFileNamePrefix.ToLower()) && file.FileType.ToLower().EndsWith(".log".ToLower()))
                    {
                        files.Add(file);
                    }
                }
            }
            else
            {
                LoggerUtils.Log("No directory exist with given path" + localDirectory);
            }

            if (files.Count > 0)
            {
                StorageFile[] filesarray = new StorageFile[files.Count];
                filesarray = files.ToArray();
                // Sorted by lower-cased name, and the first name in this order is treated as the
                // oldest.
                Array.Sort(filesarray, (arg0, arg1) => arg0.DisplayName.ToLower().CompareTo(arg1.DisplayName.ToLower()));
                foreach (StorageFile file in filesarray)
                {
                    this.logfilesGeneratedTillNow.AddLast(file);
                }

                // Example: a cap of 10 with 12 matching files deletes the first two names. A cap
                // of 0 or less empties the list, so a fresh file is created below.
                while (this.logfilesGeneratedTillNow.Count > this.queueSize)
                {
                    StorageFile fileToDelete = this.logfilesGeneratedTillNow.First.Value;
                    this.logfilesGeneratedTillNow.RemoveFirst();
                    // The deletion is started and not awaited.
                    fileToDelete.DeleteAsync();
                }
            }
            // With no file kept, a new one is created. Otherwise writing continues in the last
            // file in name order.
            if (this.logfilesGeneratedTillNow.Count == 0)
            {
                this.lastLogfile = this.GetNewLogFile();
            }
            else
            {
                this.lastLogfile = this.logfilesGeneratedTillNow.Last();
            }
        }

        /// <summary>
        /// The name is built from the current time; a second file created with the same timestamp
        /// text gets a numbered name, so it neither overwrites the earlier file nor stands twice
        /// in the list.
        /// </summary>
        private StorageFile GetNewLogFile()
        {
            string dateTime = DateTime.Now.ToString(DateTimeUtils.GetCurrentTimeStamp());

            string filename = logFileNamePrefix + dateTime + ".log";

            StorageFile file = null;
            if (localFolder != null)
            {
                file = localFolder.CreateFileAsync(filename, CreationCollisionOption.GenerateUniqueName).AsTask().Result;
                // The new file is appended at the end so it counts as the newest, and
                // RotateLogFile trims the list afterwards.
                this.logfilesGeneratedTillNow.AddLast(file);
            }

            return file;
        }

        internal void RotateLogFile()
        {
            // The old writer is flushed and closed first, so its buffered text lands in the old
            // file and GetFileWriter opens a fresh stream on the new one.
            this.CloseFileWriter();
            this.lastLogfile = this.GetNewLogFile();
            this.lastLogFileWriter = this.GetFileWriter();
            // Each rotation adds at most one file, so removing one keeps the count at the cap.
            // Example: with a cap of 10, ten files plus the new one make 11, and the oldest is
            // deleted.
            if (this.logfilesGeneratedTillNow.Count > this.queueSize)
            {
                StorageFile fileToDelete = this.logfilesGeneratedTillNow.First.Value;
                this.logfilesGeneratedTillNow.RemoveFirst();
                fileToDelete.DeleteAsync();
            }
        }

        internal StorageFile GetCurrentLogFile()
        {
            return this.lastLogfile;
        }

        internal StreamWriter GetFileWriter()
        {
            // Reuses the open writer, seeking to the end in case the stream position has moved.
            if (this.lastLogFileWriter != null && this.stream != null)
            {
                this.stream.Seek(0, SeekOrigin.End);
                return this.lastLogFileWriter;
            }

            try
            {
                var lastLoggFile = this.GetCurrentLogFile();
                this.stream = lastLoggFile.OpenStreamForWriteAsync().Result;
                this.lastLogFileWriter = new StreamWriter(stream);
                // A freshly opened stream starts at the beginning. Seeking to the end makes writes
                // append to the existing text instead of overwriting it.
                this.stream.Seek(0, SeekOrigin.End);
            }
            catch (Exception ex)
            {
                // Any failure here, including a null current file, becomes
                // FileLogPersisterFilePathException. It carries the original's inner exception,
                // not the original itself.
                throw new LoggerException(LoggerExceptionCodes.FileLogPersisterFilePathException, ex.Message, ex.InnerException);
            }

            return this.lastLogFileWriter;
        }

        internal void CloseFileWriter()
        {
            try
            {
                if (this.lastLogFileWriter != null)
                {
                    // Flushing before Dispose writes out the buffered text. Both fields are set to
                    // null so the next GetFileWriter opens a new stream.
                    lastLogFileWriter.Flush();
                    lastLogFileWriter.Dispose();
                    lastLogFileWriter = null;
                }

                if (this.stream != null)
                {
                    this.stream.Dispose();
                    this.stream = null;
                }
            }
            catch (IOException ex)
            {
                throw new LoggerException(LoggerExceptionCodes.FileLogPersisterWriterCloseException, ex.Message, ex.InnerException);
            }
        }
    }
}
