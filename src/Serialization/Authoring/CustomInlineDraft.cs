using Avalonia.Controls.Documents.TextModel;
using JetBrains.Annotations;

namespace Avalonia.Controls.Documents.Serialization.Authoring;

/// <summary>
/// A draft of any other inline, a <see cref="RichSpan"/> unless another kind is given, for
/// content that only its producer understands (kept in <see cref="InlineDraft.CustomData"/>).
/// </summary>
[PublicAPI]
public class CustomInlineDraft : InlineDraft
{
    /// <summary>
    /// Initializes a new instance of <see cref="CustomInlineDraft"/> of kind <see cref="TextDocumentNodeKind.Span"/>.
    /// </summary>
    public CustomInlineDraft() : base(TextDocumentNodeKind.Span)
    {
    }

    /// <summary>
    /// Initializes a new instance of <see cref="CustomInlineDraft"/> of the given kind.
    /// </summary>
    /// <param name="kind">The kind of element the draft becomes, such as a registered custom kind.</param>
    public CustomInlineDraft(TextDocumentNodeKind kind) : base(kind)
    {
    }

    /// <summary>
    /// Gets or sets whether an inline that yields no text gets one U+FFFC object replacement
    /// character, so that it occupies a position in the text.
    /// </summary>
    public bool InsertObjectReplacementCharacter { get; set; }
}
