/*
 * Gives each type a logger that tags every line with its level and the type's simple name, without
 * the namespace. All four ILog methods funnel into one Write.
 */
using System;

namespace Torritix.Asimov.Logger
{
    public interface ILog
    {
        void Info(string message);

        void Warn(string message);

        void Error(string message);

        void Error(string message, Exception exception);
    }

    /// <summary>
    /// Hands out loggers that write each line, with its level and the type's name, to standard
    /// error.
    /// </summary>
    public static class LogManager
    {
        public static ILog GetLogger(Type type)
        {
            return new ConsoleLog(type.Name);
        }

        private sealed class ConsoleLog : ILog
        {
            private readonly string _Name;

            public ConsoleLog(string name)
            {
                _Name = name;
            }

            public void Info(string message)
            {
                Write("INFO", message);
            }

            public void Warn(string message)
            {
                Write("WARN", message);
            }

            public void Error(string message)
            {
                Write("ERROR", message);
            }

            public void Error(string message, Exception exception)
            {
                // The exception goes on its own line after the message, in the text that
                // Exception's ToString gives.
                Write("ERROR", message + Environment.NewLine + exception);
            }

            private void Write(string level, string message)
            {
                // For example, Warn("low") from a logger for LocalSystem prints "WARN LocalSystem:
                // low".
                Console.Error.WriteLine($"{level} {_Name}: {message}");
            }
        }
    }
}
