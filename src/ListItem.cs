using Avalonia.Media;
using Avalonia.Metadata;

namespace Avalonia.Controls.Documents;

/// <summary>
/// One item of a <see cref="List"/>: blocks shown after the item's marker.
/// </summary>
public class ListItem : RichTextElement
{
    public static readonly AttachedProperty<FlowDirection> FlowDirectionProperty =
        Block.FlowDirectionProperty.AddOwner<ListItem>();

    public static readonly AttachedProperty<TextAlignment> TextAlignmentProperty =
        Block.TextAlignmentProperty.AddOwner<ListItem>();

    public static readonly AttachedProperty<double> LineHeightProperty =
        Block.LineHeightProperty.AddOwner<ListItem>();

    private BlockCollection? _blocks;

    /// <summary>
    /// Gets the blocks of the item.
    /// </summary>
    [Content]
    public BlockCollection Blocks => _blocks ??= new BlockCollection(this);

    /// <summary>Gets or sets the direction the item's text flows in.</summary>
    public FlowDirection FlowDirection
    {
        get => GetValue(FlowDirectionProperty);
        set => SetValue(FlowDirectionProperty, value);
    }

    /// <summary>Gets or sets the alignment of the item's text.</summary>
    public TextAlignment TextAlignment
    {
        get => GetValue(TextAlignmentProperty);
        set => SetValue(TextAlignmentProperty, value);
    }

    /// <summary>Gets or sets the height of each line of the item.</summary>
    public double LineHeight
    {
        get => GetValue(LineHeightProperty);
        set => SetValue(LineHeightProperty, value);
    }

    internal override int GetDetachedLength() => _blocks?.ComputeLength() ?? 0;

    protected override void MaterializePendingChildren() => Blocks.AttachPendingItems();
}
