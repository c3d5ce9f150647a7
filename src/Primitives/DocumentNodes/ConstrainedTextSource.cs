using System;
using System.Collections.Generic;
using Avalonia.Controls.Documents.TextModel;
using Avalonia.Media.TextFormatting;

namespace Avalonia.Controls.Documents.Primitives.DocumentNodes;

/// <summary>
/// Text source over the inline subtree of one paragraph. Offsets are paragraph-local: 0 is the
/// paragraph's first character. Each leaf inline becomes one run with its own formatting; a
/// <see cref="RichInlineUIContainer"/> becomes an <see cref="InlineControlRun"/> that hosts its
/// child control; the source ends with the end of the paragraph.
/// </summary>
internal class ConstrainedTextSource : ITextSource
{
    private readonly TextRunProperties _defaults;
    private readonly Action<Control> _addChildControl;
    private readonly string _text;
    private readonly List<Segment> _segments = new();

    public ConstrainedTextSource(TextDocument document, TextNode paragraphNode, TextRunProperties defaults,
        Action<Control> addChildControl)
    {
        _defaults = defaults;
        _addChildControl = addChildControl;
        // The text is read once: the paragraph drops this source whenever its content changes.
        _text = paragraphNode.Length > 0
            ? document.GetText(paragraphNode.DocumentStart, paragraphNode.Length)
            : string.Empty;
        CollectLeaves(paragraphNode, 0);
    }

    /// <summary>
    /// Gets or sets the size hosted controls are measured against: the paragraph's content width
    /// and an unbounded height.
    /// </summary>
    public Size Size { get; set; }

    /// <inheritdoc />
    public TextRun? GetTextRun(int textSourceIndex)
    {
        if (textSourceIndex >= _text.Length)
        {
            return new TextEndOfParagraph();
        }

        var index = FindSegment(textSourceIndex);
        if (index < 0)
        {
            // Text no leaf claims (none in a consistent tree) still shows, with the paragraph's
            // formatting, up to the next leaf.
            var next = ~index < _segments.Count ? _segments[~index].Start : _text.Length;
            return new TextCharacters(_text.AsMemory(textSourceIndex, next - textSourceIndex), _defaults);
        }

        var segment = _segments[index];
        var element = segment.Node.Owner as RichTextElement ?? segment.Node.CreateElement();
        var properties = element is null ? _defaults : ParagraphNode.GetTextRunProperties(element);

        if (element is RichInlineUIContainer container)
        {
            var child = container.Child;
            if (child is not null)
            {
                // The control joins the visual tree first so it is styled before it is measured.
                _addChildControl(child);
                child.Measure(Size);
            }

            return new InlineControlRun(child, properties, segment.Start + segment.Length - textSourceIndex);
        }

        // A run may be asked for from the middle (after a wrap); the rest of its leaf follows.
        return new TextCharacters(
            _text.AsMemory(textSourceIndex, segment.Start + segment.Length - textSourceIndex), properties);
    }

    private void CollectLeaves(TextNode node, int localStart)
    {
        foreach (var child in node.Children)
        {
            var start = localStart + child.StartOffset;
            if (child.IsLeaf)
            {
                // Empty leaves (an empty run) hold no text and produce no run.
                if (child.Length > 0 && start < _text.Length)
                    _segments.Add(new Segment(start, Math.Min(child.Length, _text.Length - start), child));
            }
            else
            {
                CollectLeaves(child, start);
            }
        }
    }

    /// <summary>
    /// Binary search over the leaves, which are in text order and do not overlap. Returns the
    /// complement of the insertion point when no leaf holds the offset.
    /// </summary>
    private int FindSegment(int offset)
    {
        int low = 0, high = _segments.Count - 1;
        while (low <= high)
        {
            int mid = low + ((high - low) >> 1);
            var segment = _segments[mid];
            if (offset < segment.Start)
                high = mid - 1;
            else if (offset >= segment.Start + segment.Length)
                low = mid + 1;
            else
                return mid;
        }

        return ~low;
    }

    private readonly record struct Segment(int Start, int Length, TextNode Node);
}
