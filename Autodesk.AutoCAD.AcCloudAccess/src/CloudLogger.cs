using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;


namespace Autodesk.AutoCAD.AcCloudAccess
{
    /// <summary>
    /// Singleton that passes interop log lines to one background consumer, so callers never block
    /// on file writes.
    /// </summary>
    class CloudLogger : AcCloudFsMgd.CFSLoggerStrategy
    {
        private BlockingCollection<string> _logMessages;
        Task _task = null;
        private StreamWriter _fileLogger = null;
        private int _processId = Process.GetCurrentProcess().Id;
        private string _processName = Process.GetCurrentProcess().ProcessName;

        /// <summary>
        /// Construct a new instance of CloudLogger that immediately starts a task to write log messages to the file logger.
        /// </summary>
        private CloudLogger()
        {
            // The writer may be null, and the consumer then drains messages without writing them.
            _fileLogger = App.theApp.FileLogger;

            // collect log messages into _logMessages
            _logMessages = new BlockingCollection<string>();

            // start a task that will service the _logMessages collection, pulling a message out and writing it to the appropriate destination.
            _task = Task.Run(() =>
            {
                try
                {
                    // Force wait for _logMessages to provide a message.
                    // GetConsumingEnumerable() on a BlockingCollection will enter a "wait" state until the CompleteAdding() method has been called.
                    foreach (string message in _logMessages.GetConsumingEnumerable())
                    {
                        // A failed write loses that message only, and the queue is still drained.
                        try
                        {
                            if (_fileLogger != null)
                                _fileLogger.WriteLine(message);
                        }
                        catch { }
                    }
                }
                catch { } // the BlockingCollection will throw InvalidOperationExceptions when CompleteAdding() is called, be prepared to catch them.
            });
        }

        /// <summary>
        /// Once CompleteAdding has run, any later raw or writeLog call makes Add throw
        /// InvalidOperationException.
        /// </summary>
        public void Cleanup()
        {
            try
            {
                // by calling CompleteAdding() we cause any running task to complete and terminate successfully, handling exceptions for some reason
                _logMessages.CompleteAdding();
                // The consumer writes what is still queued before the writer is flushed and
                // disposed.
                _task.Wait();

            if (_fileLogger != null)
            {
                    _fileLogger.Flush();
                    _fileLogger.Dispose();
                }
            }
            catch { }
        }


        /// <summary>
        /// Write a pre-formatted log message to the service
        /// </summary>
        public override void raw(string message)
        {
            _logMessages.Add(message);
        }

        /// <summary>
        /// Write all raw log messages
        /// </summary>
        public void rawStrings(List<string> messages)
        {
            messages.ForEach(value => { this._logMessages.Add(value); });
        }

        public override void debug(string file, int line, string message)
        {
            this.writeLog("DEBUG", file, line.ToString(), message);
        }

        public override void error(string file, int line, string message)
        {
            this.writeLog("ERROR", file, line.ToString(), message);
        }

        public override void info(string file, int line, string message)
        {
            this.writeLog("INFO", file, line.ToString(), message);
        }

        public override void warn(string file, int line, string message)
        {
            this.writeLog("WARN", file, line.ToString(), message);
        }

        public void uiError(string message)
        {
            string logMsg = "[ERROR] [UI]: " + message;
            this._logMessages.Add(logMsg);
        }

        private void writeLog(string type, string file, string line, string message)
        {
            // Example: "2024-01-02T03:04:05.678Z [acad:1234 7] [ERROR] file.cpp:42 msg". The
            // message is trimmed, and a null message throws.
            string logMsg = $"{getPrefix()} [{type}] {file}:{line} {message.Trim()}";
            this._logMessages.Add(logMsg);
        }

        private string getPrefix()
        {
            // The value is UTC, so the literal Z suffix is correct.
            string dateString = String.Format("{0:yyyy-MM-ddTHH:mm:ss.fffZ}", DateTime.UtcNow);
            int threadId = Thread.CurrentThread.ManagedThreadId;

            string prefix = $"{dateString} [{_processName}:{_processId} {threadId}]";

            return prefix;
        }

        #region SINGLETON

        /// <summary>
        /// Created when the type is first used, which starts the consumer task at the same time.
        /// </summary>
        public static CloudLogger Instance { get; private set; } = new CloudLogger();

        #endregion
    }
}
