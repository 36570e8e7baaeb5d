namespace NiceExplorer.Services;

/// <summary>Una riga di sottotitolo con l'intervallo di tempo in cui compare.</summary>
public sealed record SubtitleCue(TimeSpan Start, TimeSpan End, string Text);
