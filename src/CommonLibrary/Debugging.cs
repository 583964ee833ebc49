using System.Diagnostics;

namespace CommonLibrary
{
    /// <summary>
    /// Trace output of the libraries: every event goes to the "CommonLibrary" trace source, whose
    /// level and listeners the application configuration (system.diagnostics) sets.
    /// </summary>
    public static class Debugging
    {
        public const int TRACE_ERROR = 2;
        public const int TRACE_WARNING = 4;
        public const int TRACE_ASTERISK = 16;
        public const int TRACE_INIT_OBJECT = 32;
        public const int TRACE_FINISH_OBJECT = 33;
        public const int MAIN_APP_TRACE = 100;
        public const int UNIT_FAILURE_TRACE = 101;
        public const int EXCEPTION_TRACE = 102;
        public const int TELEMETRY_TRACE = 103;
        public const int SOFTWARE_ERROR_TRACE = 104;
        public const int TC_FUNCTION_START = 200;
        public const int TC_ON_ENTRY = 201;
        public const int TC_ON_EXIT = 202;
        public const int TC_START = 203;
        public const int TC_STOP = 204;
        public const int TC_AUDIO = 205;
        public const int TC_EXCEPTION = 206;
        public const int TC_RECEIVE_ERROR = 207;

        /// <summary>
        /// Ids of the standard trace messages.
        /// </summary>
        public static class ResourceStrings
        {
            public const int TRACE_VERBOSE_CALL_METHOD = 300;
            public const int TRACE_ERROR_GENERAL_ERROR = 301;
        }

        private static readonly TraceSource traceSource = new TraceSource("CommonLibrary", SourceLevels.Warning);

        public static void TRACE_EVENT(TraceEventType eventType, int id, string message)
        {
            traceSource.TraceEvent(eventType, id, message);
        }
    }

    /// <summary>Trace ids by verbosity.</summary>
    public static class LogVerbosity
    {
        public const int ERROR = 2;
        public const int ENTRY_EXIT = 16;
    }

    /// <summary>Trace ids by subject.</summary>
    public static class LogFilter
    {
        public const int Error = 400;
        public const int Method = 401;
        public const int EventHandling = 402;
        public const int EventDetails = 403;
        public const int Stream = 404;
        public const int Rtp = 405;
    }

    /// <summary>Trace ids of device events.</summary>
    public static class eEventId
    {
        public const int DEVICE = 500;
        public const int CRASH = 501;
    }
}
