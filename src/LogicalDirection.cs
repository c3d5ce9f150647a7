namespace Avalonia.Controls.Documents;

/// <summary>
/// Tells which side of an offset a position leans to: the content before it or the content after it.
/// </summary>
public enum LogicalDirection
{
    /// <summary>The position belongs to the content before its offset.</summary>
    Backward,

    /// <summary>The position belongs to the content after its offset.</summary>
    Forward
}
