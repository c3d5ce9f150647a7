/*
 * Lays out a table row's cells side by side from the column widths of the table two levels above
 * it in the node tree. Measuring runs two passes: the first measures each cell at the width of the
 * columns it spans and finds the tallest, the second measures again at that height each cell whose
 * height differs, so cells share the row height. Arranging walks the same columns left to right.
 * Without a parent table the row measures as zero and arranges nothing.
 */
using System;
using System.Collections.Generic;

namespace Avalonia.Controls.Documents.Primitives.DocumentNodes;

internal class TableRowNode(TableRow row) : ContainerNode(row)
{
    public TableRow Row => row;

    /// <summary>
    /// Reached through the grandparent node; null when the row is not two levels below a TableNode.
    /// </summary>
    public TableNode? ParentTable => ParentNode?.ParentNode as TableNode;

    internal override bool ForcesLineBreak => true;

    protected override Size MeasureContent(Size availableSize)
    {
        var size = new Size(0, 0);

        var tableNode = ParentTable;
        if (tableNode == null)
            return size;

        var childNodes = ChildNodes;

        var height = 0.0;

        // Cells beyond the number of columns are neither measured nor arranged.
        var length = Math.Min(childNodes.Count, tableNode.ColumnWidths.Length);

        for (int i = 0; i < length; i++)
        {
            var tableCellNode = (TableCellNode)childNodes[i];

            var columnSpan = tableCellNode.Cell?.ColumnSpan ?? 1;

            var width = 0d;
            // Cell i starts at column i and sums ColumnWidths over its ColumnSpan, cut at the last
            // column; with widths 100, 80, 60, cell 1 with span 3 gets 80 + 60 = 140. A null Cell
            // counts as span 1.
            var columnEnd = Math.Min(tableNode.ColumnWidths.Length, i + columnSpan);
            for (int j = i; j < columnEnd; j++)
            {
                width += tableNode.ColumnWidths[j];
            }
            
            tableCellNode.Measure(new Size(width, availableSize.Height));
            
            height = Math.Max(height, tableCellNode.DesiredSize.Height);
        }

        for (int i = 0; i < length; i++)
        {
            var tableCellNode = (TableCellNode)childNodes[i];

            var columnSpan = tableCellNode.Cell?.ColumnSpan ?? 1;

            var width = 0d;
            var columnEnd = Math.Min(tableNode.ColumnWidths.Length, i + columnSpan);
            for (int j = i; j < columnEnd; j++)
            {
                width += tableNode.ColumnWidths[j];
            }

            // Only cells whose height differs from the row maximum are measured again, now with
            // that height, so their desired heights line up.
            if (tableCellNode.DesiredSize.Height != height)
            {
                tableCellNode.Measure(new Size(width, height));
            }
        }
        
        var rowWidth = 0d;

        // Row width is the sum of the first length columns, whatever the spans.
        for (int j = 0; j < length; j++)
        {
            rowWidth += tableNode.ColumnWidths[j];
        }
        
        return new Size(rowWidth, height);
    }

    protected override void ArrangeContent(Rect contentRect)
    {
        var childNodes = ChildNodes;
        
        var tableNode = ParentTable;
        if(tableNode == null)
            return;
        
        var length = Math.Min(childNodes.Count, tableNode.ColumnWidths.Length);

        var left = contentRect.X;
        var offset = 0.0;
        
        for (int i = 0; i < length; i++)
        {
            var tableCellNode = (TableCellNode)childNodes[i];
            
            var columnSpan = tableCellNode.Cell?.ColumnSpan ?? 1;
            
            var width = 0d;
            var columnEnd = Math.Min(tableNode.ColumnWidths.Length, i + columnSpan);
            for (int j = i; j < columnEnd; j++)
            {
                width += tableNode.ColumnWidths[j];
            }

            // Hidden cells are not arranged, but offset still advances by their width.
            if (tableCellNode.IsVisible)
            {
                contentRect = contentRect.WithX(left + offset);
                contentRect = contentRect.WithWidth(width);
                // contentRect is reused across cells, so a height raised by a taller cell carries
                // into the cells after it.
                contentRect = contentRect.WithHeight(Math.Max(contentRect.Height, tableCellNode.DesiredSize.Height));

                tableCellNode.Arrange(contentRect);
            }
            
            offset += width;
        }
    }

    /// <summary>
    /// Child nodes follow the row's Cells in order, the same index order the column lookups above
    /// use.
    /// </summary>
    protected override IEnumerable<RichTextElement> GetChildElements() => Row.Cells;
}
