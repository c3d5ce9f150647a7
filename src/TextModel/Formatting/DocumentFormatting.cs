using System.ComponentModel;

namespace Avalonia.Controls.Documents.TextModel.Formatting;

/// <summary>
/// Contains properties that describe the document as a whole.
/// </summary>
/// <remarks>
/// A snapshot carries it so that document-level settings travel with the content; no property
/// is stored here yet.
/// </remarks>
[ImmutableObject(true)]
public readonly record struct DocumentFormatting;
