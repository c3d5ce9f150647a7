using Avalonia.Metadata;

namespace Avalonia.Controls.Documents;

/// <summary>
/// Represents a section of <see cref="TableRow"/>s within a <see cref="Table"/>.
/// </summary>
public class TableRowGroup : RichTextElement, IAddChild<TableRow>
{
    /// <summary>
    /// Lazily created, so length and attachment checks are skipped while the group has no rows.
    /// </summary>
    private RichTextElementCollection<TableRow>? _rows;
    /// <summary>
    /// Returns TableRows collection of this <see cref="TableRowGroup"/>
    /// </summary>
    public RichTextElementCollection<TableRow>? Rows => _rows ??= new RichTextElementCollection<TableRow>(this);

    /// <summary>
    /// Gets a <see cref="Table"/> object that contains the <see cref="TableRowGroup"/>
    /// </summary>
    public Table? Table
    {
        // A plain auto-property: nothing here keeps it in step with the table whose RowGroups
        // holds this group.
        get;
        set; 
    }
    
    internal override int GetDetachedLength() => _rows?.ComputeLength() ?? 0;
    
    protected override void MaterializePendingChildren()
    {
        _rows?.AttachPendingItems();
    }

    void IAddChild<TableRow>.AddChild(TableRow value)
    {
        // Adding goes through the collection, so its validation rules apply to rows added from
        // markup too.
        Rows.Add(value);
    }
}
