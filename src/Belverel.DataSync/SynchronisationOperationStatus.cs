/*
 * Default status passed to the destination writer: it holds the cancel and fail-on-error flags,
 * ignores progress, and sends messages to Log, which must be set before Message or LogMessage is
 * called.
 */
using Belverel.DataSync.Interfaces;

namespace Belverel.DataSync
{
    public class SynchronisationOperationStatus : IDataSynchronizationStatus
    {
        public IDataSourceLog Log { get; set; }

        public bool ContinueProcessing { get; set; } = true;

        public bool FailOnError { get; set; } = true;

        public SynchronisationOperationStatus()
        {
        }

        public SynchronisationOperationStatus(IDataSourceLog log)
        {
            Log = log;
        }

        public void Progress(int max, int value)
        {
        }

        public void Message(string message)
        {
            Log.LogEvent(LogSeverity.Information, null, message, null, null);
        }

        public void LogMessage(string message)
        {
            // Logged as Error, so the default operation log counts it.
            Log.LogEvent(LogSeverity.Error, null, message, null, null);
        }
    }
}
