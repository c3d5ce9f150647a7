namespace Avalonia.Controls.Documents.Primitives.DocumentNodes;

/// <summary>
/// A document offset with a direction that, unlike a <see cref="TextPointer"/>, holds no
/// reference into the text tree; cheap to keep inside line records.
/// </summary>
public readonly struct StaticTextPointer
{
    /// <summary>
    /// Initializes a new instance of the <see cref="StaticTextPointer"/> struct.
    /// </summary>
    public StaticTextPointer(int offset, LogicalDirection direction)
    {
        Offset = offset;
        Direction = direction;
    }

    /// <summary>
    /// Gets the document offset.
    /// </summary>
    public int Offset { get; }

    /// <summary>
    /// Gets the direction the position leans to.
    /// </summary>
    public LogicalDirection Direction { get; }
}
