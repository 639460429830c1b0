namespace Zenrerix.SDK;

/// <summary>
/// Appends one line per call to its log file: the time, the level and the message.
/// </summary>
public class Logger(string path)
{
    public void Debug(string message) => Write("DEBUG", message);

    public void Warn(string message) => Write("WARN", message);

    public void Fatal(string message) => Write("FATAL", message);

    /**
     * Error writes the message followed by the exception
     */
    public void Error(Exception exception, string message) => Write("ERROR", message + " " + exception);

    private void Write(string level, string message)
    {
        File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{Environment.NewLine}");
    }
}
