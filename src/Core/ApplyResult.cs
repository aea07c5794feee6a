namespace TrayApp.Core;

/// <summary>Result of launching the updater: the outcome plus an optional human message.</summary>
public sealed record ApplyResult(ApplyOutcome Outcome, string? Message);

/// <summary>How an attempt to hand the update to the updater helper ended.</summary>
public enum ApplyOutcome
{
    Launched,
    AlreadyInProgress,
    NotIdle,
    MissingUpdater,
    BadSignature,
    Error,
}
