namespace Avalonia.Controls.Documents.Serialization;

/// <summary>
/// Specifies the intended context of the data a serializer exports.
/// </summary>
public enum DocumentExportMode
{
    /// <summary>
    /// The data is read back by this library, so library-specific content may be kept.
    /// </summary>
    Default,

    /// <summary>
    /// The data is meant for other applications, so only content they can understand is written.
    /// </summary>
    Portable,
}
