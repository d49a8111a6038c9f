namespace Belverel.DataSync.Interfaces
{
    public interface IDataSynchronizationStatus
    {
        bool ContinueProcessing { get; set; }

        bool FailOnError { get; set; }

        void Progress(int max, int value);

        void Message(string message);

        void LogMessage(string message);
    }
}
