/*
 * Typed child collections for blocks and rich inlines: each rejects null items and, when its owner
 * is a rich text element, passes the item to the nesting rules.
 */
using System;
using Avalonia.Metadata;

namespace Avalonia.Controls.Documents;

/// <summary>
/// Represents a collection of <see cref="Block"/>.
/// </summary>
[WhitespaceSignificantCollection]
public sealed class BlockCollection : RichTextElementCollection<Block>
{
    /// <summary>
    /// The owner is typed as any AvaloniaObject here, unlike the inline collection, which requires
    /// a rich text element.
    /// </summary>
    public BlockCollection(AvaloniaObject owner)
        : base(owner)
    {
    }

    protected override void ValidateChild(Block item)
    {
        if (item == null)
           throw new ArgumentNullException(nameof(item));

        // An owner that is not a rich text element skips the nesting check, so only the null test
        // applies.
        if (Owner is RichTextElement element)
            NestingRules.ValidateChild(element, item, true, true);
    }
}

/// <summary>
/// Represents a collection of <see cref="RichInline"/>.
/// </summary>
[WhitespaceSignificantCollection]
public sealed class RichInlineCollection : RichTextElementCollection<RichInline>
{
    public RichInlineCollection(RichTextElement owner)
        : base(owner)
    {
    }

    protected override void ValidateChild(RichInline item)
    {
        if (item == null)
            throw new ArgumentNullException(nameof(item));

        if (Owner is RichTextElement element)
            NestingRules.ValidateChild(element, item, true, true);
    }

}
