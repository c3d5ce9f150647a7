using Avalonia.Controls.Documents.TextModel;

namespace Avalonia.Controls.Documents;

/// <summary>
/// A position in a <see cref="TextModel.TextDocument"/>: a document offset, the side it leans to and the
/// node it belongs to. One offset can end one node and start the next, and empty nodes share offsets;
/// direction and node tell such positions apart.
/// </summary>
public class TextPointer
{
    private readonly TextDocument _document;

    internal TextPointer(TextDocument document, int offset, LogicalDirection direction, TextNode node)
    {
        _document = document;
        Offset = offset;
        LogicalDirection = direction;
        Node = node;
    }

    /// <summary>
    /// Gets the document offset of the position.
    /// </summary>
    public int Offset { get; }

    /// <summary>
    /// Gets the side of the offset the position leans to.
    /// </summary>
    public LogicalDirection LogicalDirection { get; }

    /// <summary>
    /// The innermost node the position belongs to, the root for document-level positions.
    /// </summary>
    internal TextNode Node { get; }

    /// <summary>
    /// The node whose subtree claims the position at a boundary shared with a neighbour.
    /// </summary>
    internal TextNode? Segment => Node;

    /// <summary>
    /// Creates a position at <paramref name="offset"/> inside the same block as this one, so that a
    /// caret kept on one line can change only its direction.
    /// </summary>
    public TextPointer? CreatePointer(int offset, LogicalDirection direction)
    {
        if (offset < 0 || offset > _document.Length)
            return null;

        return _document.CreatePointer(offset, direction, TextDocument.GetInnermostScopeAt(Node));
    }

    /// <inheritdoc />
    public override string ToString() => $"{Offset} ({LogicalDirection})";
}
