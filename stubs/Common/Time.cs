// Stand-in for the PELDEBEX.Utils.Common library (not available here): thread and clock seams.
using System;
using System.Threading;

namespace PELDEBEX.Utils.Common
{
    public interface IThread
    {
        void Sleep(TimeSpan timeout);
    }

    public interface IDateTime
    {
        DateTime Now { get; }
    }

    public class ThreadService : IThread
    {
        public void Sleep(TimeSpan timeout)
        {
            Thread.Sleep(timeout);
        }
    }

    public class DateTimeService : IDateTime
    {
        public DateTime Now => DateTime.Now;
    }
}
