using Avalonia.Controls.Documents.TextModel;
using Avalonia.Controls.Documents.TextModel.Formatting;
using JetBrains.Annotations;

namespace Avalonia.Controls.Documents.Serialization.Snapshot;

/// <summary>
/// Represents a snapshot of a <see cref="List"/>: a block that also has list formatting.
/// </summary>
[PublicAPI]
public class ListSnapshotNode : BlockSnapshotNode
{
    /// <summary>
    /// Initializes a new instance of <see cref="ListSnapshotNode"/>.
    /// </summary>
    public ListSnapshotNode(
        int startOffset,
        int length,
        BlockFormatting blockFormatting,
        ListFormatting listFormatting,
        SnapshotNodeChildren children,
        TextElementFormatting textElementFormatting = default
    ) : base(TextDocumentNodeKind.List, startOffset, length, blockFormatting, children, textElementFormatting)
    {
        ListFormatting = listFormatting;
    }

    /// <summary>
    /// Gets the marker style and start index of the list.
    /// </summary>
    public ListFormatting ListFormatting { get; }
}
