using System;
using System.Collections.Generic;
using Avalonia.Collections;
using Avalonia.Controls.Documents.TextModel;
using Avalonia.Controls.Utils;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Avalonia.Controls.Documents.Primitives.DocumentNodes;

/// <summary>
/// Base class for the visual nodes that render document elements.
/// </summary>
public abstract class DocumentNode : InputElement
{
    private BorderRenderHelper? _borderRenderHelper;
    private TextNode? _textNode;
    protected Rect _contentRect;

    /// <summary>
    /// Position of this node in its parent's child sequence.
    /// </summary>
    private int _indexInParent;

    /// <summary>
    /// Sibling pointers in document order, maintained by the parent container.
    /// </summary>
    private DocumentNode? _nextSibling;
    private DocumentNode? _previousSibling;

    protected abstract Size MeasureContent(Size contentSize);

    protected abstract void ArrangeContent(Rect contentRect);

    public RichTextElement? Element { get; }

    public ITextView TextView { get; internal set; }

    /// <summary>
    /// Position of this node in its parent's child sequence. Updated by containers when
    /// their child collections change.
    /// </summary>
    internal int ChildIndex
    {
        get => _indexInParent;
        set => _indexInParent = value;
    }

    /// <summary>
    /// The document-tree parent of this node, or <c>null</c> when the parent is not a document node.
    /// </summary>
    public DocumentNode? ParentNode => Parent as DocumentNode;

    /// <summary>
    /// The next sibling node. Set by the parent container's child-collection sync routine.
    /// </summary>
    internal DocumentNode? NextSibling
    {
        get => _nextSibling;
        set => _nextSibling = value;
    }

    /// <summary>
    /// The previous sibling node. Set by the parent container's child-collection sync routine.
    /// </summary>
    internal DocumentNode? PreviousSibling
    {
        get => _previousSibling;
        set => _previousSibling = value;
    }

    /// <summary>
    /// Gets the size of the area painted with the element's background and border.
    /// </summary>
    public Size BackgroundSize { get; private set; }

    /// <summary>
    /// Gets the padding of the document element between its border and the start
    /// of the content.
    /// </summary>
    public Thickness Padding { get; protected set; }

    /// <summary>
    /// Gets the border thickness of the corresponding document element.
    /// </summary>
    public Thickness BorderThickness { get; private set; }

    /// <summary>
    /// Gets the border brush of the corresponding document element.
    /// </summary>
    public IBrush? BorderBrush { get; private set; }

    /// <summary>
    /// Gets the corner radius of the corresponding document element.
    /// </summary>
    public CornerRadius CornerRadius { get; private set; }

    /// <summary>
    /// Gets or sets the text node that this visual node renders. Changing it refreshes
    /// the rendering properties and invalidates measure.
    /// </summary>
    internal TextNode? TextNode
    {
        get => _textNode;
        set
        {
            if (_textNode != value)
            {
                _textNode = value;
                OnTextNodeChanged();
            }
        }
    }

    /// <summary>
    /// Gets the initial position within the document of the document element's content.
    /// </summary>
    public virtual TextPointer? ContentStart => Element?.ContentStart;

    /// <summary>
    /// Gets the final position within the document of the document element's content.
    /// </summary>
    public virtual TextPointer? ContentEnd => Element?.ContentEnd;

    /// <summary>
    /// Gets the range of this node's element in the document, or <c>null</c> when there is no element.
    /// </summary>
    public TextRange? ContentRange => Element?.ContentRange;

    /// <summary>
    /// Gets the length of this node's text span, or 0 when there is no text node.
    /// </summary>
    public int ContentLength => _textNode?.Span.Length ?? 0;

    protected internal DocumentNode(RichTextElement? element)
    {
        Element = element;
    }

    public virtual IEnumerable<Rect> GetSelectionRects(TextRange selection)
    {
        yield break;
    }

    public virtual IEnumerable<string> GetSelectionText(TextRange selection)
    {
        yield break;
    }

