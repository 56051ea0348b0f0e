/*
 * Holds startup migration progress for the landing page. A runner calls MarkStarted, then
 * MarkTargetStarted and MarkTargetCompleted for each target, then MarkCompleted. The page reads
 * the properties, listens to StatusChanged and can await WaitForInitialMigrationAsync. Each change
 * is made under one lock and StatusChanged is raised after the lock is released, so handlers can
 * read properties again. Status texts come from localized resource keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sydara.Initialize;
using Sydara.Resources;
using Microsoft.Extensions.Localization;

namespace Sydara.Maui.Initialize;

/// <summary>
/// Provides the startup migration progress status for the landing page.
/// </summary>
public sealed class MauiStartupMigrationState : IStartupMigrationStatus
{
    private readonly IStringLocalizer<SharedResource> _localizer;
    /// <summary>
    /// Completed only once, by MarkCompleted, and never reset by MarkStarted.
    /// RunContinuationsAsynchronously stops awaiting code from running inline inside MarkCompleted.
    /// </summary>
    private readonly TaskCompletionSource _initialMigrationCompleted = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly object _sync = new();
    private readonly List<string> _errorMessages = new();

    public MauiStartupMigrationState(IStringLocalizer<SharedResource> localizer)
    {
        _localizer = localizer;
        StatusMessage = _localizer["Migration_Status_Waiting"];
    }

    public bool IsStarted { get; private set; }
    public bool IsCompleted { get; private set; }
    public bool HasErrors { get; private set; }
    public int TotalTargets { get; private set; }
    public int CompletedTargets { get; private set; }
    public string StatusMessage { get; private set; }

    public IReadOnlyList<string> ErrorMessages
    {
        get
        {
            // Returns a copy so callers can enumerate it while other threads add errors.
            lock (_sync) return _errorMessages.ToList();
        }
    }

    public event Action? StatusChanged;

    public void MarkStarted(int totalTargets)
    {
        lock (_sync)
        {
            IsStarted = true;
            IsCompleted = false;
            HasErrors = false;
            // A negative count is clamped to 0, which switches messages to the plain completed
            // count.
            TotalTargets = Math.Max(0, totalTargets);
            CompletedTargets = 0;
            _errorMessages.Clear();
            StatusMessage = TotalTargets > 0
                ? _localizer["Migration_Status_PreparingWithCount", TotalTargets]
                : _localizer["Migration_Status_Preparing"];
        }

        StatusChanged?.Invoke();
    }

    public void MarkTargetStarted(string label)
    {
        lock (_sync)
        {
            StatusMessage = _localizer["Migration_Status_MigratingLabel", label];
        }

        StatusChanged?.Invoke();
    }

    public void MarkTargetCompleted(string label, bool success, string? errorMessage = null)
    {
        lock (_sync)
        {
            CompletedTargets++;

            if (!success)
            {
                HasErrors = true;
                var detail = string.IsNullOrWhiteSpace(errorMessage)
                    ? _localizer["Migration_Status_ErrorLabel", label]
                    : $"{label}: {errorMessage.Trim()}";

                // Only the first five error details are kept, but HasErrors is set for every
                // failure.
                if (_errorMessages.Count < 5)
                    _errorMessages.Add(detail);
            }

            // Example: the third completion of five gives "3/5". With TotalTargets 0 it gives just
            // "3".
            var progressText = TotalTargets > 0 ? $"{CompletedTargets}/{TotalTargets}" : CompletedTargets.ToString();
            StatusMessage = success
                ? _localizer["Migration_Status_CompletedLabel", label, progressText]
                : _localizer["Migration_Status_ErrorLabelProgress", label, progressText];
        }

        StatusChanged?.Invoke();
    }

    public void MarkCompleted()
    {
        lock (_sync)
        {
            // Repeated calls return without raising StatusChanged again.
            if (IsCompleted)
                return;

            IsCompleted = true;
            StatusMessage = HasErrors
                ? _localizer["Migration_Status_CompletedWithErrors"]
                : _localizer["Migration_Status_CompletedSuccess"];
        }

        _initialMigrationCompleted.TrySetResult();
        StatusChanged?.Invoke();
    }

    public async Task<bool> WaitForInitialMigrationAsync(TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        if (IsCompleted)
            return true;

        using var timeoutCancellationTokenSource = new CancellationTokenSource(timeout);
        using var linkedCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCancellationTokenSource.Token);

        try
        {
            // Returns true once MarkCompleted has run, or false if the timeout or the caller's
            // token fires first.
            await _initialMigrationCompleted.Task.WaitAsync(linkedCancellationTokenSource.Token).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }
}
