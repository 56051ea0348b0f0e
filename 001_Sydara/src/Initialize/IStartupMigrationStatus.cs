/*
 * Read-only startup migration progress: started, completed and error flags, target counts, a
 * status message, error messages and a change event.
 */
namespace Sydara.Initialize;

public interface IStartupMigrationStatus
{
    bool IsStarted { get; }

    bool IsCompleted { get; }

    bool HasErrors { get; }

    int TotalTargets { get; }

    int CompletedTargets { get; }

    string StatusMessage { get; }

    IReadOnlyList<string> ErrorMessages { get; }

    event Action? StatusChanged;
}
