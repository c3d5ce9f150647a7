using Avalonia.Controls.Documents.TextModel;
using JetBrains.Annotations;

namespace Avalonia.Controls.Documents.Serialization.Authoring;

/// <summary>
/// A draft of a <see cref="RichBold"/>: its child inlines are shown bold.
/// </summary>
[PublicAPI]
public class BoldInlineDraft : InlineDraft
{
    /// <summary>
    /// Initializes a new instance of <see cref="BoldInlineDraft"/>.
    /// </summary>
    public BoldInlineDraft() : base(TextDocumentNodeKind.Bold)
    {
    }
}
