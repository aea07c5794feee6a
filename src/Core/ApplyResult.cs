namespace TrayApp.Core;

/// <summary>Result of launching the updater: the outcome plus an optional human message.</summary>
public sealed record ApplyResult(ApplyOutcome Outcome, string? Message);