    /// <summary>
    /// Hit-test this node and its descendants for the nearest text position
    /// under <paramref name="point"/> (in the parent's coordinates).
    /// </summary>
    public virtual TextPointer? HitTestPoint(Point point)
    {
        var bounds = Bounds;
        // The point is in the parent's coordinates, so it is tested against Bounds before being
        // made local. HitTestPosition receives a point relative to this node's top-left corner.
        if (!bounds.Contains(point))
            return null;

        var local = point - bounds.Position;
        return HitTestPosition(local);
    }

    public virtual Rect? GetRectFromTextPointer(TextPointer position, LogicalDirection direction)
    {
        if (!ContentContainsPosition(position))
            return null;
        // Border and padding are summed per side, so a border of 1 and padding of 4 put the caret
        // rect at x = 5. The rect is zero-width and spans the measured height minus the top and
        // bottom insets.
        var padding = ThicknessExtensions.SumAll(new[] { BorderThickness, Padding });
        return new Rect(padding.Left, padding.Top, 0, DesiredSize.Height - padding.Top - padding.Bottom);
    }

    /// <summary>
    /// Vertical offset of this node's midline. Defaults to half the node
    /// bounds height.
    /// </summary>
    internal virtual double GetMidlineOffset() => Bounds.Height * 0.5;

    /// <summary>
    /// Node-local range check for a text position. For an empty node the
    /// position must be at the node's start and belong to its text node.
    /// </summary>
    protected bool ContentContainsPosition(TextPointer position)
    {
        var nodeStart = ContentStart;
        var nodeEnd = ContentEnd;
        if (nodeStart is null || nodeEnd is null)
            return false;
        var offset = position.Offset;
        var start = nodeStart.Offset;
        var end = nodeEnd.Offset;
        // An empty node has start equal to end, which may equal a neighbour's boundary offset.
        // Requiring the position's segment to sit under this node's text node stops two adjacent
        // empty nodes from both claiming the same offset.
        if (start == end)
            return offset == start && IsAncestorOrSelf(position.Segment, _textNode);
        // Both ends are inclusive, so a position at a shared boundary matches the node on either
        // side. Callers break such ties using sibling and segment checks.
        return offset >= start && offset <= end;
    }

    private protected static bool IsAncestorOrSelf(TextNode? candidate, TextNode? target)
    {
        // With no text node there is nothing to match, so an empty node whose text node is unset
        // never contains a position.
        if (target is null)
            return false;
        var cur = candidate;
        while (cur is not null)
        {
            if (ReferenceEquals(cur, target))
                return true;
            // Walks up from the position's segment, so a position inside a nested descendant still
            // counts as belonging to the target.
            cur = cur.Parent;
        }

        return false;
    }

    public virtual TextLineInfo? GetLineFromPosition(TextPointer position)
    {
        return null;
    }

    public virtual IEnumerable<TextLineInfo> GetLines()
    {
        yield break;
    }

    /// <inheritdoc />
    public override void Render(DrawingContext context)
    {
        var background = Element?.Background;

        var backgroundSize = BackgroundSize;
        var borderThickness = BorderThickness;
        var borderBrush = BorderBrush;
        var cornerRadius = CornerRadius;

        // Print-margin boxes carry per-side line colours and styles,
        // which the unified border helper does not model.
        if (borderThickness != default && borderBrush is not null)
        {
            // The print-margin path draws its own background and returns early, so the helper
            // below never paints over it.
            if (Element is Block block
                && block.GetValue(Block.BorderSpecProperty) is { } borderSpec
                && borderSpec.PrintMarginBox)
            {
                RenderPrintMarginBoxBorder(context, backgroundSize, borderThickness, borderBrush, background, cornerRadius, borderSpec);
                return;
            }

            _borderRenderHelper ??= new BorderRenderHelper();
            // The background is sized to the inner border edge, so a translucent border does not
            // show the background underneath it.
            _borderRenderHelper.Render(context, backgroundSize, borderThickness, cornerRadius,
                BackgroundSizing.InnerBorderEdge, background, borderBrush, default);
            return;
        }

        // When there is no border, or no brush to draw it, only the background is filled, using
        // the same corner radius.
        if (background is not null)
        {
            context.DrawRectangle(background, null, new RoundedRect(new Rect(default, backgroundSize), cornerRadius));
        }
    }

