// Stand-in for the maker's SaciLog library: each entry is written as one line to standard output.
using System;
using System.Collections.Generic;

namespace SaciLog
{
    public enum TraceEventType { Critical, Error, Information, Verbose, Start, Stop }

    public class LogEntry
    {
        public string Message { get; }
        public TraceEventType Severity { get; }
        public string Title { get; }

        public LogEntry(string message, string category, int priority, int eventId, TraceEventType severity, string title, IDictionary<string, object> properties)
        {
            Message = message;
            Severity = severity;
            Title = title;
        }
    }

    public static class Logger
    {
        public static void Write(LogEntry entry)
        {
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}: {3}", DateTime.Now, entry.Severity, entry.Title, entry.Message);
        }
    }
}
