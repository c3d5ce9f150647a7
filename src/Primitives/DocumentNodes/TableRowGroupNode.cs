using System.Collections.Generic;
using System.Linq;

namespace Avalonia.Controls.Documents.Primitives.DocumentNodes;

/// <summary>
/// Visual node representing a <see cref="TableRowGroup"/>: its rows stacked top to bottom. It
/// sits between the table and the rows, which find the table as their grandparent.
/// </summary>
internal class TableRowGroupNode(TableRowGroup group) : StackLayoutNode(group)
{
    /// <summary>
    /// Gets the underlying row group.
    /// </summary>
    public TableRowGroup RowGroup => group;

    protected override IEnumerable<RichTextElement> GetChildElements() =>
        group.Rows ?? Enumerable.Empty<TableRow>();
}
