using Avalonia.Controls.Documents.TextModel;
using Avalonia.Controls.Documents.TextModel.Formatting;
using JetBrains.Annotations;

namespace Avalonia.Controls.Documents.Serialization.Snapshot;

/// <summary>
/// Represents a snapshot of a <see cref="RichHyperlink"/>.
/// </summary>
[PublicAPI]
public class HyperlinkSnapshotNode : InlineSnapshotNode
{
    /// <summary>
    /// Initializes a new instance of <see cref="HyperlinkSnapshotNode"/>.
    /// </summary>
    /// <param name="navigateUri">The link target, absolute or relative; empty when the link has none.</param>
    public HyperlinkSnapshotNode(
        int startOffset,
        int length,
        InlineFormatting inlineFormatting,
        SnapshotNodeChildren children,
        string navigateUri,
        TextElementFormatting textElementFormatting = default
    ) : base(TextDocumentNodeKind.Hyperlink, startOffset, length, inlineFormatting, children, textElementFormatting)
    {
        // Null and empty both mean "no target", so the property never needs a null check.
        NavigateUri = navigateUri ?? string.Empty;
    }

    /// <summary>
    /// Gets the link target as written, absolute or relative; empty when the link has none.
    /// </summary>
    public string NavigateUri { get; }
}
