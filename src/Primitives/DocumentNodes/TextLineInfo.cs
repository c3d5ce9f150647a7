namespace Avalonia.Controls.Documents.Primitives.DocumentNodes;

/// <summary>
/// A line reported by a document node: its positions, its bounds in the view and its node.
/// </summary>
public readonly struct TextLineInfo : ITextLine
{
    private readonly DocumentNode? _node;

    /// <summary>
    /// Initializes a new instance of the <see cref="TextLineInfo"/> struct.
    /// </summary>
    public TextLineInfo(StaticTextPointer start, StaticTextPointer end, Rect bounds, double baseline,
        bool isLastLineInParagraph, DocumentNode node)
    {
        StartPosition = start;
        EndPosition = end;
        Bounds = bounds;
        Baseline = baseline;
        HasLineBreak = isLastLineInParagraph;
        _node = node;
    }

    /// <inheritdoc />
    public int Length => EndPosition.Offset - StartPosition.Offset;

    /// <inheritdoc />
    public StaticTextPointer StartPosition { get; }

    /// <inheritdoc />
    public StaticTextPointer EndPosition { get; }

    /// <inheritdoc />
    public object? ContainingElement => _node;

    /// <inheritdoc />
    public bool HasLineBreak { get; }

    /// <inheritdoc />
    public Rect Bounds { get; }

    /// <summary>
    /// Gets the distance from the line's top to its baseline.
    /// </summary>
    public double Baseline { get; }

    /// <summary>
    /// Gets a value indicating whether the line was made by a node; a default instance is not.
    /// </summary>
    public bool IsValid => _node is not null && EndPosition.Offset >= StartPosition.Offset;
}
