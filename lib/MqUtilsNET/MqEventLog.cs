/*
 * Writes log lines prefixed with Source: information goes to the trace listeners with its level in
 * brackets, and warnings and errors go to standard error. The exception overload logs the
 * exception's full text and returns the same exception, so a caller can log and throw it in one
 * statement.
 */
using System;
using System.Diagnostics;

namespace MqUtilsNET
{
    /// <summary>
    /// The application's log: information goes to the trace listeners, warnings and errors to the error output.
    /// </summary>
    public static class MqEventLog
    {
        public enum EventLogLevel
        {
            Normal = 1,
            ApplicationInformation = 2,
            Medium = 3,
            Detailed = 4,
            Verbose = 5,
            SubRoutine = 6,
            Diagnostic = 7,
            Full = 8,
            Debug = 9
        }

        public static string Source { get; set; } = "Census";

        public static void LogInformation(string message, EventLogLevel level = EventLogLevel.Normal)
        {
            // With the defaults, LogInformation("started") writes "Census [Normal] started",
            // because the level prints by its enum name.
            Trace.WriteLine(Source + " [" + level + "] " + message);
        }

        public static void LogWarning(string message, EventLogLevel level = EventLogLevel.Normal)
        {
            Console.Error.WriteLine(Source + " warning: " + message);
        }

        public static void LogError(string message, EventLogLevel level = EventLogLevel.Normal)
        {
            Console.Error.WriteLine(Source + " error: " + message);
        }

        public static Exception LogError(Exception ex)
        {
            LogError(ex.ToString());
            return ex;
        }
    }
}
