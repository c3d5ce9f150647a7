namespace Avalonia.Controls.Documents.Primitives.DocumentNodes;

/// <summary>
/// One laid-out line of a document as seen by the view.
/// </summary>
public interface ITextLine
{
    /// <summary>
    /// Gets the number of text positions the line spans.
    /// </summary>
    int Length { get; }

    /// <summary>
    /// Gets the position of the line's first character.
    /// </summary>
    StaticTextPointer StartPosition { get; }

    /// <summary>
    /// Gets the position just after the line's last character.
    /// </summary>
    StaticTextPointer EndPosition { get; }

    /// <summary>
    /// Gets the document node that holds the line.
    /// </summary>
    object? ContainingElement { get; }

    /// <summary>
    /// Gets a value indicating whether the line ends in a hard break (the end of its paragraph)
    /// rather than a wrap.
    /// </summary>
    bool HasLineBreak { get; }

    /// <summary>
    /// Gets the line's bounds in the view's coordinates.
    /// </summary>
    Rect Bounds { get; }
}
