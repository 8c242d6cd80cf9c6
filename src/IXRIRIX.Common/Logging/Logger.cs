/*
 * Writes log lines to the console in the form "HH:mm:ss.fff [LEVEL] message", using local time to
 * the millisecond and a level tag of INFO or ERROR.
 */
using System;

namespace IXRIRIX.Common.Logging
{
    public static class Logger
    {
        public static void Info(string message)
        {
            Write("INFO", message);
        }

        public static void Error(string message)
        {
            Write("ERROR", message);
        }

        private static void Write(string level, string message)
        {
            Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{level}] {message}");
        }
    }
}
