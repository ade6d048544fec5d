// Stand-in for SLib.Logger (the company's logging library, not served by any registry):
// the members the service calls, writing each entry to the console.
using System;

namespace SLib.Logger
{
    public interface ILogWrapper
    {
        bool IsDebugEnabled { get; }
        void Debug(object message, Exception exception = null);
        void DebugFormat(string format, params object[] args);
        void Info(object message);
        void InfoFormat(string format, params object[] args);
        void Warn(object message, Exception exception = null, bool notify = true);
        void WarnFormat(string format, params object[] args);
        void Error(object message, Exception exception = null);
        void ErrorFormat(string format, params object[] args);
    }

    public static class LogWrapperManager
    {
        public static ILogWrapper GetLogWrapper(Type type) => new ConsoleLogWrapper(type?.Name);

        private class ConsoleLogWrapper : ILogWrapper
        {
            private static readonly object m_Locker = new object();
            private readonly string m_Name;

            public ConsoleLogWrapper(string name) { m_Name = name; }

            public bool IsDebugEnabled => true;
            public void Debug(object message, Exception exception = null) => Write("DEBUG", message, exception);
            public void DebugFormat(string format, params object[] args) => Write("DEBUG", string.Format(format, args), null);
            public void Info(object message) => Write("INFO", message, null);
            public void InfoFormat(string format, params object[] args) => Write("INFO", string.Format(format, args), null);
            public void Warn(object message, Exception exception = null, bool notify = true) => Write("WARN", message, exception);
            public void WarnFormat(string format, params object[] args) => Write("WARN", string.Format(format, args), null);
            public void Error(object message, Exception exception = null) => Write("ERROR", message, exception);
            public void ErrorFormat(string format, params object[] args) => Write("ERROR", string.Format(format, args), null);

            private void Write(string level, object message, Exception exception)
            {
                lock (m_Locker)
                {
                    Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2} - {3}{4}", DateTime.Now, level, m_Name, message,
                        exception == null ? string.Empty : Environment.NewLine + exception);
                }
            }
        }
    }
}