    /// <summary>
    /// Paint the border of a print-margin box with per-edge colours and
    /// dash styles, falling back to the default border brush where the
    /// per-side line colour is unset.
    /// </summary>
    private static void RenderPrintMarginBoxBorder(
        DrawingContext context, Size size, Thickness thickness, IBrush defaultBrush,
        IBrush? background, CornerRadius cornerRadius, BorderSpec borderSpec)
    {
        // The background fills only the area inside the border.
        var rect = new Rect(
            thickness.Left,
            thickness.Top,
            size.Width - thickness.Left - thickness.Right,
            size.Height - thickness.Top - thickness.Bottom);

        if (background is not null && rect.Width > 0 && rect.Height > 0)
        {
            context.DrawRectangle(background, null, rect);
        }

        if (thickness.Left > 0)
        {
            var brush = borderSpec.LeftLine is { } c
                ? new SolidColorBrush(Color.FromUInt32(c))
                : defaultBrush;
            var pen = MakeBorderPen(brush, thickness.Left, borderSpec.LeftStyle);
            // A pen strokes centred on its line, so the line sits half the thickness in from the
            // edge. A 4-wide left border is drawn at x = 2 and covers 0..4.
            var x = thickness.Left * 0.5;
            context.DrawLine(pen, new Point(x, 0), new Point(x, size.Height));
        }

        if (thickness.Top > 0)
        {
            var brush = borderSpec.TopLine is { } c
                ? new SolidColorBrush(Color.FromUInt32(c))
                : defaultBrush;
            var pen = MakeBorderPen(brush, thickness.Top, borderSpec.TopStyle);
            var y = thickness.Top * 0.5;
            context.DrawLine(pen, new Point(0, y), new Point(size.Width, y));
        }

        if (thickness.Right > 0)
        {
            var brush = borderSpec.RightLine is { } c
                ? new SolidColorBrush(Color.FromUInt32(c))
                : defaultBrush;
            var pen = MakeBorderPen(brush, thickness.Right, borderSpec.RightStyle);
            var x = thickness.Right * 0.5;
            context.DrawLine(pen, new Point(size.Width - x, 0), new Point(size.Width - x, size.Height));
        }

        if (thickness.Bottom > 0)
        {
            var brush = borderSpec.BottomLine is { } c
                ? new SolidColorBrush(Color.FromUInt32(c))
                : defaultBrush;
            var pen = MakeBorderPen(brush, thickness.Bottom, borderSpec.BottomStyle);
            var y = thickness.Bottom * 0.5;
            context.DrawLine(pen, new Point(0, size.Height - y), new Point(size.Width, size.Height - y));
        }
    }

    private static Pen MakeBorderPen(IBrush brush, double thickness, BorderLineStyle style)
    {
        IDashStyle? dash = null;
        // Unlisted styles, including solid, leave dash as null, which draws a solid line.
        switch (style)
        {
            case BorderLineStyle.Dotted: dash = DashStyle.Dot; break;
            case BorderLineStyle.Dashed: dash = DashStyle.Dash; break;
            case BorderLineStyle.DashDot: dash = DashStyle.DashDot; break;
            case BorderLineStyle.DashDotDot: dash = DashStyle.DashDotDot; break;
        }
        return new Pen(brush, thickness, dash);
    }

    /// <summary>
    /// Adjusts the block-level margin before it is applied to this node.
    /// The default implementation leaves the margin unchanged.
    /// </summary>
    protected virtual Thickness CollapseMargin(Thickness margin)
    {
        return margin;
    }

    internal virtual TextPointer? HitTestPosition(Avalonia.Point point) => null;

    protected virtual void OnTextNodeChanged()
    {
        UpdateRenderingProperties();
        InvalidateMeasure();
    }

    protected void UpdateRenderingProperties()
    {
        var properties = ElementStyleInfo.Resolve(Element);
        // Negative padding or border values are clamped to zero so that measure and arrange never
        // deflate by a negative amount.
        Padding = ThicknessExtensions.ClampToZero(properties.Padding);
        BorderThickness = ThicknessExtensions.ClampToZero(properties.BorderThickness);
        BorderBrush = properties.BorderBrush;
        CornerRadius = properties.CornerRadius;
        // Subclasses may alter the block margin before it becomes the layout Margin. This runs on
        // every text-node change and every refresh.
        Margin = CollapseMargin(properties.BlockMargin);
    }

