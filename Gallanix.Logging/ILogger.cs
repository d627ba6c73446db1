/*
 * Declares the logging calls used across the program: four levels that take a format with
 * arguments, plus an error overload that takes an exception.
 */
using System;

namespace Gallanix.Logging
{
    public interface ILogger
    {
        void Debug(string format, params object[] args);
        void Info(string format, params object[] args);
        void Warning(string format, params object[] args);
        void Error(string format, params object[] args);
        void Error(Exception exception, string message);
    }
}
