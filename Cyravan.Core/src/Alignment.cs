namespace Cyravan.Core;

/// <summary>Horizontal placement within the frame.</summary>
public enum HorizontalAlign { Left, Center, Right }

/// <summary>Vertical placement within the frame.</summary>
public enum VerticalAlign { Top, Middle, Bottom }