    /// <summary>
    /// Refresh the per-element rendering properties (border, background,
    /// padding) after a document property change that affects them.
    /// </summary>
    internal new virtual void OnPropertyChanged(AvaloniaPropertyChangedEventArgs e)
    {
        // Only theme properties of the border, background and spacing kinds trigger a refresh.
        // Everything else is ignored here.
        if (!PropertyOptionsRegistry.IsRenderThemeProperty(e.Property, out var kind))
            return;

        switch (kind)
        {
            case DefaultMetadata.Border:
            case DefaultMetadata.Background:
            case DefaultMetadata.Spacing:
                RefreshLayout();
                break;
        }
    }

    internal virtual void RefreshLayout()
    {
        UpdateRenderingProperties();
        InvalidateMeasure();
    }

    /// <summary>
    /// Recomputes the rendering properties and invalidates measure.
    /// </summary>
    internal virtual void RefreshMeasureState()
    {
        UpdateRenderingProperties();
        InvalidateMeasure();
    }

    protected sealed override Size MeasureOverride(Size availableSize)
    {
        // The border and padding insets are removed before measuring the content and added back
        // afterwards. With 5 per side, an available width of 200 gives the content 190, and
        // content measuring 100 reports 110.
        var padding = ThicknessExtensions.SumAll(new[] { BorderThickness, Padding });

        var contentSize = availableSize.Deflate(padding);
        var elementSize = MeasureContent(contentSize).Inflate(padding);
        // Nodes that don't stretch keep their background and border
        // to the width of their content.
        double backgroundWidth = StretchBackgroundToAvailableWidth
            ? availableSize.Width
            : elementSize.Width;
        BackgroundSize = new Size(backgroundWidth, elementSize.Height);
        // The size is rounded up, never down, so a fractional background cannot leave a one-pixel
        // gap before the next block.
        if (UseLayoutRounding)
            BackgroundSize = LayoutHelper.RoundLayoutSizeUp(BackgroundSize, 1);
        return elementSize;
    }

    protected sealed override Size ArrangeOverride(Size finalSize)
    {
        var padding = ThicknessExtensions.SumAll(new[] { BorderThickness, Padding });
        // Each dimension is clamped at zero, so a final size smaller than the insets gives an
        // empty content rect rather than a negative one.
        _contentRect = new Rect(padding.Left,
            padding.Top,
            Math.Max(0, finalSize.Width - padding.Left - padding.Right),
            Math.Max(0, finalSize.Height - padding.Top - padding.Bottom));

        ArrangeContent(_contentRect);

        return finalSize;
    }

    /// <summary>
    /// Creates the document node for <paramref name="element"/> and adds it to this node's
    /// logical children.
    /// </summary>
    protected DocumentNode CreateFromElement(AvaloniaObject element)
    {
        var node = CreateDocumentNode(element);
        LogicalChildren.Add(node);
        return node;
    }

    /// <summary>
    /// Whether this node's background rectangle should be widened to the
    /// full available width. Default behaviour is stretch; nodes that
    /// only take the width of their content override to false.
    /// </summary>
    protected virtual bool StretchBackgroundToAvailableWidth => true;

    internal static DocumentNode CreateDocumentNode(AvaloniaObject element)
    {
        // Only rich-text elements can become nodes. Any other object type throws.
        if (element is not RichTextElement richTextElement)
            throw new NotSupportedException("Element type " + element.GetType().Name + " is not supported.");

        var kind = TextNodeFactory.GetNodeKind(richTextElement);
        var handler = TextDocumentNodeKind.GetHandler(kind);
        if (handler is null)
            throw new NotSupportedException($"No handler registered for kind '{kind}'.");

        // A handler that yields null is treated as a configuration error and is not skipped.
        return handler.CreateDocumentNode(richTextElement)
            ?? throw new NotSupportedException($"Handler for kind '{kind}' returned null from CreateDocumentNode. " + "Block-level kinds must return a DocumentNode.");
    }
}
