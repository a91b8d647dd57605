// Stand-in for SharpRaven's RavenClient (SharpRaven is not served here): hands each event on to the Sentry package.
using System;

namespace SharpRaven
{
    public class RavenClient
    {
        private static readonly TimeSpan kFlushTimeout = TimeSpan.FromSeconds(5);

        private readonly Sentry.SentryClient _client;

        public RavenClient(string dsn)
        {
            _client = new Sentry.SentryClient(new Sentry.SentryOptions
            {
                Dsn = dsn
            });
        }

        public string Release { get; set; }

        // Sends the event to Sentry and waits for it to leave (SharpRaven sent synchronously); returns the event id.
        public string Capture(Data.SentryEvent @event)
        {
            var sentryEvent = new Sentry.SentryEvent(@event.Exception)
            {
                Release = Release
            };
            Sentry.SentryId id = _client.CaptureEvent(sentryEvent);
            _client.FlushAsync(kFlushTimeout).Wait();
            return id.ToString();
        }
    }
}
