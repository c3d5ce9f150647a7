using System;
using System.Collections.Generic;
using System.Linq;

namespace Avalonia.Controls.Documents.Primitives.DocumentNodes;

/// <summary>
/// Visual node representing a <see cref="Table"/>: its row groups stacked top to bottom. It
/// works out the column widths its rows (two levels down) lay their cells out with.
/// </summary>
internal class TableNode(Table table) : StackLayoutNode(table)
{
    /// <summary>
    /// Gets the underlying table.
    /// </summary>
    public Table Table => table;

    /// <summary>
    /// Gets the width of each column, as computed by the last measure.
    /// </summary>
    public double[] ColumnWidths { get; private set; } = Array.Empty<double>();

    protected override IEnumerable<RichTextElement> GetChildElements() =>
        table.RowGroups ?? Enumerable.Empty<TableRowGroup>();

    protected override Size MeasureContent(Size availableSize)
    {
        // Rows read ColumnWidths while they are measured, so the widths come first.
        ColumnWidths = ComputeColumnWidths(availableSize.Width);
        var size = base.MeasureContent(availableSize);
        return new Size(Math.Max(size.Width, ColumnWidths.Sum()), size.Height);
    }

    /// <summary>
    /// Pixel columns keep their width. Star and auto columns (auto counts as 1*) share what the
    /// pixel columns leave, in proportion to their star value. Rows with more cells than declared
    /// columns get extra 1* columns, so a table without a column list still lays out. With an
    /// unbounded width, a shared column takes the widest natural width of its cells.
    /// </summary>
    private double[] ComputeColumnWidths(double availableWidth)
    {
        var columns = table.Columns;
        int count = Math.Max(columns.Count, CountCellColumns());
        var widths = new double[count];
        if (count == 0)
            return widths;

        double fixedWidth = 0;
        double starTotal = 0;
        for (int i = 0; i < count; i++)
        {
            var width = i < columns.Count ? columns[i].Width : new GridLength(1, GridUnitType.Star);
            if (width.IsAbsolute)
            {
                widths[i] = Math.Max(0, width.Value);
                fixedWidth += widths[i];
            }
            else
            {
                starTotal += StarWeight(width);
            }
        }

        if (starTotal <= 0)
            return widths;

        if (double.IsFinite(availableWidth))
        {
            double remaining = Math.Max(0, availableWidth - fixedWidth);
            for (int i = 0; i < count; i++)
            {
                var width = i < columns.Count ? columns[i].Width : new GridLength(1, GridUnitType.Star);
                if (!width.IsAbsolute)
                    widths[i] = remaining * StarWeight(width) / starTotal;
            }
        }
        else
        {
            var natural = MeasureNaturalColumnWidths(count);
            for (int i = 0; i < count; i++)
            {
                var width = i < columns.Count ? columns[i].Width : new GridLength(1, GridUnitType.Star);
                if (!width.IsAbsolute)
                    widths[i] = natural[i];
            }
        }

        return widths;
    }

    private static double StarWeight(GridLength width) =>
        width.IsStar && width.Value > 0 ? width.Value : 1;

    private int CountCellColumns()
    {
        int max = 0;
        foreach (var group in table.RowGroups ?? Enumerable.Empty<TableRowGroup>())
        {
            foreach (var row in group.Rows ?? Enumerable.Empty<TableRow>())
                max = Math.Max(max, row.Cells.Count);
        }

        return max;
    }

    private double[] MeasureNaturalColumnWidths(int count)
    {
        var natural = new double[count];
        // The row groups are synced with the model before measure, so the cell nodes exist.
        foreach (var group in ChildNodes.OfType<ContainerNode>())
        {
            foreach (var row in group.ChildNodes.OfType<ContainerNode>())
            {
                for (int i = 0; i < row.ChildNodes.Count && i < count; i++)
                {
                    var cell = row.ChildNodes[i];
                    // Spanning cells would have to be split across columns; only single-column
                    // cells decide a natural width.
                    if (cell is TableCellNode { Cell.ColumnSpan: > 1 })
                        continue;
                    cell.Measure(Size.Infinity);
                    natural[i] = Math.Max(natural[i], cell.DesiredSize.Width);
                }
            }
        }

        return natural;
    }
}
