// Stand-in for SharpRaven.Data.SentryEvent (SharpRaven is not served here): the exception a RavenClient reports.
using System;

namespace SharpRaven.Data
{
    public class SentryEvent
    {
        public SentryEvent(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }
}
