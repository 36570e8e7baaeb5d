namespace NiceExplorer.Services;

/// <summary>How serious a code issue is; errors sort before warnings.</summary>
public enum CodeIssueKind { Error, Warning }
