/*
 * Logs a Warning-level "Ping" entry with the current local time, on a one-hour span given to
 * BaseWorker. The timer starts from the constructor, and a logging failure is caught and logged as
 * an error.
 */
using System;
using Awesome.Worker.Base;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Serilog;

namespace Plugin.App.Workers
{
    [Precreation]
    public class SentryPingWorker : BaseWorker, IWorker
    {
        public SentryPingWorker(ILogger logger) : base("SentryPingWorker", TimeSpan.FromHours(1), false, logger)
        {
            Start();
        }

        public override void Elapsed()
        {
            try
            {
                Logger.Warning("Ping {PingTime}", DateTimeOffset.Now);
            }
            catch (Exception e)
            {
                Logger.Error(e, e.Message);
            }
        }
    }
}
