/*
 * Logging with four levels; only LogError takes an exception, and that exception may be null.
 */
using System;

namespace Skipper.Interfaces
{
    public interface ILog
    {
        void LogDebug(string message);

        void LogInformation(string message);

        void LogError(string message, Exception? ex);

        void LogWarning(string message);
        void EnableConsole();
    }
}
