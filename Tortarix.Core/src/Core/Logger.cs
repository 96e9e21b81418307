/*
 * Static logging helpers: Debug, Info, Warn and Error write timestamped lines to the console,
 * which the type redirects to a log file in the data folder. Fatal appends to a separate crash
 * file instead.
 */
namespace Tortarix.Core;

using System.Diagnostics;
using System.IO;

public class Logger
{
    /// <summary>
    /// Runs once, on first use of Logger, so AppPaths.Initialize must run earlier for the
    /// development folder to apply. The file is truncated on each run and shared for reading, and
    /// any failure leaves console output unchanged.
    /// </summary>
    static Logger()
    {
        try
        {
            var logPath = Path.Combine(AppPaths.LocalAppData, "tortarix.log");
            Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
            Console.SetOut(new StreamWriter(new FileStream(logPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true });
        }
        catch { }
    }

    public static void Debug(string message) => Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [DEBUG]   {message}");
    public static void Error(string message) => Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [ERROR]   {message}");
    public static void Fatal(string message, Exception? ex = null)
    {
        try
        {
            var crashPath = Path.Combine(AppPaths.LocalAppData, "crash.log");
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [FATAL]   {message}";
            if (ex is not null)
                line += $"\n  Exception: {ex.GetType().FullName}: {ex.Message}\n  {ex.StackTrace}";
            line += "\n";
            File.AppendAllText(crashPath, line);
        }
        catch { }
    }
    public static void Info(string message) => Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [INFO]   {message}");
    public static void Warn(string message) => Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [WARN]   {message}");
}
