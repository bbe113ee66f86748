/*
 * Queues formatted log messages and writes them from a single background thread to a daily file in
 * the Log directory under the data folder. The queue, its lock, the wake-up event, the thread
 * reference and the shutdown flag are all static. Every instance therefore feeds one queue and one
 * thread, which uses the data folder of the instance that started it. On each wake-up the writer
 * waits half a second to gather more messages, then drains the queue, choosing the file from each
 * message's own timestamp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Cyrebex.Feydra.Contracts.Diagnostics;
using Cyrebex.Feydra.Contracts.Environment;
using System.Threading;

namespace Cyrebex.Feydra.Engine.Diagnostics
{
    public class BackgroundBatchLogger : ILogger
    {
        public BackgroundBatchLogger(IApplicationEnvironment applicationEnv)
        {
            this._applicationEnv = applicationEnv;
            this.StartLogWriter();
        }
        private class LogMessage
        {
            public LogMessage() 
            { 
                // The time is taken when the message is queued, not when it is written, so a batch
                // delayed by the writer keeps its original times.
                this.LogTime = DateTime.Now; 
            }
            public DateTime LogTime { get; private set; }
            public string Message { get; set; }
        }
        private static Queue<LogMessage> _messageQueue = new Queue<LogMessage>();
        private static object _queueLock = new object();
        private static AutoResetEvent _queueSignal = new AutoResetEvent(false);

        IApplicationEnvironment _applicationEnv;
        public void Log(string message, Exception ex)
        {
            // Each exception adds two ERROR lines. The recursion repeats this for each inner
            // exception under the message Inner Exception:.
            this.Log(LogType.Error, "{0}", message);
            this.Log(LogType.Error, "Exception {0}({1})\r\n{2}", ex.Message, ex.GetType().Name, ex.StackTrace);
            if (ex.InnerException != null)
                this.Log("Inner Exception:", ex.InnerException);
        }

        public void Log(LogType logType, string message, params object[] parameters)
        {
            // LogType.Error with format {0} and argument x queues ERROR - x, and the writer later
            // prefixes the time as HH:mm:ss.fff.
            this.QueueLogMessage(logType.ToString().ToUpper() + " - " + string.Format(message, parameters));
        }

        private void QueueLogMessage(string message)
        {
            lock (_queueLock)
                _messageQueue.Enqueue(new LogMessage() { Message = message});
            // The event is set after the lock is released. AutoResetEvent merges several Sets into
            // one wake-up, which is enough because the writer drains the whole queue each time.
            _queueSignal.Set();
        }
        private void StartLogWriter()
        {
            lock (_queueLock)
            {
                // The check under _queueLock means a second instance or a restart starts no extra
                // writer while one is running.
                if (_logWriterThread == null)
                {
                    _shutdownLogger = false;
                    _logWriterThread = new Thread(LogWriterThreadMain);
                    _logWriterThread.Name = Constants.APP_NAME + " Log Writer";
                    _logWriterThread.Start();
                }
            }
        }
        public void ShutdownLogger()
        {
            _shutdownLogger = true;
            _queueSignal.Set();
            // Waits at most one second for the writer to finish its final drain and exit.
            if (_logWriterThread != null)
                _logWriterThread.Join(1000);
        }
        private void LogWriterThreadMain()
        {
            try
            {
                string logDirectory = Path.Combine(this._applicationEnv.DataFolder, "Log");
                if (!Directory.Exists(logDirectory))
                {
                    Directory.CreateDirectory(logDirectory);
                }
                DateTime logDate = DateTime.MinValue;
                string logFilename = null;

                while (!_shutdownLogger)
                {
                    _queueSignal.WaitOne();
                    // Skipping the sleep on shutdown lets the final drain below run at once.
                    if (!_shutdownLogger)
                    {   // Wait for more messages before proccessing them
                        Thread.Sleep(500);
                    }
                    while (true)
                    {
                        LogMessage message = null;
                        lock (_queueLock)
                        {
                            if (_messageQueue.Any())
                                message = _messageQueue.Dequeue();
                            else
                                break;
                        }
                        // A file name is computed only when a message's date differs from the
                        // previous one, so a batch spanning midnight splits across two files. The
                        // name is the app name followed by the date as yyyyMMdd.
                        if (logDate != message.LogTime.Date)
                        {
                            logFilename = Path.Combine(logDirectory, string.Format("{0}{1:yyyyMMdd}.log", Constants.APP_NAME, message.LogTime));
                            logDate = message.LogTime.Date;
                            _currentLogFilename = logFilename;
                        }
                        File.AppendAllText(logFilename, string.Format("{0:HH:mm:ss.fff} {1}\r\n", message.LogTime, message.Message));
                    }
                }
                _logWriterThread = null;
            }
            catch (Exception ex)
            {
                // The failure is only queued, and it reaches disk once a restarted writer drains
                // the queue.
                this.Log("LogWriter failed",ex);
                _logWriterThread = null;
                Thread.Sleep(1000);
                // The counter is static and never reset. The checks at 0 through 4 pass, so the
                // writer restarts at most five times per process.
                if (_logWriterRetryCount++ < 5)
                {
                    this.StartLogWriter();
                }
            }
        }

        static string _currentLogFilename = null;
        static Thread _logWriterThread = null;
        private static int _logWriterRetryCount = 0;
        static bool _shutdownLogger = false;

        public IEnumerable<string> GetRecentLogLines()
        {
            List<string> lines = new List<string>();
            // Before the writer has chosen a file, today's name is derived the same way the writer
            // derives it.
            if (_currentLogFilename == null)
            {
                string logDirectory = Path.Combine(this._applicationEnv.DataFolder, "Log");
                _currentLogFilename = Path.Combine(logDirectory, string.Format("{0}{1:yyyyMMdd}.log", Constants.APP_NAME, DateTime.Now));
            }
            if (!File.Exists(_currentLogFilename))
                return lines;

            // FileShare.ReadWrite lets this read run while the writer appends.
            using (FileStream fileStream = File.Open(_currentLogFilename, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite))
            {
                using (StreamReader log = new StreamReader(fileStream))
                {
                    // For a file over 4096 bytes only the last 4096 bytes are read, and the first
                    // line there, which may be partial, is discarded.
                    if (fileStream.Length > 4096)
                    {
                        fileStream.Seek(-4096, SeekOrigin.End);
                        log.ReadLine();
                    }
                    while (!log.EndOfStream)
                        lines.Add(log.ReadLine());
                }
            }
            while (lines.Count > 30)
                lines.RemoveAt(0);

            return lines;
        }
    }
}
