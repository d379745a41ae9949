/*
 * Appends formatted log statements to rotating log files, using LogRotator to choose the current
 * file, open its writer and start a new file once the size limit is reached. The limits come from
 * a static FilePersistorConfig shared by all instances. The static UpdateConfig stores that
 * config, then the instance applies it to its rotator, creating one if the earlier attempt failed.
 * On the worker thread, FormatAndPersist gathers statements into one string and writes it whenever
 * the running size reaches the limit, rotating right after. File access is serialized by locking
 * the rotator.
 */
namespace IxsaRix.LogPersisters
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using IxsaRix.Constants;
    using IxsaRix.LogUtils;
    using IxsaRix.LoggerEngine;
    using IxsaRix.LoggerExceptions;
    using IxsaRix.UserHelperClasses;

    internal class FileLogPersister : BaseLogPersister
    {
        /// <summary>
        /// Stays null if CreateLogRotator fails, and UpdateConfig tries to create it again.
        /// </summary>
        private LogRotator logRotator;
        private static IPersistor properties;

        internal FileLogPersister()
            : base()
        {
            this.CreateLogRotator();
        }

        public void UpdateConfig()
        {
            lock (this)
            {
                try
                {
                    if (this.logRotator == null)
                    {
                        this.CreateLogRotator();
                    }
                    else
                    {
                        this.logRotator.UpdateLogRotator(this.GetMaxNumberOfLogFiles(), this.GetMaxFileSize());
                    }
                }
                catch (Exception e)
                {
                    LoggerUtils.HandleException(e);
                }
            }
        }

        private void CreateLogRotator()
        {
            try
            {
                this.logRotator = new LogRotator(this.GetMaxNumberOfLogFiles(), this.GetMaxFileSize());
            }
            catch (Exception e)
            {
                // Errors are only reported, leaving logRotator null instead of failing the
                // constructor.
                LoggerUtils.HandleException(e);
            }
        }

        public static void UpdateConfig(IPersistor newPersisterConfig, FileLogPersister fileLogPersister)
        {
            // The config is stored before the instance update because GetMaxNumberOfLogFiles and
            // GetMaxFileSize read this field.
            FileLogPersister.properties = newPersisterConfig;
            if (fileLogPersister != null)
            {
                fileLogPersister.UpdateConfig();
            }
        }

        internal override string Format(LogStatement rawStatement)
        {
            try
            {
                return LogFormatterUtils.FormatString(rawStatement, false);
            }
            catch (LoggerException ex)
            {
                throw new LogFormatException(ex, false);
            }
        }

        internal override void FormatAndPersist(List<LogStatement> logStatements)
        {
            var currentLogFile = this.logRotator.GetCurrentLogFile();

            // Starts from the file's current length, read synchronously, so text already on disk
            // counts toward the limit.
            ulong byteCount = currentLogFile.GetBasicPropertiesAsync().AsTask().Result.Size;
            String formattedString = "";
            string statementFormatted;
            foreach (LogStatement rawStatement in logStatements)
            {
                try
                {
                    statementFormatted = this.Format(rawStatement);
                    formattedString += statementFormatted + "\n";
                    // Adds the statement's character count plus one for the newline. Example: the
                    // file is at 900, the limit is 1000 and two 49-character statements add 50
                    // each. The count reaches 1000 after the second, so both are written and the
                    // file rotates.
                    byteCount += (uint)(statementFormatted.Length + 1);
                    if (byteCount >= this.logRotator.maxFileSize)
                    {
                        this.Persist(formattedString);
                        // Reset because the text that follows goes to the newly created file. If
                        // this was the last statement, byteCount stays 0 and the final write below
                        // is skipped, since nothing is left pending.
                        byteCount = 0;
                        formattedString = "";
                        lock (this.logRotator)
                        {
                            this.logRotator.RotateLogFile();
                        }
                    }
                }
                catch (LogFormatException logFormatException)
                {
                    this.HandleLogFormatException(logFormatException);
                }
                catch (LogPersistException ex)
                {
                    this.HandleLogPersistException(ex);
                }
            }

            if (byteCount != 0)
            {
                this.Persist(formattedString);
            }
        }

        internal override void Persist(string formattedstring)
        {
            try
            {
                // Locking the rotator keeps a write from interleaving with RotateLogFile swapping
                // the writer.
                lock (this.logRotator)
                {
                    StreamWriter fileWriter = this.logRotator.GetFileWriter();
                    this.WriteToFile(fileWriter, formattedstring);
                }
            }
            catch (LoggerException ex)
            {
                // Any LoggerException, including a file-path error from GetFileWriter, is re-coded
                // as FileLogPersisterIOException and marked not to exit.
                LoggerException persisterExceptionObj = new LoggerException(LoggerExceptionCodes.FileLogPersisterIOException, ex.Message, ex);
                throw new LogPersistException(persisterExceptionObj, false);
            }
        }

        private void WriteToFile(StreamWriter writer, string formattedString)
        {
            try
            {
                writer.WriteLine(formattedString);
                // Flushed after every write so the text does not stay in the writer's buffer.
                writer.Flush();
            }
            catch (IOException ex)
            {
                throw new LoggerException(LoggerExceptionCodes.FileLogPersisterIOException, ex);
            }
        }

        internal int GetMaxNumberOfLogFiles()
        {
            // properties must be null or a FilePersistorConfig, because any other config type
            // makes this cast throw. An unset value falls back to 10 files.
            var filePersistorProperties = (FilePersistorConfig)properties;
            if (filePersistorProperties?.MaxNumberOfLogFiles != null)
            {
                return (int)filePersistorProperties.MaxNumberOfLogFiles;
            }

            return 10;
        }

        internal int GetMaxFileSize()
        {
            // An unset or null config falls back to LoggerConstants.DefaultMaxLogfileSizeBytes.
            var filePersistorProperties = (FilePersistorConfig)properties;
            if (filePersistorProperties?.MaxFileSize != null)
            {
                return (int)filePersistorProperties.MaxFileSize;
            }

            return LoggerConstants.DefaultMaxLogfileSizeBytes;
        }
    }
}
