using Avalonia.Controls.Documents.TextModel;
using JetBrains.Annotations;

namespace Avalonia.Controls.Documents.Serialization.Authoring;

/// <summary>
/// A draft of a <see cref="RichLineBreak"/>.
/// </summary>
[PublicAPI]
public class LineBreakInlineDraft : InlineDraft
{
    /// <summary>
    /// Initializes a new instance of <see cref="LineBreakInlineDraft"/>.
    /// </summary>
    public LineBreakInlineDraft() : base(TextDocumentNodeKind.LineBreak)
    {
    }

    /// <summary>
    /// Gets or sets whether the break puts <see cref="System.Environment.NewLine"/> into the
    /// text. When <see langword="false"/> (the default) the break takes no characters.
    /// </summary>
    public bool PreserveTextContent { get; set; }
}
