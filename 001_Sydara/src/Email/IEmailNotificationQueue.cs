namespace Sydara.Email;

/// <summary>
/// Enqueues auto-notification email rows after master entity saves. Intentionally public.
/// </summary>
public interface IEmailNotificationQueue
{
    /// <summary>
    /// The Try prefix means the caller's save should not fail because of this call.
    /// </summary>
    Task TryEnqueueAfterMasterSaveAsync(MasterEntitySaveContext context, CancellationToken cancellationToken = default);
}
