using System;
using System.Threading;

namespace Melretro.SQLelements.Common.Helpers
{
    /// <summary>
    /// Calls its callback on a pool thread every interval while started; the first call comes one
    /// interval after Start.
    /// </summary>
    public sealed class ServiceTimer : IDisposable
    {
        private readonly Timer timer;
        private readonly int interval;

        public ServiceTimer(TimerCallback callback, int intervalMilliseconds)
        {
            interval = intervalMilliseconds;
            timer = new Timer(callback, null, Timeout.Infinite, Timeout.Infinite);
        }

        public void Start()
        {
            timer.Change(interval, interval);
        }

        public void Stop()
        {
            timer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        public void Dispose()
        {
            timer.Dispose();
        }
    }
}
