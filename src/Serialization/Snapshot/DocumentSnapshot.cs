using Avalonia.Controls.Documents.TextModel.Formatting;
using JetBrains.Annotations;

namespace Avalonia.Controls.Documents.Serialization.Snapshot;

/// <summary>
/// An immutable picture of a document: all of its text plus a tree of <see cref="SnapshotNode"/>s
/// whose ranges point into that text. Load it with <see cref="FlowDocument.Load(DocumentSnapshot)"/>.
/// </summary>
/// <remarks>Build one with <see cref="DocumentSnapshotBuilder"/>.</remarks>
[PublicAPI]
public sealed class DocumentSnapshot
{
    internal DocumentSnapshot(string text, int length, SnapshotNode root, long version, DocumentFormatting formatting)
    {
        Text = text;
        Length = length;
        Root = root;
        Version = version;
        Formatting = formatting;
    }

    /// <summary>
    /// Gets the text of the document; the node ranges are offsets into it.
    /// </summary>
    public string Text { get; }

    /// <summary>
    /// Gets the number of characters of <see cref="Text"/> the snapshot holds.
    /// </summary>
    public int Length { get; }

    /// <summary>
    /// Gets the document node, whose children are the top-level blocks.
    /// </summary>
    public SnapshotNode Root { get; }

    /// <summary>
    /// Gets the version of the content the snapshot was taken from.
    /// </summary>
    public long Version { get; }

    /// <summary>
    /// Gets the document-level formatting.
    /// </summary>
    public DocumentFormatting Formatting { get; }
}
