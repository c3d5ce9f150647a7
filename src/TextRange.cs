namespace Avalonia.Controls.Documents;

/// <summary>
/// A span of a document between two positions, such as a selection or an element's content.
/// </summary>
public class TextRange
{
    /// <summary>
    /// Initializes a new range; the two positions are taken in document order.
    /// </summary>
    public TextRange(TextPointer start, TextPointer end)
    {
        if (end.Offset < start.Offset)
            (start, end) = (end, start);
        Start = start;
        End = end;
    }

    /// <summary>Gets the start of the range.</summary>
    public TextPointer Start { get; }

    /// <summary>Gets the end of the range.</summary>
    public TextPointer End { get; }

    /// <summary>
    /// Tells whether the two ranges share an offset; touching ends count, so an empty element at a
    /// selection's edge is still visited.
    /// </summary>
    public bool Overlaps(TextRange other) =>
        Start.Offset <= other.End.Offset && other.Start.Offset <= End.Offset;
}
