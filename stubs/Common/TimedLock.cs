// Stand-in for the PELDEBEX.Utils.Common library (not available here): a lock that gives up.
using System;
using System.Threading;

namespace PELDEBEX.Utils.Common
{
    public struct TimedLock : IDisposable
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
        private readonly object _target;

        private TimedLock(object target)
        {
            _target = target;
        }

        /// <summary>Enters the lock, or throws a TimeoutException after 30 seconds.</summary>
        public static TimedLock Lock(object target)
        {
            if (!Monitor.TryEnter(target, Timeout))
            {
                throw new TimeoutException("Timeout waiting for lock");
            }

            return new TimedLock(target);
        }

        public void Dispose()
        {
            Monitor.Exit(_target);
        }
    }
}
