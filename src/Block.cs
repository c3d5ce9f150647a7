using Avalonia.Controls.Documents.Primitives.DocumentNodes;
using Avalonia.Media;

namespace Avalonia.Controls.Documents;

/// <summary>
/// Base class of the elements laid out as blocks of their own: paragraphs, sections, lists, tables.
/// </summary>
public abstract class Block : RichTextElement
{
    public static readonly StyledProperty<Thickness> PaddingProperty =
        AvaloniaProperty.Register<Block, Thickness>(nameof(Padding));

    public static readonly StyledProperty<Thickness> BorderThicknessProperty =
        AvaloniaProperty.Register<Block, Thickness>(nameof(BorderThickness));

    public static readonly StyledProperty<IBrush?> BorderBrushProperty =
        AvaloniaProperty.Register<Block, IBrush?>(nameof(BorderBrush));

    /// <summary>
    /// Attached and inherited, so a list item or a table cell can set it for the blocks inside.
    /// </summary>
    public static readonly AttachedProperty<TextAlignment> TextAlignmentProperty =
        AvaloniaProperty.RegisterAttached<Block, AvaloniaObject, TextAlignment>(nameof(TextAlignment),
            TextAlignment.Start, inherits: true);

    public static readonly AttachedProperty<FlowDirection> FlowDirectionProperty =
        AvaloniaProperty.RegisterAttached<Block, AvaloniaObject, FlowDirection>(nameof(FlowDirection),
            FlowDirection.LeftToRight, inherits: true);

    /// <summary>
    /// NaN, the default, lets each line take the height of its text.
    /// </summary>
    public static readonly AttachedProperty<double> LineHeightProperty =
        AvaloniaProperty.RegisterAttached<Block, AvaloniaObject, double>(nameof(LineHeight),
            double.NaN, inherits: true);

    /// <summary>
    /// Per-edge border colours and dash styles, painted when the spec asks for a print-margin box.
    /// </summary>
    public static readonly StyledProperty<BorderSpec?> BorderSpecProperty =
        AvaloniaProperty.Register<Block, BorderSpec?>("BorderSpec");

    static Block()
    {
        PropertyOptionsRegistry.Register(PaddingProperty, DefaultMetadata.Spacing);
        PropertyOptionsRegistry.Register(BorderThicknessProperty, DefaultMetadata.Spacing);
        PropertyOptionsRegistry.Register(BorderBrushProperty, DefaultMetadata.Border);
        PropertyOptionsRegistry.Register(BorderSpecProperty, DefaultMetadata.Border);
        PropertyOptionsRegistry.Register(TextAlignmentProperty, DefaultMetadata.Inherits);
        PropertyOptionsRegistry.Register(FlowDirectionProperty, DefaultMetadata.Inherits);
        PropertyOptionsRegistry.Register(LineHeightProperty, DefaultMetadata.Inherits);
    }

    /// <summary>Gets or sets the space between the border and the content.</summary>
    public Thickness Padding
    {
        get => GetValue(PaddingProperty);
        set => SetValue(PaddingProperty, value);
    }

    /// <summary>Gets or sets the border thickness.</summary>
    public Thickness BorderThickness
    {
        get => GetValue(BorderThicknessProperty);
        set => SetValue(BorderThicknessProperty, value);
    }

    /// <summary>Gets or sets the border brush.</summary>
    public IBrush? BorderBrush
    {
        get => GetValue(BorderBrushProperty);
        set => SetValue(BorderBrushProperty, value);
    }

    /// <summary>Gets or sets the horizontal alignment of the text.</summary>
    public TextAlignment TextAlignment
    {
        get => GetValue(TextAlignmentProperty);
        set => SetValue(TextAlignmentProperty, value);
    }

    /// <summary>Gets or sets the direction the text flows in.</summary>
    public FlowDirection FlowDirection
    {
        get => GetValue(FlowDirectionProperty);
        set => SetValue(FlowDirectionProperty, value);
    }

    /// <summary>Gets or sets the height of each line.</summary>
    public double LineHeight
    {
        get => GetValue(LineHeightProperty);
        set => SetValue(LineHeightProperty, value);
    }
}
