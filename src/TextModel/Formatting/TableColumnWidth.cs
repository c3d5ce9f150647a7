using System.ComponentModel;

namespace Avalonia.Controls.Documents.TextModel.Formatting;

/// <summary>
/// Describes the width of one table column, as a value and the unit it is measured in.
/// </summary>
[ImmutableObject(true)]
public readonly record struct TableColumnWidth
{
    /// <summary>
    /// Initializes a new instance of <see cref="TableColumnWidth"/>.
    /// </summary>
    /// <param name="value">The width: pixels, a star weight, or ignored for <see cref="GridUnitType.Auto"/>.</param>
    /// <param name="unitType">The unit of <paramref name="value"/>.</param>
    public TableColumnWidth(double value, GridUnitType unitType)
    {
        Value = value;
        UnitType = unitType;
    }

    /// <summary>
    /// Gets the width value.
    /// </summary>
    public double Value { get; }

    /// <summary>
    /// Gets the unit of <see cref="Value"/>.
    /// </summary>
    public GridUnitType UnitType { get; }
}
