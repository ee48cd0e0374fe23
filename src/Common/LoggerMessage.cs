/*
 * Static helpers wrap Logger.Write so that each call writes one entry at a fixed TraceEventType,
 * always with the "Trace" category string and event number 1. The value argument is never logged
 * itself. Only its runtime type name is used, as a message prefix and as a later constructor
 * argument, so passing null throws before anything is written.
 */
using SaciLog;

namespace Migrador.Common {
    public class LoggerMessage<T> {

        /// <summary>
        /// Unlike the other helpers, the message here has no type-name prefix: methodName "Load"
        /// and msg "ok" give "Load - ok".
        /// </summary>
        public static void loggerInfo(string methodName, string msg, T value) {

            Logger.Write(new LogEntry(string.Format("{0} - {1}", methodName, msg)
                                      , "Trace"
                                      , 3, 1, TraceEventType.Information, value.GetType().Name, null));
        }

        public static void loggerStart(string methodName, string msg, T value) {

            Logger.Write(new LogEntry(string.Format("{0}: {1} - {2}", value.GetType().Name, methodName, msg)
                                      , "Trace"
                                      , 2, 1, TraceEventType.Start, value.GetType().Name, null));
        }

        public static void loggerStop(string methodName, string msg, T value) {

            Logger.Write(new LogEntry(string.Format("{0}: {1} - {2}", value.GetType().Name, methodName, msg)
                                      , "Trace"
                                      , 2, 1, TraceEventType.Stop, value.GetType().Name, null));
        }

        public static void loggerError(string methodName, string msg, T value) {

            Logger.Write(new LogEntry(string.Format("{0}: {1} - {2}", value.GetType().Name, methodName, msg)
                                      , "Trace"
                                      , 1, 1, TraceEventType.Error, value.GetType().Name, null));
        }

        public static void loggerCritical(string methodName, string msg, T value) {

            Logger.Write(new LogEntry(string.Format("{0}: {1} - {2}", value.GetType().Name, methodName, msg)
                                      , "Trace"
                                      , 0, 1, TraceEventType.Critical, value.GetType().Name, null));
        }

        /// <summary>
        /// The numeric argument goes from 0 for Critical, 1 for Error, 2 for Start and Stop and 3
        /// for Information up to 4 here.
        /// </summary>
        public static void loggerVerbose(string methodName, string msg, T value) {

            Logger.Write(new LogEntry(string.Format("{0}: {1} - {2}", value.GetType().Name, methodName, msg)
                                      , "Trace"
                                      , 4, 1, TraceEventType.Verbose, value.GetType().Name, null));
        }
    }
}
