// Stand-in for the outside package RENBEVIA.Foundation.Logger: writes each log line to standard error.
using System;
using System.Collections.Generic;

namespace RENBEVIA.Foundation.Logger
{
    public enum LogChannels
    {
        Default
    }

    public interface IAppCenterTracker
    {
        void TrackEvents(string category, Dictionary<string, string> properties);
    }

    public static class Log
    {
        public static void Message(string text, string source = null) => Write("INFO", text, source);

        public static void Warning(string text, string source = null) => Write("WARN", text, source);

        public static void Error(string text, string source = null) => Write("ERROR", text, source);

        public static void Exception(Exception exception, string source = null, LogChannels logChannel = LogChannels.Default, string context = null)
        {
            Write("EXCEPTION", $"{exception.GetType().Name}: {exception.Message} {context}", source);
        }

        private static void Write(string level, string text, string source)
        {
            Console.Error.WriteLine(string.IsNullOrEmpty(source) ? $"{level} {text}" : $"{level} [{source}] {text}");
        }
    }
}
