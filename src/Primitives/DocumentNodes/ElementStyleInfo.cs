using Avalonia.Media;

namespace Avalonia.Controls.Documents.Primitives.DocumentNodes;

/// <summary>
/// The box properties a node paints and lays out with, read from its document element.
/// </summary>
internal struct ElementStyleInfo
{
    /// <summary>
    /// Gets or sets the space between the border and the content.
    /// </summary>
    public Thickness Padding { get; set; }

    /// <summary>
    /// Gets or sets the border thickness.
    /// </summary>
    public Thickness BorderThickness { get; set; }

    /// <summary>
    /// Gets or sets the border brush.
    /// </summary>
    public IBrush? BorderBrush { get; set; }

    /// <summary>
    /// Gets or sets the corner radius of the background and border.
    /// </summary>
    public CornerRadius CornerRadius { get; set; }

    /// <summary>
    /// Gets or sets the margin around the block.
    /// </summary>
    public Thickness BlockMargin { get; set; }

    /// <summary>
    /// Reads the box properties of <paramref name="element"/>. Blocks, table cells and list items
    /// carry padding, border thickness and border brush; other elements (row groups, rows) have
    /// none. The model has no corner radius or margin property, so those stay at their defaults.
    /// </summary>
    public static ElementStyleInfo Resolve(RichTextElement? element)
    {
        var info = new ElementStyleInfo();
        // Table cells and list items own the block's box properties (added to them as owner), so one
        // set of reads serves all three.
        if (element is Block or TableCell or ListItem)
        {
            info.Padding = element.GetValue(Block.PaddingProperty);
            info.BorderThickness = element.GetValue(Block.BorderThicknessProperty);
            info.BorderBrush = element.GetValue(Block.BorderBrushProperty);
        }

        return info;
    }
}
