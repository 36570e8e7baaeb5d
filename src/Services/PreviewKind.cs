namespace NiceExplorer.Services;

/// <summary>What kind of preview a file gets (PreviewService.KindFor).</summary>
public enum PreviewKind { Unsupported, Image, Raw, Pdf, Psd, Ai, Video, Csv, Text, Code, Ebook, Comic, Docx, DocLegacy, Xlsx, Heic }
