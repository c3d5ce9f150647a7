using Avalonia.Controls.Documents.TextModel;
using Avalonia.Controls.Documents.TextModel.Formatting;
using JetBrains.Annotations;

namespace Avalonia.Controls.Documents.Serialization.Snapshot;

/// <summary>
/// Represents a snapshot of a <see cref="RichRun"/>; its range is the run's text.
/// </summary>
[PublicAPI]
public class RunSnapshotNode : InlineSnapshotNode
{
    /// <summary>
    /// Initializes a new instance of <see cref="RunSnapshotNode"/>.
    /// </summary>
    public RunSnapshotNode(
        int startOffset,
        int length,
        InlineFormatting inlineFormatting,
        SnapshotNodeChildren children,
        TextElementFormatting textElementFormatting = default
    ) : base(TextDocumentNodeKind.Run, startOffset, length, inlineFormatting, children, textElementFormatting)
    {
    }
}
