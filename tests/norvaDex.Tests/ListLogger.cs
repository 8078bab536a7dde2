using Microsoft.Extensions.Logging;

namespace norvaDex.Tests
{
    /// <summary>
    /// Keeps every message logged through it, at every level.
    /// </summary>
    public class ListLogger<T> : ILogger<T>
    {
        private readonly List<string> _messages = new();

        public List<string> Messages
        {
            get
            {
                lock (_messages)
                {
                    return _messages.ToList();
                }
            }
        }

        public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            lock (_messages)
            {
                _messages.Add(formatter(state, exception));
            }
        }
    }
}
