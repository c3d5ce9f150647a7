using System.Collections.Generic;

namespace Avalonia.Controls.Documents.Primitives.DocumentNodes;

/// <summary>
/// Visual node representing a <see cref="TableCell"/>: its blocks stacked top to bottom, in
/// the width its row gives it.
/// </summary>
internal class TableCellNode(TableCell cell) : StackLayoutNode(cell)
{
    /// <summary>
    /// Gets the underlying cell; the row reads its column span.
    /// </summary>
    public TableCell? Cell => cell;

    /// <summary>
    /// An empty cell still offers one caret line.
    /// </summary>
    protected override bool EmitsSyntheticLineWhenChildless => true;

    protected override Size MeasureContent(Size availableSize)
    {
        // The row measures a cell a second time at the row's height so every cell fills it;
        // the content keeps its own height, and the extra height is given to the background.
        var size = base.MeasureContent(availableSize);
        var height = double.IsFinite(availableSize.Height) ? System.Math.Max(size.Height, availableSize.Height) : size.Height;
        // A cell always spans its column width, so borders line up down the table.
        var width = double.IsFinite(availableSize.Width) ? System.Math.Max(size.Width, availableSize.Width) : size.Width;
        return new Size(width, height);
    }

    protected override IEnumerable<RichTextElement> GetChildElements() => cell.Blocks;
}
