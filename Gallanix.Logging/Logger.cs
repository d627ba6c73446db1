/*
 * Implements ILogger by formatting each message and writing it as one line through Trace, so the
 * text goes to whatever Trace listeners are set up.
 */
using System;
using System.Diagnostics;

namespace Gallanix.Logging
{
    /// <summary>Writes each line with time, level and the class name through Trace.</summary>
    public class Logger<T> : ILogger
    {
        public static ILogger Create()
        {
            return new Logger<T>();
        }

        public void Debug(string format, params object[] args) => Write("DEBUG", format, args);

        public void Info(string format, params object[] args) => Write("INFO", format, args);

        public void Warning(string format, params object[] args) => Write("WARNING", format, args);

        public void Error(string format, params object[] args) => Write("ERROR", format, args);

        /// <summary>
        /// The exception is formatted with its ToString, which puts its type, message and stack
        /// trace on the line. For example, Error(e, "KA3005P_1") logs "ERROR KA3005P: KA3005P_1:
        /// System.TimeoutException ...".
        /// </summary>
        public void Error(Exception exception, string message) => Write("ERROR", "{0}: {1}", new object[] { message, exception });

        private static void Write(string level, string format, object[] args)
        {
            // With no arguments the format is written as it stands, so braces in a plain message
            // cannot make string.Format throw.
            var text = args == null || args.Length == 0 ? format : string.Format(format, args);
            Trace.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {typeof(T).Name}: {text}");
        }
    }
}
