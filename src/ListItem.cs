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

    public static readonly StyledProperty<Thickness> PaddingProperty =
        Block.PaddingProperty.AddOwner<ListItem>();

    public static readonly StyledProperty<Thickness> BorderThicknessProperty =
        Block.BorderThicknessProperty.AddOwner<ListItem>();

    public static readonly StyledProperty<IBrush?> BorderBrushProperty =
        Block.BorderBrushProperty.AddOwner<ListItem>();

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

    /// <summary>Gets or sets the space between the item's border and its content.</summary>
    public Thickness Padding
    {
        get => GetValue(PaddingProperty);
        set => SetValue(PaddingProperty, value);
    }

    /// <summary>Gets or sets the thickness of the item's border.</summary>
    public Thickness BorderThickness
    {
        get => GetValue(BorderThicknessProperty);
        set => SetValue(BorderThicknessProperty, value);
    }

    /// <summary>Gets or sets the brush the item's border is painted with.</summary>
    public IBrush? BorderBrush
    {
        get => GetValue(BorderBrushProperty);
        set => SetValue(BorderBrushProperty, value);
    }

    internal override int GetDetachedLength() => _blocks?.ComputeLength() ?? 0;

    protected override void MaterializePendingChildren() => Blocks.AttachPendingItems();
}
