/*
 * Appends readable entries to crash.log, one block per call, for unhandled errors and the
 * breadcrumb's reports. Each block opens with a 72-character rule, a local timestamp and the
 * source, then an optional message and the exception text; Info writes a short event entry.
 */
using System.IO;
using System.Text;

namespace Dorroren.WinUI;

internal static class CrashLog
{
    private static readonly object SyncRoot = new();
    /// <summary>
    /// Fixed once from the application's base directory, so later working-directory changes do not
    /// move the log.
    /// </summary>
    private static readonly string Path = System.IO.Path.Combine(AppContext.BaseDirectory, "crash.log");

    /// <summary>
    /// Appends an informational entry (not an error): the rule and timestamp, the event name and
    /// message, then one "key: value" line per field.
    /// </summary>
    public static void Info(string eventName, string message, IReadOnlyDictionary<string, string?>? fields = null)
    {
        try
        {
            var builder = new StringBuilder();
            builder.Append('=', 72).AppendLine();
            builder.Append('[').Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append("] ");
            builder.Append(eventName).Append(": ").AppendLine(message);
            foreach (var (key, value) in fields ?? new Dictionary<string, string?>())
                builder.Append("  ").Append(key).Append(": ").AppendLine(value ?? "<null>");
            lock (SyncRoot)
            {
                File.AppendAllText(Path, builder.ToString(), Encoding.UTF8);
            }
        }
        catch
        {
            // Logging must never fail the caller.
        }
    }

    public static void AppendUnhandled(
        string source,
        Exception? exception,
        string? message = null,
        bool? terminating = null,
        object? exceptionObject = null)
    {
        try
        {
            var builder = new StringBuilder();
            builder.Append('=', 72).AppendLine();
            builder.Append('[').Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append("] ");
            builder.Append(source).Append(" unhandled exception");

            // Omitted when null; otherwise printed as True or False.
            if (terminating.HasValue)
                builder.Append(" (terminating=").Append(terminating.Value).Append(')');

            builder.AppendLine();

            if (!string.IsNullOrWhiteSpace(message))
                builder.AppendLine($"Message: {message}");

            // An Exception takes precedence; exceptionObject covers payloads that are not
            // Exceptions, and with neither a placeholder line is written.
            if (exception is not null)
            {
                builder.AppendLine(exception.ToString());
            }
            else if (exceptionObject is not null)
            {
                builder.Append("Exception object: ").Append(exceptionObject.GetType().FullName);
                builder.Append(": ").AppendLine(exceptionObject.ToString());
            }
            else
            {
                builder.AppendLine("<no exception object>");
            }

            // Serializes appends within the process so concurrent entries do not interleave.
            lock (SyncRoot)
            {
                File.AppendAllText(Path, builder.ToString(), Encoding.UTF8);
            }
        }
        catch
        {
            // Never let crash logging take the process down a second time.
        }
    }
}
