namespace Cyravan.Core;

/// <summary>One problem met while reading or exporting a project, with a stable code for lookups.</summary>
public sealed record Finding(Severity Severity, string Code, string Message);

/// <summary>
/// What a reader made of a project: the timeline, or null when none could be read, and every
/// finding on the way.
/// </summary>
public sealed record ReadResult(Timeline? Timeline, IReadOnlyList<Finding> Findings);
