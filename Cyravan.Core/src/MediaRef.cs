namespace Cyravan.Core;

/// <summary>
/// A media file as the project names it, and where it was found on this machine; ResolvedPath is
/// null when it wasn't.
/// </summary>
public sealed record MediaRef(string OriginalPath, string? ResolvedPath);
