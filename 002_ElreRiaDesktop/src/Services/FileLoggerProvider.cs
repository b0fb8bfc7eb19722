using System.IO;
using Microsoft.Extensions.Logging;

namespace ElreRia.Desktop.Services;

/// <summary>Writes the log to one file a day in the data folder's logs directory.</summary>
public sealed class FileLoggerProvider(string folder) : ILoggerProvider
{
    private readonly object _lock = new();

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    public void Dispose() { }

    private void Write(string category, LogLevel level, string message, Exception? ex)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {category} : {message}{(ex is null ? "" : Environment.NewLine + ex)}{Environment.NewLine}";
        // Pages log from several threads; a log that cannot be written never stops the caller.
        lock (_lock)
        {
            try { File.AppendAllText(Path.Combine(folder, $"elreria-{DateTime.Now:yyyyMMdd}.log"), line); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    private sealed class FileLogger(FileLoggerProvider provider, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (IsEnabled(logLevel)) provider.Write(category, logLevel, formatter(state, exception), exception);
        }
    }
}
