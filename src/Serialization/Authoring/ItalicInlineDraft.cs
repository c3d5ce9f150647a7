using Avalonia.Controls.Documents.TextModel;
using JetBrains.Annotations;

namespace Avalonia.Controls.Documents.Serialization.Authoring;

/// <summary>
/// A draft of a <see cref="RichItalic"/>: its child inlines are shown italic.
/// </summary>
[PublicAPI]
public class ItalicInlineDraft : InlineDraft
{
    /// <summary>
    /// Initializes a new instance of <see cref="ItalicInlineDraft"/>.
    /// </summary>
    public ItalicInlineDraft() : base(TextDocumentNodeKind.Italic)
    {
    }
}
