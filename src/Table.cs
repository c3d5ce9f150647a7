using System;
using Avalonia.Media;
using Avalonia.Metadata;

namespace Avalonia.Controls.Documents;

/// <summary>
/// Represents an element with tabular presentation.
/// </summary>
public class Table : Block, IAddChild
{
    /// <summary>
    /// Defines the <see cref="CellSpacing"/> property.
    /// </summary>
    public static readonly StyledProperty<double> CellSpacingProperty =
        AvaloniaProperty.Register<Table, double>(
            nameof(CellSpacing),
            0,
            coerce: (_, x) => Math.Max(0, x));

    
    /// <summary>
    /// Created on first access to RowGroups, so a table that never had row groups reports zero
    /// length without allocating a collection.
    /// </summary>
    private RichTextElementCollection<TableRowGroup>? _rowGroups;

    public Table()
    { 
        Columns = new TableColumnCollection(this);
    }
    
    /// <summary>
    /// Gets the number of columns of this <see cref="Table"/>.
    /// </summary>
    public int ColumnCount => Columns?.Count ?? 0;

    /// <summary>
    /// Returns row groups collection of this <see cref="Table"/>.
    /// </summary>
    [Content]
    public RichTextElementCollection<TableRowGroup>? RowGroups => _rowGroups ??= new RichTextElementCollection<TableRowGroup>(this);

    /// <summary>
    /// Returns columns collection of this <see cref="Table"/>.
    /// </summary>
    public TableColumnCollection Columns { get; }

    /// <summary>
    /// Gets or sets an amount of pixels that table draws additionally between its cells.
    /// </summary>
    public double CellSpacing
    {
        get => GetValue(CellSpacingProperty);
        set => SetValue(CellSpacingProperty, value);
    }
    
    /// <summary>
    /// Length is summed from the row groups only; columns carry no content and add nothing.
    /// </summary>
    internal override int GetDetachedLength() => _rowGroups?.ComputeLength() ?? 0;
    
    protected override void MaterializePendingChildren()
    {
        // Only row groups have pending items to attach; the columns collection is not part of this
        // step.
        _rowGroups?.AttachPendingItems();
    }

    void IAddChild.AddChild(object child)
    {
        // Any child that is neither a row group nor a column is silently ignored rather than
        // rejected.
        switch (child)
        {
            case TableRowGroup rowGroup:
                RowGroups.Add(rowGroup);
                break;
            case TableColumn column:
                Columns.Add(column);
                break;
        }
    }
}
