using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Diagnostics;
namespace WindowsDBHelper
{
    /// <summary>
    /// This class contains all the generic utility functions needed 
    /// by the library to run.  
    /// </summary>
    public static class Util
    {
        /// <summary>
        /// Off by default, so Trace writes only to the debug window until EnableCrashLogger is
        /// called; the flag is static and shared by every caller.
        /// </summary>
        static bool Crash_Logger = false;

        /// <summary>
        /// Get Crash Log *.txt file name
        /// </summary>
        public static string CrashLogFileName = "CrashLogDBHelper.txt";

        /// <summary>
        /// Get Crash Log *.txt file path
        /// </summary>
        public static string CrashLogFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), CrashLogFileName);


        /// <summary>
        /// Write course of execution in debug window
        /// </summary>
        /// <param name="message">Conatins logs</param>
        public static void Trace(string message)
        {
            // Write message in debug window
            Debug.WriteLine(message);
            // Check Crash Logger is Active
            if (Crash_Logger)
            {
                // Write in crash log text file
                Log(message);
            }
        }

        /// <summary>
        /// Write log to crash log *.txt file 
        /// </summary>
        /// <param name="logData">Contains log message</param>
        public static void Log(string logData)
        {
            // Every failure here is swallowed, so logging can never break the database call that
            // is tracing.
            try
            {
                // Write2File opens with FileMode.Open, which needs the file to exist already, so
                // it is created first and its handle closed at once.
                if (!File.Exists(CrashLogFilePath))
                {
                    // Create crash log text file
                    using (File.Create(CrashLogFilePath)) { }
                }
                // Write Log in crash log text file
                Write2File("Log: " + logData + "\n");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Write in txt file
        /// </summary>
        /// <param name="content">Contains Text to write in crash log text file</param>
        private static void Write2File(string content, bool append = true)
        {
            try
            {
                // FileMode.Open keeps the existing contents; with append false the writer starts
                // at offset 0 and overwrites bytes in place without truncating the rest.
                using (var fileStream = new FileStream(CrashLogFilePath, FileMode.Open, FileAccess.ReadWrite))
                {
                    using (StreamWriter sw = new StreamWriter(fileStream))
                    {
                        if (append)
                        {
                            // The seek runs before anything is written, so the writer's buffered
                            // text lands at the end of the file.
                            fileStream.Seek(0, SeekOrigin.End);
                        }
                        sw.Write(content);
                    }
                }
            }
            catch (Exception)
            {
                // Only the file name is reported, not the full path or the exception.
                Debug.WriteLine("Failed to Write file : '" + CrashLogFileName + "'");
            }

        }

        /// <summary>
        /// Enable Crash Logger flag for crash log text file
        /// </summary>
        public static void EnableCrashLogger()
        {
            Crash_Logger = true;
        }

        /// <summary>
        /// Disable Crash Logger flag for crash log text file
        /// </summary>
        public static void DisableCrashLogger()
        {
            Crash_Logger = false;
        }

    }
}
