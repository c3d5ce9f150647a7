using Avalonia.Controls.Documents.TextModel;
using JetBrains.Annotations;

namespace Avalonia.Controls.Documents.Serialization.Authoring;

/// <summary>
/// A draft of a <see cref="RichHyperlink"/>: its child inlines are the link text.
/// </summary>
[PublicAPI]
public class HyperlinkInlineDraft : InlineDraft
{
    /// <summary>
    /// Initializes a new instance of <see cref="HyperlinkInlineDraft"/>.
    /// </summary>
    /// <param name="navigateUri">The link target, absolute or relative; <see langword="null"/> for none.</param>
    public HyperlinkInlineDraft(string? navigateUri) : base(TextDocumentNodeKind.Hyperlink)
    {
        NavigateUri = navigateUri;
    }

    /// <summary>
    /// Gets the link target, absolute or relative; <see langword="null"/> for none.
    /// </summary>
    public string? NavigateUri { get; }
}
