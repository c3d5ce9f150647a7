using System.ComponentModel;
using JetBrains.Annotations;

namespace Avalonia.Controls.Documents.Serialization;

/// <summary>
/// Contains options for the <see cref="DocumentSerializer"/> instances.
/// </summary>
/// <remarks>
/// Do not assign an instance to a <see cref="DocumentSerializer"/> more than once.
/// Every change of all options should be performed before it.
/// The serializer relies on this so the impact on performance will be negligible.
/// </remarks>
[ImmutableObject(true)]
public sealed class DocumentSerializerOptions
{
    /// <summary>
    /// Gets or initializes a value that specifies the intended context of the data being exported. The default value is
    /// <see cref="Serialization.DocumentExportMode.Default"/>.
    /// </summary>
    public DocumentExportMode ExportMode { get; init; }

    /// <summary>
    /// False both when ExportMode was never initialized and when it was set to the enum's zero
    /// value, so these two cases cannot be told apart.
    /// </summary>
    internal bool HasExportMode => ExportMode != default;

    /// <summary>
    /// True for every mode other than Portable, including an unset mode.
    /// </summary>
    internal bool IsNotPortable => ExportMode is not DocumentExportMode.Portable;
}
