/*
 * Appends timestamped, level-tagged lines to a dated log file in a Logs folder under the data
 * root.
 */
using System.IO;

namespace Talmerel.Services;

public class LogService
{
    private readonly string _logDirectory;
    private readonly string _logFilePath;
    private readonly object _lock=new();

    public LogService(string? dataRoot=null)
    {
        var root=dataRoot??Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),"BelveZo","Talmerel");
        _logDirectory=Path.Combine(root,"Logs");

        Directory.CreateDirectory(_logDirectory);

        // The date comes from construction time, so an instance keeps writing to the same file
        // after midnight.
        _logFilePath=Path.Combine(
            _logDirectory,
            $"Talmerel_{DateTime.Now:yyyy-MM-dd}.log");
    }

    public string LogDirectory=>_logDirectory;

    public void Info(string message)=>Write("INFO",message);

    public void Warning(string message)=>Write("WARNING",message);

    public void Error(string message)=>Write("ERROR",message);

    public void Error(string message,Exception exception)
    {
        // The exception's ToString text, with its type, message and stack trace, follows on the
        // next line.
        Write("ERROR",$"{message}{Environment.NewLine}{exception}");
    }

    private void Write(string level,string message)
    {
        // Timestamps use local time.
        var line=
            $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] " +
            $"[{level}] {message}{Environment.NewLine}";

        // The lock serialises writes from threads that share this instance only; it does not
        // coordinate separate instances or processes.
        lock(_lock)
        {
            File.AppendAllText(_logFilePath,line);
        }
    }
}
