namespace Cyravan.Core;

/// <summary>How loudly an import problem should be surfaced to the user.</summary>
public enum Severity { Info, Warning, Blocking }
