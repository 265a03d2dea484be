/*
 * A Serilog sink that turns each event into a Sentry event through its own SentryClient, keeping
 * the exception, the rendered message and a mapped level. Disposal flushes pending events for up
 * to five seconds, then closes the client.
 */
using System;
using Sentry;
using Serilog.Core;
using Serilog.Events;

namespace Plugin.Sdk.Logging
{
    /// <summary>Hands Serilog's events (warnings and errors) to Sentry; the options carry the DSN, the release and the tags.</summary>
    public sealed class SentrySink : ILogEventSink, IDisposable
    {
        private readonly SentryClient _client;

        public SentrySink(SentryOptions options)
        {
            _client = new SentryClient(options);
        }

        public void Emit(LogEvent logEvent)
        {
            _client.CaptureEvent(new SentryEvent(logEvent.Exception)
            {
                Message = logEvent.RenderMessage(),
                Level = logEvent.Level == LogEventLevel.Fatal ? SentryLevel.Fatal
                    : logEvent.Level == LogEventLevel.Error ? SentryLevel.Error
                    : SentryLevel.Warning
            });
        }

        public void Dispose()
        {
            _client.Flush(TimeSpan.FromSeconds(5));
            _client.Dispose();
        }
    }
}
