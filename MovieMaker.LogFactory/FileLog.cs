/*
 * Writes through File.AppendAllText, which opens and closes the file for each entry.
 */
using MovieMaker.LogFactory.ITF;
using System;
using System.IO;

namespace MovieMaker.LogFactory
{
    /// <summary>
    /// Appends each entry as one line to a log file.
    /// </summary>
    public class FileLog : ILog
    {
        private readonly string _fileName;

        public FileLog(string fileName)
        {
            _fileName = fileName;
        }

        public void Log(LogType logType, string message, Exception exception = null)
        {
            // TrimEnd drops the trailing space left when there is no exception.
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {logType} {message} {exception}".TrimEnd();
            lock (this)
            {
                // Newlines, as in a stack trace, become spaces so an entry stays on one line.
                File.AppendAllText(_fileName, line.Replace(Environment.NewLine, " ") + Environment.NewLine);
            }
        }
    }
}
