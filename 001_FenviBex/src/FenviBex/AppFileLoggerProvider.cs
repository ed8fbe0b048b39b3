/*
 * An ILogger provider whose loggers keep only Warning and above. Each message, plus any exception
 * text, passes through LogSanitizer and is then appended by AppErrorLog.Append to app.log as
 * "level category: text". Scopes return null, and disposal has nothing to release.
 */
using Microsoft.Extensions.Logging;

namespace FenviBex;

/// <summary>Grava os avisos e erros do ILogger em &lt;logs&gt;/app.log, já sem dados pessoais.</summary>
public sealed class AppFileLoggerProvider : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName) => new FileLogger(categoryName);

    public void Dispose() { }

    private sealed class FileLogger(string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Warning;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
                return;
            var text = LogSanitizer.Message(formatter(state, exception)) + (exception is null ? "" : " " + LogSanitizer.ExceptionText(exception));
            AppErrorLog.Append("app.log", $"{logLevel} {category}: {text}");
        }
    }
}
