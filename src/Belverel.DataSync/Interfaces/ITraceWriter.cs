namespace Belverel.DataSync.Interfaces
{
    public interface ITraceWriter
    {
        void Write(object obj);

        void Write(string s);

        void Write(string format, params object[] args);

        void WriteLine(object obj);

        void WriteLine(string s);

        void WriteLine(string format, params object[] args);

        void TraceError(string message);

        void TraceError(string format, params object[] args);

        void TraceInformation(string message);

        void TraceInformation(string format, params object[] args);

        void TraceWarning(string message);

        void TraceWarning(string format, params object[] args);
    }
}
