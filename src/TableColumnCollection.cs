using System;
using Avalonia.Collections;
using Avalonia.LogicalTree;

namespace Avalonia.Controls.Documents
{
    /// <summary>
    /// Defines a collection of columns for a <see cref="Table"/>.
    /// </summary>
    public class TableColumnCollection : AvaloniaList<TableColumn>
    {
        private readonly Table _table;

        /// <summary>
        /// Initializes a new instance of the <see cref="TableColumnCollection"/> class.
        /// </summary>
        /// <param name="table">The owner of the collection.</param>
        public TableColumnCollection(Table table)
        {
            _table = table;
            // Clear then reports every column as removed, so each one leaves the owner's logical
            // children instead of reaching the reset handler below.
            ResetBehavior = ResetBehavior.Remove;

            // Keeps the owner's logical children in step with this list; a bulk reset is rejected.
            this.ForEachItem(
                (column) => AddLogicalChild(column),
                (column) => RemoveLogicalChild(column),
                () => throw new NotSupportedException());
        }

        /// <summary>
        /// Gets owner of the collection.
        /// </summary>
        internal Table Owner => _table;

        private void AddLogicalChild(TableColumn column)
        {
            Owner.LogicalChildren.Add(column);
        }

        private void RemoveLogicalChild(TableColumn column)
        {
            Owner.LogicalChildren.Remove(column);
        }
    }
}
