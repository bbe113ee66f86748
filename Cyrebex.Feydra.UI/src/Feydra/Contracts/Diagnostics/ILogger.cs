/*
 * Logs an exception with its message, or a leveled entry as a format string with parameters, and
 * reads recent lines back.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Cyrebex.Feydra.Contracts.Diagnostics
{
    [ComVisible(false)]
    public enum LogType
    {
        Info,
        Warn,
        Error
    }

    [ComVisible(false)]
    public interface ILogger
    {
        void Log(string message, Exception ex);
        void Log(LogType logType, string message, params object[] parameters);
        IEnumerable<string> GetRecentLogLines();
    }
}
