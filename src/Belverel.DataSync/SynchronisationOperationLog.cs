/*
 * Default log used by SynchronisationOperation: it discards every message and only counts those
 * logged with Error severity.
 */
using Belverel.DataSync.Interfaces;

namespace Belverel.DataSync
{
    public class SynchronisationOperationLog : IDataSourceLog
    {
        public int ErrorCount { get; set; }

        public void LogEvent(LogSeverity severity, string source, string message, string stacktrace, string context)
        {
            if (severity == LogSeverity.Error)
            {
                ErrorCount++;
            }
        }
    }
}
