/*
 * Records each formatted message so that tests can inspect them or wait on them; WaitFor polls the
 * copy that Messages returns.
 */
using Microsoft.Extensions.Logging;

namespace norvaDex.Tests
{
    /// <summary>
    /// Keeps every message logged through it, at every level. OnLog sees each message before it
    /// is kept.
    /// </summary>
    public class ListLogger<T> : ILogger<T>
    {
        private readonly List<string> _messages = new();

        public Action<string> OnLog { get; set; } = _ => { };

        public List<string> Messages
        {
            get
            {
                lock (_messages)
                {
                    // The copy is taken under the lock, so callers can enumerate it while other
                    // threads keep logging.
                    return _messages.ToList();
                }
            }
        }

        public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            var message = formatter(state, exception);
            // OnLog runs before the lock is taken, so a slow hook delays only the thread that
            // logs, not readers of Messages.
            OnLog(message);
            lock (_messages)
            {
                _messages.Add(message);
            }
        }

        /// <summary>
        /// Polls every 50 ms, up to 200 times, which is about ten seconds. It returns quietly if
        /// the text never shows up, so the caller's asserts fail instead.
        /// </summary>
        public void WaitFor(string text)
        {
            for (var i = 0; i < 200 && !Messages.Any(x => x.Contains(text)); i++)
            {
                Thread.Sleep(50);
            }
        }
    }
}
