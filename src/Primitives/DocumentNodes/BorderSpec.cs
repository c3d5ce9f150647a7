namespace Avalonia.Controls.Documents.Primitives.DocumentNodes;

/// <summary>
/// Per-side border colours and dash styles of a block drawn as a print-margin box.
/// </summary>
public class BorderSpec
{
    /// <summary>
    /// Gets or sets a value indicating whether the block's border is drawn side by side with
    /// these colours and styles instead of the uniform border.
    /// </summary>
    public bool PrintMarginBox { get; set; }

    /// <summary>
    /// Gets or sets the ARGB colour of the left side, or <c>null</c> to use the border brush.
    /// </summary>
    public uint? LeftLine { get; set; }

    /// <summary>
    /// Gets or sets the ARGB colour of the top side, or <c>null</c> to use the border brush.
    /// </summary>
    public uint? TopLine { get; set; }

    /// <summary>
    /// Gets or sets the ARGB colour of the right side, or <c>null</c> to use the border brush.
    /// </summary>
    public uint? RightLine { get; set; }

    /// <summary>
    /// Gets or sets the ARGB colour of the bottom side, or <c>null</c> to use the border brush.
    /// </summary>
    public uint? BottomLine { get; set; }

    /// <summary>
    /// Gets or sets the dash style of the left side.
    /// </summary>
    public BorderLineStyle LeftStyle { get; set; }

    /// <summary>
    /// Gets or sets the dash style of the top side.
    /// </summary>
    public BorderLineStyle TopStyle { get; set; }

    /// <summary>
    /// Gets or sets the dash style of the right side.
    /// </summary>
    public BorderLineStyle RightStyle { get; set; }

    /// <summary>
    /// Gets or sets the dash style of the bottom side.
    /// </summary>
    public BorderLineStyle BottomStyle { get; set; }
}
