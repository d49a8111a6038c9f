/*
 * Adapts trace-style calls onto an IDataSourceLog: each Write, WriteLine and TraceInformation
 * overload logs at Information, TraceWarning at Warning and TraceError at Error, with null source,
 * stack trace and context. Write and WriteLine behave identically, since the log has no notion of
 * lines.
 */
using Belverel.DataSync.Interfaces;

namespace Belverel.DataSync
{
    public class SynchronisationTraceWriter : ITraceWriter
    {
        private readonly IDataSourceLog _log;

        public SynchronisationTraceWriter(IDataSourceLog log)
        {
            _log = log;
        }

        public void Write(object obj)
        {
            // A null object is passed on as a null message rather than formatted.
            _log.LogEvent(LogSeverity.Information, null, obj != null ? obj.ToString() : null, null, null);
        }

        public void Write(string s)
        {
            _log.LogEvent(LogSeverity.Information, null, s, null, null);
        }

        public void Write(string format, params object[] args)
        {
            // Formatting happens before logging, so a placeholder index beyond args throws
            // FormatException and nothing is logged.
            _log.LogEvent(LogSeverity.Information, null, string.Format(format, args), null, null);
        }

        public void WriteLine(object obj)
        {
            _log.LogEvent(LogSeverity.Information, null, obj != null ? obj.ToString() : null, null, null);
        }

        public void WriteLine(string s)
        {
            _log.LogEvent(LogSeverity.Information, null, s, null, null);
        }

        public void WriteLine(string format, params object[] args)
        {
            _log.LogEvent(LogSeverity.Information, null, string.Format(format, args), null, null);
        }

        public void TraceError(string message)
        {
            // Error severity means the default operation log counts this call in its ErrorCount.
            _log.LogEvent(LogSeverity.Error, null, message, null, null);
        }

        public void TraceError(string format, params object[] args)
        {
            _log.LogEvent(LogSeverity.Error, null, string.Format(format, args), null, null);
        }

        public void TraceInformation(string message)
        {
            _log.LogEvent(LogSeverity.Information, null, message, null, null);
        }

        public void TraceInformation(string format, params object[] args)
        {
            _log.LogEvent(LogSeverity.Information, null, string.Format(format, args), null, null);
        }

        public void TraceWarning(string message)
        {
            _log.LogEvent(LogSeverity.Warning, null, message, null, null);
        }

        public void TraceWarning(string format, params object[] args)
        {
            _log.LogEvent(LogSeverity.Warning, null, string.Format(format, args), null, null);
        }
    }
}
