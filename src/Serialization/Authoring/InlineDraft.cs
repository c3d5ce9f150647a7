using System.Collections.Generic;
using Avalonia.Controls.Documents.TextModel;
using Avalonia.Controls.Documents.TextModel.Formatting;
using JetBrains.Annotations;

namespace Avalonia.Controls.Documents.Serialization.Authoring;

/// <summary>
/// A mutable description of an inline element and its children, turned into snapshot nodes by
/// <see cref="Snapshot.DocumentSnapshotBuilder.AddInline(InlineDraft)"/>.
/// </summary>
[PublicAPI]
public abstract class InlineDraft
{
    /// <summary>
    /// Initializes a new instance of <see cref="InlineDraft"/>.
    /// </summary>
    /// <param name="kind">The kind of element the draft becomes.</param>
    protected InlineDraft(TextDocumentNodeKind kind)
    {
        Kind = kind;
    }

    /// <summary>
    /// Gets the kind of element the draft becomes.
    /// </summary>
    public TextDocumentNodeKind Kind { get; }

    /// <summary>
    /// Gets the child inlines, in document order.
    /// </summary>
    public List<InlineDraft> Inlines { get; } = new();

    /// <summary>
    /// Gets or sets the inline formatting.
    /// </summary>
    public InlineFormatting Formatting { get; set; } = InlineFormatting.Default;

    /// <summary>
    /// Gets or sets the formatting every text element has, such as its background.
    /// </summary>
    public TextElementFormatting ElementFormatting { get; set; }

    /// <summary>
    /// Gets or sets data that the adapter producing the document keeps for its own format.
    /// </summary>
    public object? FormatMetadata { get; set; }

    /// <summary>
    /// Gets or sets application data attached to the element.
    /// </summary>
    public object? CustomData { get; set; }
}
