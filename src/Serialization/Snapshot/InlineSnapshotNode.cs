using Avalonia.Controls.Documents.TextModel;
using Avalonia.Controls.Documents.TextModel.Formatting;
using JetBrains.Annotations;

namespace Avalonia.Controls.Documents.Serialization.Snapshot;

/// <summary>
/// Represents a snapshot of an inline element, such as a span, a bold or a line break.
/// </summary>
[PublicAPI]
public class InlineSnapshotNode : SnapshotNode
{
    /// <summary>
    /// Initializes a new instance of <see cref="InlineSnapshotNode"/>.
    /// </summary>
    public InlineSnapshotNode(
        TextDocumentNodeKind kind,
        int startOffset,
        int length,
        InlineFormatting inlineFormatting,
        SnapshotNodeChildren children,
        TextElementFormatting textElementFormatting = default
    ) : base(kind, startOffset, length, children, textElementFormatting)
    {
        InlineFormatting = inlineFormatting;
    }

    /// <summary>
    /// Gets the formatting of the inline.
    /// </summary>
    public InlineFormatting InlineFormatting { get; }
}
