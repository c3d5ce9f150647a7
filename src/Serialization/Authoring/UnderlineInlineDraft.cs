using Avalonia.Controls.Documents.TextModel;
using JetBrains.Annotations;

namespace Avalonia.Controls.Documents.Serialization.Authoring;

/// <summary>
/// A draft of a <see cref="RichUnderline"/>: its child inlines are shown underlined.
/// </summary>
[PublicAPI]
public class UnderlineInlineDraft : InlineDraft
{
    /// <summary>
    /// Initializes a new instance of <see cref="UnderlineInlineDraft"/>.
    /// </summary>
    public UnderlineInlineDraft() : base(TextDocumentNodeKind.Underline)
    {
    }
}
