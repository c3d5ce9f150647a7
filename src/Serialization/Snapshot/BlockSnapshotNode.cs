using Avalonia.Controls.Documents.TextModel;
using Avalonia.Controls.Documents.TextModel.Formatting;
using JetBrains.Annotations;

namespace Avalonia.Controls.Documents.Serialization.Snapshot;

/// <summary>
/// Represents a snapshot of an <see cref="TextDocumentNode"/> block node.
/// </summary>
[PublicAPI]
public class BlockSnapshotNode : SnapshotNode
{
    /// <summary>
    /// Initializes a new instance of <see cref="BlockSnapshotNode"/>.
    /// </summary>
    public BlockSnapshotNode(
        TextDocumentNodeKind kind,
        int startOffset,
        int length,
        BlockFormatting blockFormatting,
        SnapshotNodeChildren children,
        TextElementFormatting textElementFormatting = default
    ) : base(kind, startOffset, length, children, textElementFormatting)
    {
        BlockFormatting = blockFormatting;
    }

    /// <summary>
    /// Gets the formatting of the block container.
    /// </summary>
    public BlockFormatting BlockFormatting { get; }
}
