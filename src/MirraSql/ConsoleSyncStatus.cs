using Belverel.DataSync;
using Belverel.DataSync.Interfaces;
using System;
using System.Text;

/// <summary>
///     Implementation of <see cref="IDataSynchronizationStatus" /> that maps progress,
///     continue flag, and failure flag onto CLI output.
/// </summary>
/// <remarks>
///     Initializes a new instance of the <see cref="ConsoleSyncStatus" /> class.
/// </remarks>
/// <param name="log">The data source log.</param>
/// <param name="projectName">Project display name (required).</param>
/// <param name="projectDescription">Optional project description (may be null).</param>
/// <exception cref="ArgumentNullException">Thrown when a required argument is null.</exception>
public sealed class ConsoleSyncStatus(IDataSourceLog log, string projectName, string projectDescription)
    : IDataSynchronizationStatus
{
    private readonly string _projectDescription = projectDescription;
    /// <summary>
    /// The description may be null, but the name and the log are required and are checked here.
    /// </summary>
    private readonly string _projectName = projectName ?? throw new ArgumentNullException(nameof(projectName));
    private readonly IDataSourceLog _log = log ?? throw new ArgumentNullException(nameof(log));
    private bool _continueProcessing;
    private bool _failOnError;

    /// <summary>
    ///     Gets or sets whether the synchronization should continue processing.
    /// </summary>
    public bool ContinueProcessing
    {
        get => _continueProcessing;
        set => _continueProcessing = value;
    }

    /// <summary>
    ///     Gets or sets whether the synchronization should fail when an error occurs.
    /// </summary>
    public bool FailOnError
    {
        get => _failOnError;
        set => _failOnError = value;
    }

    /// <summary>
    ///     Report progress of the sync operation. Renders a simple text progress bar.
    /// </summary>
    public void Progress(int total, int value)
    {
        RenderProgressBar(value, total, _projectDescription);
    }

    /// <summary>
    ///     Display a log message.
    /// </summary>
    public void Message(string message)
    {
        // Message logs at Info and LogMessage at Debug, both tagged with the project name.
        _log.LogEvent(LogSeverity.Info, _projectName, message);
    }

    /// <summary>
    ///     Log a message.
    /// </summary>
    public void LogMessage(string message)
    {
        _log.LogEvent(LogSeverity.Debug, _projectName, message);
    }

    private static void RenderProgressBar(int current, int total, string label)
    {
        // Nothing is drawn when the total is zero or negative or the value overshoots it, which
        // also keeps the fill count inside 0..barWidth and avoids a division by zero.
        if (total <= 0 || current > total) return;
        double percent = (double)current / total * 100.0;
        const int barWidth = 30;
        // Truncates rather than rounds, so the bar is only full at 100%; for example 7 of 20 gives
        // 35.0% and 10 filled cells out of 30.
        int filled = (int)((double)current / total * barWidth);

        StringBuilder sb = new StringBuilder();
        sb.Append('[');
        sb.Append(new string('█', filled));
        sb.Append(new string('░', barWidth - filled));
        sb.Append(']');
        sb.Append(string.Format(" {0} - {1:0.0}%", label, percent));
        string line = sb.ToString();
        // The carriage return rewrites the same console line, and the trailing spaces pad to the
        // buffer width minus one so a shorter line hides leftovers of a longer one without
        // wrapping to a new line.
        Console.Write('\r' + line + new string(' ', Math.Max(0, Console.BufferWidth - line.Length - 1)));
    }
}
