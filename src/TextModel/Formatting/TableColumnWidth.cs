using System;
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
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="value"/> is negative or not finite, or <paramref name="unitType"/> is not a defined unit.
    /// </exception>
    public TableColumnWidth(double value, GridUnitType unitType)
    {
        // Checked here rather than when the table is made, because tables from a snapshot are
        // made lazily during layout, far from the code that passed the bad width.
        if (!double.IsFinite(value) || value < 0)
            throw new ArgumentOutOfRangeException(nameof(value), value, "A column width must be finite and not negative.");
        if (!Enum.IsDefined(unitType))
            throw new ArgumentOutOfRangeException(nameof(unitType), unitType, "Unknown grid unit type.");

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
};
