namespace Cyravan.Core;

/// <summary>
/// One composition format, read into the shared model.
/// </summary>
public interface IProjectReader
{
    /// <summary>
    /// Display name of the format; the interface itself puts no uniqueness or casing rule on it, so
    /// lookups by this value depend on each reader's choice.
    /// </summary>
    string FormatName { get; }

    /// <summary>Lowercase file extensions this reader claims, e.g. {".wve", ".zip"}.</summary>
    IReadOnlyCollection<string> Extensions { get; }

    /// <summary>Cheap sniff of the first bytes so auto-detection can disambiguate shared extensions.</summary>
    bool CanRead(ReadOnlySpan<byte> header);

    /// <summary>Parse the project into the shared model. <paramref name="workFolder"/> holds temporary working files.</summary>
    ReadResult Read(string path, string workFolder, CancellationToken cancellationToken = default);
}
