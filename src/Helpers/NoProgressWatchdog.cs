using System;
using System.Threading;

namespace GarleTro.Helpers
{
    // Calls back once when no progress was reported for the timeout.
    // Start arms it; Reset (a new state) and a growing byte count re-arm it; Stop disarms it.
    public class NoProgressWatchdog
    {
        private readonly int _timeoutMs;
        private readonly Action _onNoProgress;
        private readonly object _lock = new object();
        private Timer _timer;
        private long _lastBytesReceived;

        public NoProgressWatchdog(int timeoutMs, Action onNoProgress)
        {
            _timeoutMs = timeoutMs;
            _onNoProgress = onNoProgress;
        }

        public void Start()
        {
            lock (_lock)
            {
                _timer?.Dispose();
                _lastBytesReceived = 0;
                _timer = new Timer(OnTimeout, null, _timeoutMs, Timeout.Infinite);
            }
        }

        // Progress of another kind (a state change): re-arm, and count the next download from zero.
        public void Reset()
        {
            lock (_lock)
            {
                _lastBytesReceived = 0;
                _timer?.Change(_timeoutMs, Timeout.Infinite);
            }
        }

        // Only bytes beyond the last report count as progress.
        public void ReportBytesReceived(long bytesReceived)
        {
            lock (_lock)
            {
                if (bytesReceived <= _lastBytesReceived)
                {
                    return;
                }

                _lastBytesReceived = bytesReceived;
                _timer?.Change(_timeoutMs, Timeout.Infinite);
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        private void OnTimeout(object state)
        {
            lock (_lock)
            {
                if (_timer == null)
                {
                    return;
                }

                _timer.Dispose();
                _timer = null;
            }

            _onNoProgress();
        }
    }
}
