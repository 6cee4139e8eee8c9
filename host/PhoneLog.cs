// The stand-in phone's log: each entry printed at once, in order with what the phone prints.
using System;
using Microsoft.Extensions.Logging;

namespace MobileThinClient.Host
{
    /// <summary>
    /// Acts as its own factory. Each CreateLogger returns a logger that has the new category but
    /// the same print action, and every level is enabled.
    /// </summary>
    public class PhoneLog : ILoggerFactory, ILogger
    {
        private readonly Action<string> print;
        private readonly string category;

        public PhoneLog(Action<string> print, string category = null)
        {
            this.print = print;
            this.category = category;
        }

        public ILogger CreateLogger(string categoryName) => new PhoneLog(print, categoryName);

        public void AddProvider(ILoggerProvider provider)
        {
        }

        public void Dispose()
        {
        }

        public IDisposable BeginScope<TState>(TState state) => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        /// <summary>
        /// Every entry prints at once as "log LEVEL CATEGORY: message", through the phone's locked
        /// writer.
        /// </summary>
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            => print($"log {logLevel} {category}: {formatter(state, exception)}");
    }
}
