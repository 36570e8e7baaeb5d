namespace NiceExplorer.Services;

/// <summary>
/// A problem found in a code document, reported against one line.
/// </summary>
/// <param name="Line">One-based line number within the document.</param>
/// <param name="Kind">Issue category.</param>
/// <param name="Message">Human-readable description of the problem.</param>
public sealed record CodeIssue(int Line, CodeIssueKind Kind, string Message);
