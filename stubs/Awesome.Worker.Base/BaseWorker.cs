// Stand-in for Awesome.Worker.Base, which is not served: a worker whose timer calls Elapsed
// every interval from Start until it is disposed.
using System;
using System.Threading;
using Serilog;

namespace Awesome.Worker.Base
{
    public abstract class BaseWorker : IDisposable
    {
        private readonly TimeSpan _interval;
        private readonly bool _elapseOnStart;
        private Timer _timer;

        protected BaseWorker(string name, TimeSpan interval, bool elapseOnStart, ILogger logger)
        {
            _interval = interval;
            _elapseOnStart = elapseOnStart;
            Logger = logger.ForContext("Worker", name);
        }

        protected ILogger Logger { get; }

        public void Start()
        {
            _timer = new Timer(state => Elapsed(), null, _elapseOnStart ? TimeSpan.Zero : _interval, _interval);
        }

        public abstract void Elapsed();

        public void Dispose()
        {
            _timer?.Dispose();
        }
    }
}
