/*
 * Writes log lines from every logger it creates into one UTF-8 text file, rotating it once it
 * reaches 2 MiB and keeping up to three older copies. All writes share one lock, so rotation and
 * appends from different categories never interleave. Entries below Information are dropped, and
 * after Dispose all further entries are ignored.
 */
using System.Globalization;
using System.Text;
using Microsoft.Extensions.Logging;

namespace SiteToestemming.Service;

public sealed class BoundedFileLoggerProvider : ILoggerProvider
{
    private const long MaximumBytes = 2 * 1024 * 1024;
    private const int RetainedFiles = 3;
    private readonly object _gate = new();
    private readonly string _path;
    private bool _disposed;

    public BoundedFileLoggerProvider(string path)
    {
        _path = path;
        // Creates the log folder up front, so later appends do not fail on a missing directory.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    }

    public ILogger CreateLogger(string categoryName) => new BoundedFileLogger(this, categoryName);

    public void Dispose()
    {
        _disposed = true;
    }

    private void Write(string category, LogLevel level, EventId eventId, string message, Exception? exception)
    {
        if (_disposed || level < LogLevel.Information)
        {
            return;
        }

        lock (_gate)
        {
            RotateIfNeeded();
            // Line breaks become spaces so each entry, including its exception text, occupies
            // exactly one line of the file.
            var sanitized = message.Replace('\r', ' ').Replace('\n', ' ');
            // Fields are tab-separated: round-trip UTC timestamp, level, event id, category, then
            // the message.
            var line = string.Create(CultureInfo.InvariantCulture, $"{DateTimeOffset.UtcNow:O}\t{level}\t{eventId.Id}\t{category}\t{sanitized}");
            if (exception is not null)
            {
                line += "\t" + exception.GetType().Name + ": " + exception.Message.Replace('\r', ' ').Replace('\n', ' ');
            }

            File.AppendAllText(_path, line + Environment.NewLine, new UTF8Encoding(false));
        }
    }

    private void RotateIfNeeded()
    {
        // The size check runs before appending, so the live file can exceed 2 MiB by one entry
        // before the next write rotates it.
        if (!File.Exists(_path) || new FileInfo(_path).Length < MaximumBytes)
        {
            return;
        }

        // Shifting runs from the highest suffix down: with three retained files, .3 is deleted, .2
        // becomes .3, .1 becomes .2, then the live file becomes .1.
        var oldest = _path + "." + RetainedFiles;
        if (File.Exists(oldest))
        {
            File.Delete(oldest);
        }

        for (var index = RetainedFiles - 1; index >= 1; index--)
        {
            var source = _path + "." + index;
            if (File.Exists(source))
            {
                File.Move(source, _path + "." + (index + 1));
            }
        }

        File.Move(_path, _path + ".1");
    }

    private sealed class BoundedFileLogger : ILogger
    {
        private readonly BoundedFileLoggerProvider _owner;
        private readonly string _category;
        public BoundedFileLogger(BoundedFileLoggerProvider owner, string category)
        {
            _owner = owner;
            _category = category;
        }

        /// <summary>
        /// Scopes are not supported, and their state never appears in the output.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (IsEnabled(logLevel))
            {
                // The formatted message is passed with the exception, which Write appends as its
                // type name and message only.
                _owner.Write(_category, logLevel, eventId, formatter(state, exception), exception);
            }
        }
    }
}
