/*
 * Hooks process-wide handlers for unhandled AppDomain exceptions and unobserved task exceptions,
 * and logs them through both an ILogger and Serilog's static logger. Until Initialize runs, Report
 * writes only to Serilog because the ILogger is still null. Every unobserved task exception is
 * marked observed, and one renderer-disposal message is logged at debug level instead of as an
 * error.
 */
using Microsoft.Extensions.Logging;

namespace Sydara.Maui;

internal static class GlobalExceptionHandler
{
    private static readonly object _gate = new();
    private static bool _initialized;
    private static ILogger? _logger;

    public static void Initialize(ILoggerFactory loggerFactory)
    {
        // The lock and flag make repeated calls a no-op, so each handler is subscribed only once.
        lock (_gate)
        {
            if (_initialized)
            {
                return;
            }

            _logger = loggerFactory.CreateLogger("GlobalExceptionHandler");
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
            _initialized = true;
        }
    }

    public static void Report(Exception exception, string source)
    {
        _logger?.LogError(exception, "Unhandled exception from {Source}", source);
        Serilog.Log.Error(exception, "Unhandled exception from {Source}", source);
    }

    private static void OnUnhandledException(object? sender, UnhandledExceptionEventArgs e)
    {
        if (e.ExceptionObject is Exception ex)
        {
            Report(ex, "AppDomain.CurrentDomain.UnhandledException");
            return;
        }

        // Non-Exception objects reach only the ILogger, not Serilog.
        _logger?.LogError("Unhandled non-Exception object from AppDomain: {ExceptionObject}", e.ExceptionObject);
    }

    private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        if (IsKnownRendererDisposalRace(e.Exception))
        {
            _logger?.LogDebug(
                e.Exception,
                "Ignoring known BlazorWebView renderer disposal race.");
            Serilog.Log.Debug(
                e.Exception,
                "Ignoring known BlazorWebView renderer disposal race.");
            e.SetObserved();
            return;
        }

        Report(e.Exception, "TaskScheduler.UnobservedTaskException");
        e.SetObserved();
    }

    private static bool IsKnownRendererDisposalRace(Exception ex)
    {
        // GetBaseException unwraps an AggregateException, so a wrapped InvalidOperationException
        // with that message still matches.
        var baseException = ex.GetBaseException();
        return baseException is InvalidOperationException &&
               baseException.Message.Contains("There is no browser renderer with ID", StringComparison.OrdinalIgnoreCase);
    }
}
