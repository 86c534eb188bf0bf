// Stand-in for the Windows service manager (PELDEBEX.Library.WindowsService): there are no Windows
// services here, so it logs each request and remembers it; it starts and stops nothing.
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.Library.WindowsService
{
    public interface IServiceController : IDisposable
    {
        void Start();

        void Stop();
    }

    public class ServiceController : IServiceController
    {
        private static readonly ILogger Logger = AppLogger.CreateLogger(typeof(ServiceController));
        private readonly string _name;

        /// <summary>Every request so far, as "Stop name" or "Start name".</summary>
        public static List<string> Requests { get; } = new List<string>();

        public ServiceController(string name)
        {
            _name = name;
        }

        public void Start()
        {
            Request("Start");
        }

        public void Stop()
        {
            Request("Stop");
        }

        private void Request(string action)
        {
            Logger.LogInformation("{Action} service {Name}", action, _name);
            lock (Requests)
            {
                Requests.Add(action + " " + _name);
            }
        }

        public void Dispose()
        {
        }
    }

    [Serializable]
    public class ServiceControllerStartFailedException : Exception
    {
        public ServiceControllerStartFailedException(string message)
            : base(message)
        {
        }
    }
}
