using System;
using Avalonia.Controls.Documents.TextModel;
using Avalonia.Controls.Documents.TextModel.Formatting;
using JetBrains.Annotations;

namespace Avalonia.Controls.Documents.Serialization.Snapshot;

/// <summary>
/// Represents one element of a <see cref="DocumentSnapshot"/>: its kind, the range of the
/// snapshot text it covers, its formatting and its children.
/// </summary>
[PublicAPI]
public abstract class SnapshotNode
{
    /// <summary>
    /// Initializes a new instance of <see cref="SnapshotNode"/>.
    /// </summary>
    /// <param name="kind">The kind of element the node stands for.</param>
    /// <param name="startOffset">The offset of the node's first character in the snapshot text.</param>
    /// <param name="length">The number of characters the node covers.</param>
    /// <param name="children">The child nodes in document order.</param>
    /// <param name="textElementFormatting">The formatting every text element has.</param>
    protected SnapshotNode(
        TextDocumentNodeKind kind,
        int startOffset,
        int length,
        SnapshotNodeChildren children,
        TextElementFormatting textElementFormatting)
    {
        Kind = kind;
        StartOffset = startOffset;
        Length = length;
        Children = children;
        TextElementFormatting = textElementFormatting;
    }

    /// <summary>
    /// Gets the children value shared by every node without children.
    /// </summary>
    public static SnapshotNodeChildren Empty { get; } = new(Array.Empty<SnapshotNode>(), 0);

    /// <summary>
    /// Gets the kind of element the node stands for.
    /// </summary>
    public TextDocumentNodeKind Kind { get; }

    /// <summary>
    /// Gets the offset of the node's first character in the snapshot text.
    /// </summary>
    public int StartOffset { get; }

    /// <summary>
    /// Gets the number of characters the node covers.
    /// </summary>
    public int Length { get; }

    /// <summary>
    /// Gets the child nodes in document order.
    /// </summary>
    public SnapshotNodeChildren Children { get; }

    /// <summary>
    /// Gets the formatting every text element has, such as its background.
    /// </summary>
    public TextElementFormatting TextElementFormatting { get; }

    /// <summary>
    /// Gets or sets data that the adapter which produced the snapshot keeps for its own format,
    /// to write the element back the way it was read.
    /// </summary>
    public object? FormatMetadata { get; set; }

    /// <summary>
    /// Gets or sets application data attached to the node.
    /// </summary>
    public object? CustomData { get; set; }
}
