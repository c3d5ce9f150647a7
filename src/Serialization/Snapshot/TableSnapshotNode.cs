using Avalonia.Controls.Documents.TextModel;
using Avalonia.Controls.Documents.TextModel.Formatting;
using JetBrains.Annotations;

namespace Avalonia.Controls.Documents.Serialization.Snapshot;

/// <summary>
/// Represents a snapshot of a <see cref="Table"/>: a block that also has table formatting.
/// </summary>
[PublicAPI]
public class TableSnapshotNode : BlockSnapshotNode
{
    /// <summary>
    /// Initializes a new instance of <see cref="TableSnapshotNode"/>.
    /// </summary>
    public TableSnapshotNode(
        int startOffset,
        int length,
        BlockFormatting blockFormatting,
        TableFormatting tableFormatting,
        SnapshotNodeChildren children,
        TextElementFormatting textElementFormatting = default
    ) : base(TextDocumentNodeKind.Table, startOffset, length, blockFormatting, children, textElementFormatting)
    {
        TableFormatting = tableFormatting;
    }

    /// <summary>
    /// Gets the column widths of the table.
    /// </summary>
    public TableFormatting TableFormatting { get; }
}
