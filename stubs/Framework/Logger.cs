// Stand-in for the framework's logger (Torritix.Asimov.Logger): every log line goes to standard
// error as "LEVEL Logger - message [exception]". While a DebugLogProvider traces, lines are also
// appended to its trace file.
using System;
using System.IO;

namespace Torritix.Asimov.Logger
{
    /// <summary>A named logger.</summary>
    public interface ILog
    {
        void Debug(object message);
        void Info(object message);
        void Warn(object message);
        void Warn(object message, Exception exception);
        void Error(object message);
        void Error(object message, Exception exception);
    }

    /// <summary>Hands out loggers named after a type.</summary>
    public static class LogManager
    {
        private static readonly object _Lock = new object();

        /// <summary>File that every log line is also appended to, or null.</summary>
        internal static string TraceFile { get; set; }

        public static ILog GetLogger(Type type)
        {
            return new Log(type.Name);
        }

        internal static void Write(string level, string name, object message, Exception exception)
        {
            string line = $"{DateTime.Now:HH:mm:ss.fff} {level} {name} - {message}";
            if (exception != null)
            {
                line += " [" + exception.GetType().Name + ": " + exception.Message + "]";
            }
            lock (_Lock)
            {
                Console.Error.WriteLine(line);
                if (TraceFile != null)
                {
                    File.AppendAllText(TraceFile, line + Environment.NewLine);
                }
            }
        }

        private sealed class Log : ILog
        {
            private readonly string _Name;

            public Log(string name)
            {
                _Name = name;
            }

            public void Debug(object message) => Write("DEBUG", _Name, message, null);
            public void Info(object message) => Write("INFO", _Name, message, null);
            public void Warn(object message) => Write("WARN", _Name, message, null);
            public void Warn(object message, Exception exception) => Write("WARN", _Name, message, exception);
            public void Error(object message) => Write("ERROR", _Name, message, null);
            public void Error(object message, Exception exception) => Write("ERROR", _Name, message, exception);
        }
    }
}
