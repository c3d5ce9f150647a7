using Avalonia.Metadata;

namespace Avalonia.Controls.Documents;

/// <summary>
/// A block of inlines that wraps as one flow of text.
/// </summary>
public class Paragraph : Block
{
    private RichInlineCollection? _inlines;

    /// <summary>
    /// Gets the inlines of the paragraph.
    /// </summary>
    [Content]
    public RichInlineCollection Inlines => _inlines ??= new RichInlineCollection(this);

    internal override int GetDetachedLength() => _inlines?.ComputeLength() ?? 0;

    protected override void MaterializePendingChildren() => Inlines.AttachPendingItems();
}
