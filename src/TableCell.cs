using System;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Metadata;

namespace Avalonia.Controls.Documents;
/// <summary>
/// Represents a cell within a <see cref="Table"/>.
/// </summary>
public class TableCell : RichTextElement, IAddChild<Block>, IAddChild<Control>
{
    /// <summary>
    /// Defines the <see cref="ColumnSpan"/> property.
    /// </summary>
    public static readonly StyledProperty<int> ColumnSpanProperty =
        AvaloniaProperty.Register<TableCell, int>(
            nameof(ColumnSpan),
            1, 
            coerce: static(_, x)=> Math.Max(1, x));

    /// <summary>
    /// Defines the <see cref="RowSpan"/> property.
    /// </summary>
    public static readonly StyledProperty<int> RowSpanProperty =
        AvaloniaProperty.Register<TableCell, int>(
            nameof(RowSpan),
            1, 
            coerce: static(_, x)=> Math.Max(1, x));

    /// <summary>
    /// Defines the <see cref="Padding"/> property.
    /// </summary>
    public static readonly StyledProperty<Thickness> PaddingProperty =
        Block.PaddingProperty.AddOwner<TableCell>();

    /// <summary>
    /// Defines the <see cref="TextAlignment"/> property.
    /// </summary>
    public static readonly AttachedProperty<TextAlignment> TextAlignmentProperty =
        Block.TextAlignmentProperty.AddOwner<TableCell>();

    /// <summary>
    /// Defines the <see cref="BorderThickness"/> property.
    /// </summary>
    public static readonly StyledProperty<Thickness> BorderThicknessProperty =
        Block.BorderThicknessProperty.AddOwner<TableCell>();
    
    /// <summary>
    /// Defines the <see cref="FlowDirection"/> property.
    /// </summary>
    public static readonly AttachedProperty<FlowDirection> FlowDirectionProperty =
        Block.FlowDirectionProperty.AddOwner<TableCell>();
    
    /// <summary>
    /// Defines the <see cref="BorderBrush"/> property.
    /// </summary>
    public static readonly StyledProperty<IBrush?> BorderBrushProperty =
        Block.BorderBrushProperty.AddOwner<TableCell>();
    
    /// <summary>
    /// Defines the <see cref="LineHeight"/> property.
    /// </summary>
    public static readonly AttachedProperty<double> LineHeightProperty =
        Block.LineHeightProperty.AddOwner<TableCell>();

    /// <summary>
    /// The collection starts null and is created lazily, so an empty cell costs no collection.
    /// </summary>
    private BlockCollection? _blocks;
    /// <summary>
    /// Set from outside this class; the cell never assigns its own row.
    /// </summary>
    private TableRow? _row;

    /// <summary>
    /// Registers option metadata for every table cell property here; PaddingProperty and
    /// BorderThicknessProperty share the Spacing kind, and BorderBrushProperty takes Border.
    /// </summary>
    static TableCell()
    {
        PropertyOptionsRegistry.Register(ColumnSpanProperty, DefaultMetadata.Inherits);
        PropertyOptionsRegistry.Register(RowSpanProperty, DefaultMetadata.Inherits);
        PropertyOptionsRegistry.Register(PaddingProperty, DefaultMetadata.Spacing);
        PropertyOptionsRegistry.Register(BorderThicknessProperty, DefaultMetadata.Spacing);
        PropertyOptionsRegistry.Register(BorderBrushProperty, DefaultMetadata.Border);
        PropertyOptionsRegistry.Register(TextAlignmentProperty, DefaultMetadata.Inherits);
        PropertyOptionsRegistry.Register(FlowDirectionProperty, DefaultMetadata.Inherits);
        PropertyOptionsRegistry.Register(LineHeightProperty, DefaultMetadata.Inherits);
    }
    
    /// <summary>
    /// Gets block collection of this <see cref="TableCell" />
    /// </summary>
    public BlockCollection Blocks => _blocks ??= new BlockCollection(this);

    /// <summary>
    /// Gets or sets the padding inside the <see cref="TableCell"/>.
    /// </summary>
    public Thickness Padding
    {
        get => GetValue(PaddingProperty);
        set => SetValue(PaddingProperty, value);
    }
    
    /// <summary>
    /// Gets or sets TableCell's colspan
    /// </summary>
    public int ColumnSpan
    {
        // Values below one are coerced to one, so setting zero or a negative span reads back as 1.
        get => GetValue(ColumnSpanProperty);
        set => SetValue(ColumnSpanProperty, value);
    }
    
    /// <summary>
    /// Gets or sets TableCell's rowspan
    /// </summary>
    public int RowSpan
    {
        // Coerced like ColumnSpan: a RowSpan of 0 or less reads back as 1.
        get => GetValue(RowSpanProperty);
        set => SetValue(RowSpanProperty, value);
    }
    
    /// <summary>
    /// Gets or sets the border thickness of a <see cref="TableCell" />.
    /// </summary>
    public Thickness BorderThickness
    {
        get => GetValue(BorderThicknessProperty);
        set => SetValue(BorderThicknessProperty, value);
    }

    /// <summary>
    /// Gets or sets the <see cref="IBrush" /> to paint the border of the <see cref="TableCell" />.
    /// </summary>
    public IBrush? BorderBrush
    {
        get => GetValue(BorderBrushProperty);
        set => SetValue(BorderBrushProperty, value);
    }
    
    /// <summary>
    /// Gets or sets the alignment of the text contents of this <see cref="TableCell" />.
    /// </summary>
    public TextAlignment TextAlignment
    {
        get => GetValue(TextAlignmentProperty);
        set => SetValue(TextAlignmentProperty, value);
    }

    /// <summary>
    /// Gets or sets the direction that text and other user interface (UI) elements flow within any parent element that controls their layout.
    /// </summary>
    public FlowDirection FlowDirection
    {
        get => GetValue(FlowDirectionProperty);
        set => SetValue(FlowDirectionProperty, value);
    }
    
    /// <summary>
    /// Gets or sets the height of each line of content in the table cell.
    /// </summary>
    public double LineHeight
    {
        get => GetValue(LineHeightProperty);
        set => SetValue(LineHeightProperty, value);
    }

    /// <summary>
    /// Plain field access, not a styled property, so changing it raises no property change
    /// notification.
    /// </summary>
    internal TableRow? Row
    {
        get => _row;
        set => _row = value;
    }
    
    /// <summary>
    /// An empty cell whose blocks were never touched reports a length of zero.
    /// </summary>
    internal override int GetDetachedLength() => _blocks?.ComputeLength() ?? 0;
    
    protected override void MaterializePendingChildren()
    {
        // A no-op when Blocks was never read, because there is nothing pending to attach.
        _blocks?.AttachPendingItems();
    }

    void IAddChild<Block>.AddChild(Block value)
    {
        Blocks.Add(value);
    }

    /// <summary>
    /// A bare control cannot sit in a block collection, so it is wrapped in a BlockUIContainer
    /// first; each call adds a new wrapper.
    /// </summary>
    void IAddChild<Control>.AddChild(Control value)
    {
        Blocks.Add(new BlockUIContainer(value));
    }
}
