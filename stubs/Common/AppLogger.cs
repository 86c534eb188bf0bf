// Stand-in for the PELDEBEX.Utils.Common library (not available here): logging through
// Microsoft.Extensions.Logging with its console provider.
using System;
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace PELDEBEX.Utils.Common
{
    public static class AppLogger
    {
        private static readonly ILoggerFactory Factory = LoggerFactory.Create(builder => builder.AddSimpleConsole());

        public static ILogger CreateLogger(Type type)
        {
            return Factory.CreateLogger(type?.FullName ?? "App");
        }
    }

    /// <summary>Logs how long the block it guards took.</summary>
    public sealed class MeasureExecutionTime : IDisposable
    {
        private static readonly ILogger Logger = AppLogger.CreateLogger(typeof(MeasureExecutionTime));
        private readonly string _name;
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

        public MeasureExecutionTime(string name)
        {
            _name = name;
        }

        public void Dispose()
        {
            Logger.LogInformation("{Name} took {Elapsed}", _name, _stopwatch.Elapsed);
        }
    }
}
