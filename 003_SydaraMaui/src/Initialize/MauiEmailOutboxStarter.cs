/*
 * Runs the e-mail outbox on a thread-pool task when the options enable it, and ends when
 * MauiAppLifetime's shutdown token is cancelled. Each pass resolves the store and sender from a
 * fresh scope and records every row's outcome back through the store. A failure on one row is
 * logged and stored as that row's failure, and the batch goes on. A failure of the whole pass is
 * logged, and the loop waits one interval before trying again.
 */
namespace Sydara.Maui.Initialize;

/// <summary>
/// Sends the e-mail outbox in the background (StartInBackground).
/// </summary>
public sealed class MauiEmailOutboxStarter
{
    private Microsoft.Extensions.DependencyInjection.IServiceScopeFactory _scopeFactory;

    private MauiAppLifetime _appLifetime;

    private Microsoft.Extensions.Options.IOptions<Sydara.Email.EmailOutboxWorkerOptions> _options;

    private Microsoft.Extensions.Logging.ILogger<MauiEmailOutboxStarter> _logger;

    public MauiEmailOutboxStarter(
        Microsoft.Extensions.DependencyInjection.IServiceScopeFactory scopeFactory,
        MauiAppLifetime appLifetime,
        Microsoft.Extensions.Options.IOptions<Sydara.Email.EmailOutboxWorkerOptions> options,
        Microsoft.Extensions.Logging.ILogger<MauiEmailOutboxStarter> logger)
    {
        _scopeFactory = scopeFactory;
        _appLifetime = appLifetime;
        _options = options;
        _logger = logger;
    }

    /// <summary>
    /// Every IntervalSeconds, in a scope of its own, claims a batch of pending outbox rows, sends each
    /// one and marks it sent or failed. Stops with the app's shutdown token.
    /// </summary>
    public void StartInBackground()
    {
        // Options are read once before the loop starts, so every pass uses the same Enabled,
        // BatchSize, MaxAttempts, CustomOnly and IntervalSeconds values.
        var options = _options.Value;
        if (!options.Enabled)
        {
            return;
        }

        // The task is discarded, so StartInBackground returns at once. Errors inside the loop are
        // handled by the loop's own catches.
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            var token = _appLifetime.ShutdownToken;
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // A new scope for each pass means the store, the sender and any scoped
                    // services they use are disposed when the pass ends.
                    using var scope = _scopeFactory.CreateScope();
                    var store = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<Sydara.Email.IEmailOutboxStore>(scope.ServiceProvider);
                    var sender = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<Sydara.Email.IEmailOutboxSender>(scope.ServiceProvider);
                    // BatchSize is clamped to at least 1. For example, 0 or -5 both claim one row
                    // per pass.
                    var batch = await store.ClaimPendingBatchAsync(System.Math.Max(1, options.BatchSize), options.MaxAttempts, options.CustomOnly, token).ConfigureAwait(false);
                    foreach (var row in batch)
                    {
                        try
                        {
                            // Sent mail is marked with CancellationToken.None so a shutdown cannot
                            // leave a delivered row in 'Sending'.
                            var source = await sender.SendAsync(row, token).ConfigureAwait(false);
                            // A null result from the sender is stored as a failure with a fixed
                            // reason, not as sent.
                            if (source is null)
                            {
                                await store.MarkFailedAsync(row.Id, "The row has no recipient.", System.Threading.CancellationToken.None).ConfigureAwait(false);
                            }
                            else
                            {
                                await store.MarkSentAsync(row.Id, source, System.Threading.CancellationToken.None).ConfigureAwait(false);
                            }
                        }
                        catch (System.Exception ex)
                        {
                            Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_logger, ex, "E-mail outbox row {Id} could not be sent.", row.Id);
                            // If this MarkFailedAsync throws, the exception leaves the row loop.
                            // The outer catch then logs the whole batch as failed, and the
                            // remaining rows of this batch are not processed in this pass.
                            await store.MarkFailedAsync(row.Id, ex.Message, System.Threading.CancellationToken.None).ConfigureAwait(false);
                        }
                    }
                }
                catch (System.OperationCanceledException) when (token.IsCancellationRequested)
                {
                    // This path is reached only by cancellations that escape the per-row handler,
                    // such as one from ClaimPendingBatchAsync, and only while the shutdown token
                    // is cancelled. Other cancellations fall through to the general catch and the
                    // loop continues.
                    return;
                }
                catch (System.Exception ex)
                {
                    Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_logger, ex, "E-mail outbox batch failed.");
                }

                try
                {
                    // IntervalSeconds is clamped to at least 1 second. For example, 0 gives a
                    // 1-second pause between passes.
                    await System.Threading.Tasks.Task.Delay(System.TimeSpan.FromSeconds(System.Math.Max(1, options.IntervalSeconds)), token).ConfigureAwait(false);
                }
                catch (System.OperationCanceledException)
                {
                    // Shutdown during the pause ends the task without starting another pass.
                    return;
                }
            }
        });
    }
}
