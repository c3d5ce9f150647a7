using System;
using System.Collections.Generic;
using System.Text;
using Avalonia.Controls.Documents.Serialization.Snapshot;
using Avalonia.Media;

namespace Avalonia.Controls.Documents.TextModel;

// Loading a DocumentSnapshot: the node tree and the text are built in one pass, and elements are
// only made later, when a node is asked for one (TextNode.CreateElement).
public partial class TextDocument
{
    /// <summary>
    /// Replaces the whole content with the snapshot's. Every node keeps its snapshot node as
    /// pending, so no element is made here.
    /// </summary>
    /// <exception cref="ArgumentException">
    /// The root is not a document node, or a node with characters points outside the snapshot text.
    /// </exception>
    internal void LoadSnapshot(DocumentSnapshot snapshot)
    {

        var root = snapshot.Root;
        if (root.Kind != TextDocumentNodeKind.Document)
            throw new ArgumentException($"The snapshot root must be a {nameof(TextDocumentNodeKind.Document)} node, not {root.Kind}.", nameof(snapshot));

        // Everything is built before LoadContent runs, so a bad snapshot throws while the old
        // content is still in place.
        var loader = new SnapshotTreeLoader(snapshot.Text);
        var rootChildren = root.Children;
        var topLevelNodes = new List<TextNode>(rootChildren.Count);
        for (var i = 0; i < rootChildren.Count; i++)
            topLevelNodes.Add(loader.Build(rootChildren[i]));

        LoadContent(loader.GetText(), topLevelNodes);

        // The root's element is the document itself, which always exists, so its formatting is
        // applied now rather than lazily.
        if (RootNode.Owner is RichTextElement documentElement)
            RestoreElementFormatting(documentElement, root);
    }

    /// <summary>
    /// Applies the formatting a snapshot node stores to a freshly made element of the node's kind.
    /// Values the snapshot leaves unset keep the element's defaults.
    /// </summary>
    internal static void RestoreElementFormatting(RichTextElement element, SnapshotNode snapshot)
    {

        if (snapshot.TextElementFormatting.BackgroundArgb is { } background)
            element.Background = new SolidColorBrush(Color.FromUInt32(background));

        // Table cells and list items share the block's box properties (they were added to them as
        // owner), so one set of calls serves all three.
        if (snapshot is BlockSnapshotNode blockSnapshot && element is Block or TableCell or ListItem)
        {
            var formatting = blockSnapshot.BlockFormatting;
            if (formatting.Padding is { } padding)
                element.SetValue(Block.PaddingProperty, padding);
            if (formatting.BorderThickness is { } borderThickness)
                element.SetValue(Block.BorderThicknessProperty, borderThickness);
            if (formatting.BorderBrushArgb is { } borderBrush)
                element.SetValue(Block.BorderBrushProperty, new SolidColorBrush(Color.FromUInt32(borderBrush)));
        }

        switch (snapshot)
        {
            case ListSnapshotNode listSnapshot when element is List list:
                if (listSnapshot.ListFormatting.MarkerStyle is { } markerStyle)
                    list.MarkerStyle = markerStyle;
                if (listSnapshot.ListFormatting.StartIndex is { } startIndex)
                    list.StartIndex = startIndex;
                break;

            case TableSnapshotNode tableSnapshot when element is Table table:
                if (tableSnapshot.TableFormatting.Columns is { } columns)
                {
                    // The snapshot describes all the columns, so they replace any the table has.
                    table.Columns.Clear();
                    foreach (var column in columns)
                        table.Columns.Add(new TableColumn { Width = new GridLength(column.Value, column.UnitType) });
                }
                break;

            case HyperlinkSnapshotNode linkSnapshot when element is RichHyperlink hyperlink:
                // A target that is not a valid URI leaves the link without one rather than failing
                // while the view makes the element during layout.
                hyperlink.NavigateUri = linkSnapshot.NavigateUri.Length > 0
                    && Uri.TryCreate(linkSnapshot.NavigateUri, UriKind.RelativeOrAbsolute, out var uri)
                    ? uri
                    : null;
                break;
        }
    }

    /// <summary>
    /// Turns snapshot nodes into text nodes and collects the text they cover.
    /// </summary>
    /// <remarks>
    /// Only nodes without children hold characters, their snapshot range; a node with children is
    /// as long as their sum, as everywhere in the model. The text is therefore the leaves' ranges
    /// in tree order. A builder's snapshot has them back to back from offset 0, so its text is
    /// used as it is; otherwise (gaps, reordering, uncovered tail) the text is put together from
    /// the ranges, so that offsets and lengths agree.
    /// </remarks>
    private sealed class SnapshotTreeLoader
    {
        private readonly string _source;
        // Null while every range so far continued where the previous one ended, so that the text
        // placed so far is just the first _length characters of _source.
        private StringBuilder? _rebuilt;
        private int _length;

        public SnapshotTreeLoader(string source)
        {
            _source = source;
        }

        public TextNode Build(SnapshotNode snapshot)
        {
            var start = _length;
            var children = snapshot.Children;
            TextNode node;

            if (children.Count == 0)
            {
                Place(snapshot);
                node = TextNodeFactory.CreateNode(snapshot.Kind, start, _length - start);
            }
            else
            {
                node = TextNodeFactory.CreateNode(snapshot.Kind, start, 0);
                for (var i = 0; i < children.Count; i++)
                    node.AddChildRaw(Build(children[i]));
                node.SetLength(_length - start);
            }

            node.SetPendingSnapshot(snapshot);
            return node;
        }

        public string GetText()
        {
            if (_rebuilt is not null)
                return _rebuilt.ToString();
            return _length == _source.Length ? _source : _source.Substring(0, _length);
        }

        private void Place(SnapshotNode leaf)
        {
            var offset = leaf.StartOffset;
            var length = leaf.Length;

            // An empty leaf (an empty run, a line break that keeps no text) takes no characters,
            // wherever its offset points.
            if (length == 0)
                return;

            if (offset > _source.Length - length)
                throw new ArgumentException(
                    $"A {leaf.Kind} node covers {offset}..{offset + length}, outside the snapshot text of length {_source.Length}.");

            if (_rebuilt is null)
            {
                if (offset == _length)
                {
                    _length += length;
                    return;
                }

                _rebuilt = new StringBuilder(_source.Length);
                _rebuilt.Append(_source, 0, _length);
            }

            _rebuilt.Append(_source, offset, length);
            _length += length;
        }
    }
}
