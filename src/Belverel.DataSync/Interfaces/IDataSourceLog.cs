namespace Belverel.DataSync.Interfaces
{
    public enum LogSeverity
    {
        Debug,
        Info,
        Information,
        Warning,
        Error
    }

    public interface IDataSourceLog
    {
        int ErrorCount { get; }

        void LogEvent(LogSeverity severity, string source, string message, string stacktrace, string context);

        /// <summary>
        /// Logs without a stack trace or context.
        /// </summary>
        void LogEvent(LogSeverity severity, string source, string message)
        {
            LogEvent(severity, source, message, null, null);
        }
    }
}
