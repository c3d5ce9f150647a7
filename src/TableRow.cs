using Avalonia.Metadata;

namespace Avalonia.Controls.Documents;

/// <summary>
/// A row of <see cref="TableCell"/>s in a <see cref="TableRowGroup"/>.
/// </summary>
public class TableRow : RichTextElement
{
    private RichTextElementCollection<TableCell>? _cells;

    /// <summary>
    /// Gets the cells of the row, one per column unless a cell spans more.
    /// </summary>
    [Content]
    public RichTextElementCollection<TableCell> Cells => _cells ??= new RichTextElementCollection<TableCell>(this);

    internal override int GetDetachedLength() => _cells?.ComputeLength() ?? 0;

    protected override void MaterializePendingChildren() => Cells.AttachPendingItems();
}
