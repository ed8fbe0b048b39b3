using Microsoft.Extensions.Logging;

namespace FenviBex;

/// <summary>Grava os avisos e erros do ILogger em &lt;logs&gt;/app.log, já sem dados pessoais.</summary>
public sealed class AppFileLoggerProvider(string logsDirectory) : ILoggerProvider
{
    private readonly object _gate = new();

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    public void Dispose() { }

    private void Append(string line)
    {
        try
        {
            lock (_gate)
            {
                Directory.CreateDirectory(logsDirectory);
                File.AppendAllText(Path.Combine(logsDirectory, "app.log"), line + Environment.NewLine);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private sealed class FileLogger(AppFileLoggerProvider provider, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Warning;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
                return;
            var text = LogSanitizer.Message(formatter(state, exception)) + (exception is null ? "" : " " + LogSanitizer.ExceptionText(exception));
            provider.Append($"[{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}] {logLevel} {category}: {text}");
        }
    }
}
