namespace Avalonia.Controls.Documents.Primitives
{
    using Avalonia.Controls.Metadata;
    using Avalonia.Controls.Primitives;
    using Avalonia.LogicalTree;
    using Avalonia.Media;
    using Avalonia.Metadata;
    using Avalonia.Styling;
    using Avalonia.Utilities;
    using Avalonia.Layout;
    using Avalonia.Input;
    using Avalonia.VisualTree;
    using System;
    using System.Collections.Generic;
    using Avalonia.Controls.Documents.Primitives.DocumentNodes;
    using Avalonia.Controls.Documents.TextModel;
    /// <summary>
    /// The template must supply a VirtualizingContentHost under this part name; OnApplyTemplate
    /// looks it up, and until it exists RealizeNodeWindow and the per-line arrange loop do nothing.
    /// </summary>
    [TemplatePart(VirtualizingContentHost.PartName, typeof(VirtualizingContentHost))]
    public class TextViewBase : TemplatedControl, ITextView, ILogicalScrollable, IScrollable
    {
        /// <summary>
        /// A change to this property reaches OnPropertyChanged, which hands old and new values to
        /// OnDocumentChanged, where events are rewired and all virtualization state is reset.
        /// </summary>
        public static readonly StyledProperty<FlowDocument?> DocumentProperty = AvaloniaProperty.Register<TextViewBase, FlowDocument?>(nameof(Document), defaultValue: null);
        /// <summary>
        /// Besides being set directly, this value is overwritten with SetCurrentValue from the
        /// document's own PagePadding when a document is assigned and whenever that document's
        /// PagePadding changes. Its Top becomes the first cached line position, and its Bottom is
        /// added to the extent height.
        /// </summary>
        public static readonly StyledProperty<Thickness> PagePaddingProperty = AvaloniaProperty.Register<TextViewBase, Thickness>(nameof(PagePadding));
        public static readonly StyledProperty<bool> ShowPageBoundsProperty = AvaloniaProperty.Register<TextViewBase, bool>(nameof(ShowPageBounds), defaultValue: false);
        public static readonly StyledProperty<IBrush?> PageBoundsBrushProperty = AvaloniaProperty.Register<TextViewBase, IBrush?>(nameof(PageBoundsBrush), defaultValue: null);
        public static readonly StyledProperty<ThemeVariant> RequestedThemeVariantProperty = ThemeVariantScope.RequestedThemeVariantProperty.AddOwner<TextViewBase>();
        /// <summary>
        /// Null until OnApplyTemplate has run; derived classes read the host through this accessor.
        /// </summary>
        protected VirtualizingContentHost? ContentHost => _contentHost;
        #region private members
        /// <summary>
        /// Root of the text tree of the current document; its Children list defines the lines, and
        /// a line's index there is also its index in _realizedNodes and _linePositions.
        /// </summary>
        private TextNode? _rootNode;
        private TextDocument? _textDocument;
        /// <summary>
        /// Indexed by line. The array can be longer than _lineCount, since it is allocated with at
        /// least 16 slots. A slot is null when its line is not realized, including lines whose
        /// CreateElement returned null.
        /// </summary>
        private DocumentNode?[]? _realizedNodes;
        /// <summary>
        /// Mirrors _rootNode.Children.Count as of the last resync or splice; MeasureOverride
        /// compares the two to notice changes that arrived without a splice.
        /// </summary>
        private int _lineCount;
        // cached line positions: _linePositions[0] = PagePadding.Top, _linePositions[k + 1] = _linePositions[k] + height of line k
        private double[] _linePositions = Array.Empty<double>();
        /// <summary>
        /// A full-recompute flag; when set, EnsurePositionsValid rebuilds every entry and ignores
        /// _positionsDirtyFrom.
        /// </summary>
        private bool _positionsDirty = true;
        /// <summary>
        /// First line index whose cached position may be stale after a splice, or -1 when only
        /// _positionsDirty matters. Several splices merge to the smallest index.
        /// </summary>
        private int _positionsDirtyFrom = -1;
        // running average of measured line heights: their count and sum,
        // updated as lines are measured so the average is O(1) to query
        private double _measuredHeightSum;
        private int _measuredHeightCount;
        /// <summary>
        /// Height used for every line that has no measurement yet; it stays at DefaultLineHeight
        /// until TrackMeasuredHeight records the first sample.
        /// </summary>
        private double _averageLineHeight = DefaultLineHeight;
        /// <summary>
        /// Caps the measure loop in MeasureOverride, so estimated heights that keep shifting the
        /// window cannot make a single measure pass run forever.
        /// </summary>
        private const int MaxMeasurePasses = 3;
        // default line height used before any real measurement exists
        private const double DefaultLineHeight = 24;
        // extra lines realized above and below the viewport
        private const int ViewportMarginLines = 3;
        // index of first realized line, or -1 when nothing is realized
        private int _startLine = -1;
        // index of last realized line (inclusive), or -1 when nothing is realized
        private int _endLine = -1;
        // scroll offset; always clamped to [0, Extent - Viewport]
        private Vector _scrollOffset;
        /// <summary>
        /// Control size minus Padding, set in MeasureOverride; a dimension measured as unbounded is
        /// stored as 0.
        /// </summary>
        private Size _viewport;
        // Size cached from last layout pass
        private Size _extent;
        // widest measured line width; used as the horizontal extent
        private double _widestLineWidth;
        // content geometry
        // LeftMargin: page padding left plus the centering offset of a fixed-width page
        // ContentWidth: width available to each line between the page paddings
        private double _leftMargin;
        /// <summary>
        /// Width given to each line; it is positive infinity during an unbounded-width measure,
        /// until it is replaced by the widest measured line.
        /// </summary>
        private double _contentWidth;
        /// <summary>
        /// Cached font-derived line height; 0 means not computed yet, and OnPropertyChanged resets
        /// it to 0 when font family or size changes.
        /// </summary>
        private double _defaultLineHeight;
        private bool _isHorizontallyScrollable;
        private bool _isVerticallyScrollable = true;
        /// <summary>
        /// Backing delegate for ILogicalScrollable.ScrollInvalidated, raised by
        /// NotifyScrollInvalidated when the extent or offset changes.
        /// </summary>
        private EventHandler? _scrollInvalidated;
        private VirtualizingContentHost? _contentHost;
        #endregion private members

        static TextViewBase()
        {
            // A transparent brush, unlike a null background, makes the whole control area take
            // part in hit testing, so clicks between lines still reach the view.
            BackgroundProperty.OverrideDefaultValue<TextViewBase>(Brushes.Transparent);
            // The plainest working template ships in code, so the view shows without a style.
            TemplateProperty.OverrideDefaultValue<TextViewBase>(VirtualizingContentHost.CreateDefaultTemplate());
        }

        public TextViewBase()
        {

        }
        
        #region Public members
        
        /// <summary>
        /// Gets or sets the document that the <see cref="TextViewBase"/> displays.
        /// </summary>
        [Content]
        public FlowDocument? Document
        {
            get { return GetValue(DocumentProperty); }
            set { SetValue(DocumentProperty, value); }
        }
        
        /// <summary>
        /// Gets or sets a value that indicates the amount of padding between the page border and the content for each page.
        /// </summary>
        public Thickness PagePadding
        {
            get => GetValue(PagePaddingProperty);
            set => SetValue(PagePaddingProperty, value);
        }
        
        /// <summary>
        /// Gets or sets a value indicating whether page boundaries and page margin bounds should be shown.
        /// </summary>
        public bool ShowPageBounds
        {
            get => GetValue(ShowPageBoundsProperty);
            set => SetValue(ShowPageBoundsProperty, value);
        }
        
        /// <summary>
        /// Gets or sets the brush used to highlight page boundaries and page margin bounds when <see cref="ShowPageBounds"/> is enabled.
        /// </summary>
        public IBrush? PageBoundsBrush
        {
            get => GetValue(PageBoundsBrushProperty);
            set => SetValue(PageBoundsBrushProperty, value);
        }
        
        /// <summary>
        /// Gets or sets the requested theme variant for the <see cref="TextViewBase"/>.
        /// </summary>
        public ThemeVariant RequestedThemeVariant
        {
            get { return GetValue(RequestedThemeVariantProperty); }
            set { SetValue(RequestedThemeVariantProperty, value); }
        }
        #endregion public members
        #region private methods
        /// <summary>
        /// Clears destination first and then adds the non-null nodes of the current window in line
        /// order; it stays empty when nothing is realized.
        /// </summary>
        protected void GetRealizedNodes(List<DocumentNode> destination)
        {
            destination.Clear();
            if (_realizedNodes == null || _startLine < 0)
                return;
            // The _lineCount bound keeps the loop inside valid lines even if the window indices
            // are out of date after the line count shrank.
            for (int i = _startLine; i <= _endLine && i < _lineCount; i++)
            {
                DocumentNode? node = _realizedNodes[i];
                if (node != null)
                    destination.Add(node);
            }
        }

        internal void CopyRealizedNodes(List<DocumentNode> destination) => GetRealizedNodes(destination);
        #endregion private methods

        #region Scrolling

        Size IScrollable.Extent => _extent;

        Vector IScrollable.Offset
        {
            get => _scrollOffset;
            set
            {
                // The offset is clamped against the cached extent and viewport. Example: extent
                // height 1000, viewport 300, requested Y 900 gives 700. Only a real change
                // invalidates measure, because the realized window depends on the offset, and
                // raises ScrollInvalidated.
                Vector clamped = ClampOffset(value);
                if (_scrollOffset != clamped)
                {
                    _scrollOffset = clamped;
                    InvalidateMeasure();
                    NotifyScrollInvalidated();
                }
            }
        }

        Size IScrollable.Viewport => _viewport;

        bool IScrollable.CanHorizontallyScroll => _isHorizontallyScrollable;

        bool IScrollable.CanVerticallyScroll => _isVerticallyScrollable;

        bool ILogicalScrollable.CanHorizontallyScroll
        {
            get => _isHorizontallyScrollable;
            set => _isHorizontallyScrollable = value;
        }

        bool ILogicalScrollable.CanVerticallyScroll
        {
            get => _isVerticallyScrollable;
            set => _isVerticallyScrollable = value;
        }

        /// <summary>
        /// Always true, so a hosting scroll presenter uses the extent, viewport and offset reported
        /// here instead of scrolling the control as one large visual.
        /// </summary>
        bool ILogicalScrollable.IsLogicalScrollEnabled => true;

        /// <summary>
        /// One scroll step is one unit horizontally and three default line heights vertically.
        /// Example: a font giving a 20 pixel line height scrolls 60 pixels per step.
        /// </summary>
        Size ILogicalScrollable.ScrollSize => new Size(1, GetDefaultLineHeight() * 3);

        /// <summary>
        /// A page step moves by one whole viewport.
        /// </summary>
        Size ILogicalScrollable.PageScrollSize => _viewport;

        event EventHandler? ILogicalScrollable.ScrollInvalidated
        {
            add => _scrollInvalidated += value;
            remove => _scrollInvalidated -= value;
        }

        /// <summary>
        /// Only realized lines are searched. The target matches a line when it is the line's node
        /// itself or a visual descendant of it. The target rectangle is then shifted down by that
        /// line's cached top in content coordinates and scrolled into view; false means no realized
        /// line contained the target or no scroll was needed.
        /// </summary>
        bool ILogicalScrollable.BringIntoView(Control target, Rect targetRect)
        {
            if (_realizedNodes == null || _rootNode == null || _startLine < 0)
                return false;

            for (int i = _startLine; i <= _endLine && i < _lineCount; i++)
            {
                // A null slot matches nothing, because ReferenceEquals fails and
                // IsVisualDescendant returns false for a null ancestor.
                if (ReferenceEquals(_realizedNodes[i], target) || IsVisualDescendant(target, _realizedNodes[i]))
                {
                    double lineTop = _linePositions[i];
                    Rect rect = targetRect.Translate(new Vector(0, lineTop));
                    return ScrollRectIntoView(rect);
                }
            }
            return false;
        }

        Control? ILogicalScrollable.GetControlInDirection(NavigationDirection direction, Control? from)
        {
            // No directional focus navigation between lines is offered; the hosting scroll logic
            // always gets null.
            return null;
        }

        void ILogicalScrollable.RaiseScrollInvalidated(EventArgs e)
        {
            _scrollInvalidated?.Invoke(this, e);
        }

        #endregion Scrolling

        #region Layout and caret methods

        TextDocument? ITextView.TextDocument => _textDocument;

        /// <summary>
        /// Layout counts as valid exactly when the control's arrange pass is valid.
        /// </summary>
        bool ITextView.IsLayoutValid => IsArrangeValid;

        event EventHandler ITextView.LayoutUpdated
        {
            add => LayoutUpdated += value;
            remove => LayoutUpdated -= value;
        }

        /// <summary>
        /// The top-level line holding the position must be realized. The node returns a rectangle
        /// local to itself, which is then moved by the node's origin relative to this control. A
        /// rectangle that cannot be resolved yields the default empty Rect.
        /// </summary>
        public Rect GetRectangleFromTextPosition(TextPointer position, LogicalDirection direction)
        {
            if (position == null || _rootNode == null)
                return default;

            // With no lines, a zero-width caret rectangle one default line tall sits where the
            // first line would start. Example: Padding.Left 5, _leftMargin 20, Padding.Top 5,
            // PagePadding.Top 10 gives x 25, y 15.
            if (_lineCount == 0)
            {
                var padding = Padding;
                return new Rect(padding.Left + _leftMargin, padding.Top + PagePadding.Top, 0, GetDefaultLineHeight());
            }

            var (node, lineIndex) = FindNodeAndIndex(position);
            if (node == null || lineIndex < 0)
                return default;

            // A line outside the realized window has no node to ask, so callers must scroll it
            // into view before they can get a rectangle.
            if (_realizedNodes == null || _realizedNodes[lineIndex] == null)
                return default;
            var rect = node.GetRectFromTextPointer(position, direction);

            if (rect.HasValue)
            {
                // Get node's position in TextViewBase's coordinate system
                Point? nodeTopLeft = node.TranslatePoint(new Point(0, 0), this);
                // If the node cannot be translated into this control's space, the line-local
                // rectangle is returned unchanged.
                if (!nodeTopLeft.HasValue)
                    return rect.Value;

                // Translate line-local rect to TextViewBase coordinates
                return rect.Value.Translate(nodeTopLeft.Value);
            }

            return default;
        }

        /// <summary>
        /// The point is in this control's coordinates. With snapToText false, only a direct hit on
        /// a realized line yields a position. With it true, points above, below or beside the text
        /// snap to the nearest start, end or line edge.
        /// </summary>
        public TextPointer? GetTextPositionFromPoint(Point point, bool snapToText)
        {
            if (_rootNode == null || _lineCount == 0)
            {
                // Without lines, a non-snapping query finds nothing; a snapping one picks the
                // document start for points above the control's top edge and the end otherwise.
                if (!snapToText)
                    return null;
                if (_textDocument == null)
                    return null;
                return point.Y < 0 ? _textDocument.ContentStart : _textDocument.ContentEnd;
            }

            // Convert panel coordinates into content host coordinates
            var hostPoint = ConvertToContentHostCoordinates(point);

            // refresh cached line positions; EnsurePositionsValid is a no-op when already clean
            EnsurePositionsValid();

            // The point is in viewport coordinates, while line positions are content coordinates, so
            // the scroll offset is added.
            double contentY = hostPoint.Y + _scrollOffset.Y;

            // Above the document — return ContentStart when snapping
            if (snapToText && contentY <= 0)
            {
                if (_textDocument == null)
                    return null;
                TextPointer? firstPosition = _textDocument.FindFirstContextPosition(_textDocument.ContentStart);
                if (firstPosition != null)
                    return firstPosition;
                return _textDocument.ContentStart.CreatePointer(0, LogicalDirection.Backward);
            }

            // Below the document — return ContentEnd when snapping
            if (snapToText && contentY >= _linePositions[_lineCount])
            {
                if (_textDocument == null)
                    return null;
                TextPointer? lastPosition = _textDocument.FindLastContextPosition(_textDocument.ContentEnd);
                if (lastPosition != null)
                    return lastPosition;
                return _textDocument.ContentEnd.CreatePointer(_textDocument.Length, LogicalDirection.Forward);
            }

            // Binary search over cached positions — O(log n), no layout required
            int lineIndex = GetLineIndexForY(contentY);

            if (lineIndex >= 0 && lineIndex < _lineCount)
            {
                // An unrealized line has no node to hit-test, and the query returns null even when
                // snapping.
                if (_realizedNodes?[lineIndex] != null)
                {
                    var node = _realizedNodes[lineIndex]!;
                    // The node is hit-tested with the content host point, not with the
                    // scroll-adjusted content y.
                    var result = node.HitTestPoint(hostPoint);
                    if (result != null)
                        return result;

                    if (snapToText)
                    {
                        // Point is within node bounds but no position matched — find nearest
                        double clampedX = Math.Clamp(hostPoint.X, node.Bounds.Left, node.Bounds.Right);
                        var clamped = new Point(clampedX, hostPoint.Y);
                        var nearest = node.HitTestPoint(clamped);
                        if (nearest != null)
                            return nearest;

                        // Nothing hit on this line — snap to start or end by the line's vertical middle
                        double lineTop = _linePositions[lineIndex];
                        double lineHeight = GetLineHeight(lineIndex);
                        double lineMiddle = lineTop + lineHeight * 0.5;
                        // Example: a line from 100 to 140 has its middle at 120, so content y 115
                        // snaps to the node's start and 125 to its end.
                        return contentY <= lineMiddle ? node.ContentStart : node.ContentEnd;
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    return null;
                }
            }

            if (!snapToText)
                return null;

            // Fallback: pick the nearest realized line
            return HitTestFallback(lineIndex, hostPoint.X, contentY);
        }

        /// <summary>
        /// Resolves the top-level line holding the position and asks its realized node for the
        /// layout line. A pointer sitting exactly at a node's end with forward direction, whose own
        /// node lies outside that line's tree, belongs to the start of the following line. That
        /// next line is tried first when it is realized; otherwise the position's own line is used,
        /// and null is returned when neither gives a valid line.
        /// </summary>
        public ITextLine? GetLineFromPosition(TextPointer position)
        {
            if (position == null)
                return null;

            var (node, lineIndex) = FindNodeAndIndex(position);
            if (node == null)
                return null;

            TextRange? nodeRange = node.ContentRange;
            if (nodeRange != null
                && position.Offset == nodeRange.End.Offset
                && position.LogicalDirection == LogicalDirection.Forward
                && !IsElementInSubtree(position.Node, node.TextNode))
            {
                // The lookup for the next line is only attempted while it exists and is realized;
                // otherwise the code falls through to the current node.
                int nextIndex = lineIndex + 1;
                if (nextIndex < _lineCount && _realizedNodes != null)
                {
                    DocumentNode? nextNode = _realizedNodes[nextIndex];
                    if (nextNode != null)
                    {
                        var nextLayoutLine = nextNode.GetLineFromPosition(position);
                        if (nextLayoutLine.HasValue && nextLayoutLine.Value.IsValid)
                            return nextLayoutLine.Value;
                    }
                }
            }

            var layoutLine = node.GetLineFromPosition(position);
            if (layoutLine.HasValue && layoutLine.Value.IsValid)
            {
                return layoutLine.Value;
            }
            return null;
        }

        /// <summary>
        /// Steps down one visual line. The order is: an empty line uses the next caret position of
        /// its node; the last wrapped line of a node steps into the adjacent context position;
        /// otherwise the line's end offset is resolved forward. If that still lands on the same
        /// line, because two lines share the boundary offset, one offset further is tried, and null
        /// is returned when even that does not leave the line.
        /// </summary>
        public ITextLine? GetNextLine(ITextLine currentLine)
        {
            if (currentLine == null || _textDocument == null)
                return null;

            // empty lines step through the next caret position of their node
            if (currentLine.Length == 0)
                return GetNextCaretLine(currentLine);

            if (TryGetWrappedLineForInnerLine(currentLine, forward: true, out var nextForInner))
                return nextForInner;

            TextPointer? nextPosition = _textDocument.GetTextPositionFromOffset(currentLine.EndPosition.Offset, LogicalDirection.Forward);
            if (nextPosition == null)
                return null;
            ITextLine? nextLine = GetLineFromPosition(nextPosition);
            if (nextLine == null)
                return null;
            
            if (AreSameLine(currentLine, nextLine))
            {
                // Example: a line ending at offset 42 resolves offset 42 forward back onto itself,
                // so offset 43 is tried next.
                int nextOffset = currentLine.EndPosition.Offset + 1;
                // Stepping past the document length means there is no further line.
                if (nextOffset > _textDocument.Length)
                    return null;
                TextPointer? positionPastBoundary = _textDocument.GetTextPositionFromOffset(nextOffset, LogicalDirection.Forward);
                if (positionPastBoundary == null) // Can be null at document tail
                    return null;
                nextLine = GetLineFromPosition(positionPastBoundary);
                if (nextLine != null && AreSameLine(currentLine, nextLine))
                    return null; // can happen when the line is the last one for the given node
            }
            return nextLine;
        }

        /// <summary>
        /// Steps up one visual line, mirroring GetNextLine. Additionally, when the line's node is
        /// preceded in its parent by a sibling with an empty span, the caret-position step is used
        /// so that the empty sibling can be entered.
        /// </summary>
        public ITextLine? GetPreviousLine(ITextLine currentLine)
        {
            if (currentLine == null || _textDocument == null)
                return null;

            if (currentLine.Length == 0)
                return GetPrevCaretLine(currentLine);
            
            if (currentLine.ContainingElement is DocumentNode nodeForCurrent)
            {
                TextNode? textNode = nodeForCurrent.TextNode;
                if (textNode != null && textNode.Parent != null)
                {
                    int nodeIndex = textNode.GetIndex();
                    // A zero-length previous sibling has no offset of its own, so offset-based
                    // stepping would skip over it.
                    if (nodeIndex > 0 && textNode.Parent.Children[nodeIndex - 1].Span.Length == 0)
                    {
                        return GetPrevCaretLine(currentLine);
                    }
                }
            }
            
            if (TryGetWrappedLineForInnerLine(currentLine, forward: false, out var prevForInner))
                return prevForInner;

            TextPointer? prevPosition = _textDocument.GetTextPositionFromOffset(currentLine.StartPosition.Offset, LogicalDirection.Backward);
            if (prevPosition == null)
                return null;
            ITextLine? prevLine = GetLineFromPosition(prevPosition);
            
            if (prevLine == null)
                return null;
            if (AreSameLine(currentLine, prevLine))
            {
                // Example: a line starting at offset 10 that resolves back onto itself retries at
                // offset 9 with backward direction; offset 0 has nothing before it.
                int prevOffset = currentLine.StartPosition.Offset - 1;
                if (prevOffset < 0)
                    return null;
                TextPointer? positionBeforeBoundary = _textDocument.GetTextPositionFromOffset(prevOffset, LogicalDirection.Backward);
                if (positionBeforeBoundary == null)
                    return null;
                prevLine = GetLineFromPosition(positionBeforeBoundary);
                if (prevLine != null && AreSameLine(currentLine, prevLine))
                    return null; // can happen when the line is the first one for the given node
            }
            return prevLine;
        }

        /// <summary>
        /// <para>Internal shared routine for <see cref="GetNextLine"/> and <see cref="GetPreviousLine"/>.</para>
        /// <para>When <paramref name="currentLine"/> is the last (forward) or first (backward) wrapped line of its node's
        /// content, steps to the adjacent context position of the node's start and returns the line there.</para>
        /// </summary>
        /// <param name="currentLine">The line from which to step.</param>
        /// <param name="forward"><c>true</c> to step toward the end of content; <c>false</c> toward the start.</param>
        /// <param name="resultLine">The line stepped into, or <c>null</c>.</param>
        /// <returns><c>true</c> when a line was found; otherwise <c>false</c> and the caller continues with offset resolution.</returns>
        private bool TryGetWrappedLineForInnerLine(ITextLine currentLine, bool forward, out ITextLine? resultLine)
        {
            resultLine = null;
            if (_textDocument == null || currentLine.ContainingElement is not DocumentNode node)
            {
                return false;
            }

            TextPointer? contentStart = node.ContentStart;
            TextPointer? contentEnd = node.ContentEnd;
            if (contentStart == null || contentEnd == null)
            {
                return false;
            }

            // Boundary test: is currentLine the first/last wrapped line of this node's own content?
            if (forward)
            {
                if (currentLine.EndPosition.Offset != contentEnd.Offset)
                    return false;
            }
            else if (currentLine.StartPosition.Offset != contentStart.Offset)
            {
                return false;
            }

            // Both directions step from the node's content start rather than its end; the boundary
            // test above already decided that currentLine is the edge line.
            TextPointer? innerPointer = forward
                ? _textDocument.GetNextContextPosition(contentStart)
                : _textDocument.GetPreviousContextPosition(contentStart);
            if (innerPointer == null)
            {
                return false;
            }

            TextNode? innerNode = _textDocument.GetNodeAtPosition(innerPointer);
            if (innerNode == null)
            {
                return false;
            }

            TextPointer targetPointer = innerPointer;
            // Stepping backward into a non-empty node targets a position created at that node
            // instead of the raw context position.
            if (!forward && innerNode.Span.Length > 0)
            {
                targetPointer = _textDocument.CreatePositionAtNode(innerNode);
            }

            resultLine = GetLineFromPosition(targetPointer);
            return resultLine != null;
        }

        /// <summary>
        /// <para>Returns a TextPointer representing the start position of the line that contains <paramref name="position"/>.</para>
        /// <para>For an empty line, returns the content start of the line's node when available.</para>
        /// <para>Returns null if the line cannot be resolved.</para>
        /// </summary>
        public TextPointer? GetPositionAtLineStart(TextPointer position)
        {
            var line = GetLineFromPosition(position);
            if (line == null || _textDocument == null)
                return null;

            // An empty line has no characters to take offsets from, so its node's content start is
            // used when the node has one.
            if (line.Length == 0 && line.ContainingElement is DocumentNode node)
            {
                TextPointer? contentStart = node.ContentStart;
                if (contentStart != null)
                    return contentStart;
            }

            // The result is a fresh pointer made by the document from the line's start offset and
            // direction.
            return _textDocument.GetTextPositionFromOffset(line.StartPosition.Offset, line.StartPosition.Direction);
        }

        /// <summary>
        /// <para>Returns a TextPointer representing the end position of the line that contains <paramref name="position"/>.</para>
        /// <para>For an empty line, returns the content end of the line's node when available.</para>
        /// <para>Returns null if the line cannot be resolved.</para>
        /// </summary>
        public TextPointer? GetPositionAtLineEnd(TextPointer position)
        {
            var line = GetLineFromPosition(position);
            if (line == null || _textDocument == null)
                return null;

            if (line.Length == 0 && line.ContainingElement is DocumentNode node)
            {
                TextPointer? contentEnd = node.ContentEnd;
                if (contentEnd != null)
                    return contentEnd;
            }

            // Without a line break, the end position belongs to this line
            LogicalDirection direction = line.HasLineBreak ? line.EndPosition.Direction : LogicalDirection.Backward;

            // Example: a wrapped line ending at offset 80 with no line break yields a backward
            // pointer at 80, which stays on this line instead of the start of the next one.
            return _textDocument.GetTextPositionFromOffset(line.EndPosition.Offset, direction);
        }

        /// <summary>
        /// Finds the caret position on a given line closest to horizontal x, as used for vertical
        /// caret movement. The first attempt goes through a line-breaking container ancestor's
        /// children. Next, an empty line gives its content start. Then x is clamped to the line, y
        /// is put at the line's middle, the point is converted into the parent node's space and the
        /// node is hit-tested. Without a hit, the node's start or end is chosen by vertical half.
        /// </summary>
        public TextPointer? GetPositionAtLineX(ITextLine line, double x)
        {
            if (line == null || _textDocument == null)
                return null;

            if (line.ContainingElement is DocumentNode node)
            {
                // y is the vertical middle of the line. Example: bounds top 40 and height 20 give
                // 50.
                double nodeY = line.Bounds.Top + line.Bounds.Height * 0.5;
                var pointer = HitTestTextPosition(node, x, nodeY);
                if (pointer != null)
                    return pointer;
            }

            if (line.Length == 0 && line.ContainingElement is DocumentNode emptyNode)
            {
                TextPointer? contentStart = emptyNode.ContentStart;
                if (contentStart != null)
                    return contentStart;
            }

            // Fallback: compute the x/y for the line's bounding box, then hit-test the line's node.
            double clampedX = Math.Clamp(x, line.Bounds.Left, line.Bounds.Right);
            double y = line.Bounds.Top + line.Bounds.Height * 0.5;
            var wantedPointerPosition = new Point(clampedX, y);
            if (line.ContainingElement is DocumentNode nodeWithParent)
            {
                Visual? parentNode = nodeWithParent.ParentNode;
                // The point is converted into the parent node's coordinates, or into content host
                // coordinates when the node has no parent; if the conversion fails, a snapping
                // point hit test over the whole view is used instead.
                Point? parentCoords = (parentNode != null)
                    ? this.TranslatePoint(wantedPointerPosition, parentNode)
                    : ConvertToContentHostCoordinates(wantedPointerPosition);
                if (parentCoords == null)
                {
                    return GetTextPositionFromPoint(wantedPointerPosition, snapToText: true);
                }
                var pointer = nodeWithParent.HitTestPoint(parentCoords.Value);
                if (pointer != null)
                {
                    // At the end of a wrapped line, keep the caret on this line.
                    if (!line.HasLineBreak)
                    {
                        // Example: on a wrapped line ending at offset 80, a forward hit at 80
                        // would move to the next line's start, so it is returned as offset 80 with
                        // backward direction.
                        if (pointer.Offset == line.EndPosition.Offset && pointer.LogicalDirection == LogicalDirection.Forward)
                        {
                            return pointer.CreatePointer(pointer.Offset, LogicalDirection.Backward);
                        }
                    }
                    return pointer;
                }

                Rect bounds = nodeWithParent.Bounds;
                double nodeCenterY = bounds.Top + bounds.Height * 0.5;
                // No position was hit, so the point's side of the node's vertical centre decides
                // between content start and end.
                if (parentCoords.Value.Y <= nodeCenterY)
                    return nodeWithParent.ContentStart;
                else
                    return nodeWithParent.ContentEnd;
            }

            return GetTextPositionFromPoint(wantedPointerPosition, snapToText: true);
        }
        
        /// <summary>
        /// Returns the line containing the position when it can be resolved. Otherwise it returns
        /// the first line of the first realized node, in line order, whose content range ends at or
        /// after the position. It returns null when nothing is realized or no realized node reaches
        /// that far.
        /// </summary>
        public ITextLine? GetVisibleLineAtOrAfter(TextPointer position)
        {
            if (position == null || _textDocument == null || _realizedNodes == null || _startLine < 0)
                return null;

            // Fast path: a realized, containing line at the requested position.
            var containingLine = GetLineFromPosition(position);
            if (containingLine != null)
                return containingLine;

            for (int i = _startLine; i <= _endLine && i < _lineCount; i++)
            {
                DocumentNode? node = _realizedNodes[i];
                if (node == null)
                    continue;

                TextRange? range = node.ContentRange;
                // Nodes whose content ends before the requested offset lie wholly above it and are
                // skipped.
                if (range == null || range.End.Offset < position.Offset)
                    continue;
                
                // A forward pointer at the range start selects the node's first line rather than
                // the end of something before it.
                TextPointer? candidatePointer = range.Start.CreatePointer(range.Start.Offset, LogicalDirection.Forward);
                if (candidatePointer == null)
                    continue;
                TextLineInfo? layoutLine = node.GetLineFromPosition(candidatePointer);
                if (layoutLine.HasValue && layoutLine.Value.IsValid)
                    return layoutLine.Value;
            }
            return null;
        }

        /// <summary>
        /// Scrolls vertically by the least amount that shows the whole top-level line holding the
        /// position, using the cached top and height, which may still be an estimate for unmeasured
        /// lines. If the line is taller than the viewport, its top wins.
        /// </summary>
        public void EnsurePositionVisible(TextPointer position)
        {
            if (position == null || _rootNode == null)
                return;
            // make sure line positions are up to date
            EnsurePositionsValid();
            
            // Find the top-level line that hosts this position.
            TextNode node = position.Node;
            while (node.Parent != null && !node.Parent.IsRoot)
            {
                node = node.Parent;
            }
            int lineIndex = GetLineIndexForNode(_rootNode, node);
            if (lineIndex < 0)
                return;
            
            double lineY = _linePositions[lineIndex];
            double lineH = GetLineHeight(lineIndex);

            double targetY = _scrollOffset.Y;
            
            if (lineY + lineH > _scrollOffset.Y + _viewport.Height)
            {
                // Example: viewport 300, offset 0, a line at 400 with height 24 gives target 124,
                // so the line's bottom meets the viewport's bottom.
                targetY = lineY + lineH - _viewport.Height;
            }
            if (lineY < targetY)
            {
                targetY = lineY;
            }
            targetY = Math.Max(0, targetY);

            // Moves under half a pixel are ignored so repeated calls do not cause needless
            // relayouts.
            if (Math.Abs(targetY - _scrollOffset.Y) < 0.5)
                return;

            ((IScrollable)this).Offset = new Vector(_scrollOffset.X, targetY);
        }
        #endregion Layout and caret methods

        #region Control lifecycle and rendering

        protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
        {
            base.OnApplyTemplate(e);
            // The host is kept for RealizeNodeWindow and the measure and arrange helpers.
            _contentHost = e.NameScope.Get<VirtualizingContentHost>(VirtualizingContentHost.PartName);
        }

        /// <summary>
        /// Order of work: viewport and page geometry come first; the line count is then resynced
        /// and positions are refreshed; the window of lines to realize is picked, lines outside it
        /// are recycled, and the window is realized and measured repeatedly. Last come the extent
        /// and the content host measure. An unbounded dimension means every line is realized and
        /// the control asks for its whole content size.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            var padding = Padding;
            bool horizInfinite = double.IsPositiveInfinity(availableSize.Width);
            bool vertInfinite = double.IsPositiveInfinity(availableSize.Height);
            bool anyInfinite = horizInfinite | vertInfinite;

            // Example: 800 by 600 available with Padding 10 on every side gives a 780 by 580
            // viewport.
            _viewport = new Size(
                horizInfinite ? 0 : Math.Max(0, availableSize.Width - padding.Left - padding.Right),
                vertInfinite ? 0 : Math.Max(0, availableSize.Height - padding.Top - padding.Bottom));

            // Push the available size to the document when PageWidth/PageHeight are not explicitly set.
            UpdateDocumentAvailableSize(availableSize, padding);

            Thickness pagePadding;

            if (horizInfinite)
            {
                pagePadding = PagePadding;
                _leftMargin = pagePadding.Left;
                // With unbounded width there is no width to wrap to. Lines are measured at
                // infinity, and the content width is replaced by the widest line after the loop.
                _contentWidth = double.PositiveInfinity;
            }
            else
            {
                // Page geometry reads _viewport, so it can only be computed after the viewport is
                // set above.
                RecomputePageGeometry();
            }

            // pick up line-count changes from the document
            if (_rootNode != null && _rootNode.Children.Count != _lineCount)
            {
                // Resync reuses nodes whose lines still exist, recycles the rest and resets the
                // window; positions must then be rebuilt because line indices may have moved.
                ResyncRealizedNodes();
                _positionsDirty = true;
            }

            // empty document — paddings and one empty line; a finite width is taken whole
            if (_rootNode == null || _lineCount == 0)
            {
                pagePadding = PagePadding;
                double emptyLineH = GetDefaultLineHeight();
                double emptyHeight = pagePadding.Top + emptyLineH + pagePadding.Bottom;

                // An empty document reports zero extent width and a height of both page paddings
                // plus one default line.
                SetExtent(0d, emptyHeight);

                if (horizInfinite)
                {
                    _contentWidth = 0;
                    _leftMargin = pagePadding.Left;
                }

                // Example: unbounded width with Padding 5 and 5 and PagePadding 20 and 20 asks for
                // 50; a finite width is taken whole.
                double emptyWidth = horizInfinite ? padding.Left + padding.Right + pagePadding.Left + pagePadding.Right : availableSize.Width;
                double totalHeight = emptyHeight + padding.Top + padding.Bottom;
                MeasureContentHost(
                    new Size(emptyWidth, vertInfinite ? totalHeight : availableSize.Height));

                return new Size(emptyWidth, totalHeight);
            }

            // The window calculation below binary-searches _linePositions, so the cached positions
            // must be current first.
            EnsurePositionsValid();
            
            int startToRealize, endToRealize;
            
            // A finite size realizes the viewport plus ViewportMarginLines on each side; if either
            // dimension is unbounded, every line is realized.
            if (!anyInfinite)
            {
                (startToRealize, endToRealize) = GetRealizedLineRange();
            }
            else
            {
                // unbounded: realize every line
                endToRealize = _lineCount - 1;
                startToRealize = 0;
            }
            
            // Eviction compares against the window of the previous pass, which _startLine and
            // _endLine still hold because they are only updated after the loop.
            EvictOutOfWindow(startToRealize, endToRealize);
            double maxLineWidth = 0;

            // Measuring realized lines replaces estimated heights with real ones. This shifts
            // line positions and can move which lines fall in the viewport. The window is therefore
            // re-realized and remeasured, at most MaxMeasurePasses times, until it stops moving.
            for (int pass = 0; pass < MaxMeasurePasses; pass++)
            {
                RealizeNodeWindow(startToRealize, endToRealize, _contentWidth);

                bool changed = false;

                // The extra Children.Count bound guards against a line list that changed since
                // _lineCount was last synced.
                for (int i = startToRealize; i <= endToRealize && i < _lineCount && i < _rootNode.Children.Count; i++)
                {
                    DocumentNode? node = _realizedNodes![i];
                    if (node == null)
                        continue;

                    // Lines get the content width and unbounded height so each reports its natural
                    // wrapped height.
                    node.Measure(new Size(_contentWidth, double.PositiveInfinity));
                    double lineH = node.DesiredSize.Height;
                    maxLineWidth = Math.Max(maxLineWidth, node.DesiredSize.Width);
                    TextNode lineNode = _rootNode.Children[i];

                    // A negative MeasuredSize marks a line never measured. Differences of half a
                    // pixel or less are ignored so the loop can settle, and each stored height
                    // also feeds the running average used for unmeasured lines.
                    double currentEstimated = lineNode.MeasuredSize;
                    if (currentEstimated < 0 || Math.Abs(currentEstimated - lineH) > 0.5)
                    {
                        lineNode.SetMeasuredSize(lineH);
                        TrackMeasuredHeight(lineH);
                        changed = true;
                    }
                }

                if (!changed)
                    break;

                // Positions are rebuilt from scratch because any measured line above the window
                // shifts all lines below it.
                _positionsDirty = true;
                // Line positions must reflect the new heights before the visible window is computed
                // again below.
                RecomputeAllPositions();

                // An unbounded measure already realized every line, so there is no window to move.
                if (anyInfinite)
                    break;
                
                var (computedStartLine, computedEndLine) = GetRealizedLineRange();
                if (computedStartLine >= startToRealize && computedEndLine <= endToRealize)
                    break;

                // The window only grows across passes, so nodes realized in an earlier pass are
                // measured again, not evicted mid-loop.
                startToRealize = Math.Min(startToRealize, computedStartLine);
                endToRealize = Math.Max(endToRealize, computedEndLine);
            }

            if (horizInfinite)
            {
                // With unbounded width the widest line is taken from this measure alone; with a
                // finite width _widestLineWidth only grows, keeping the largest width seen so far
                // as the horizontal extent.
                _widestLineWidth = maxLineWidth;
                // when unbounded, the widest measured line becomes the content width
                _contentWidth = maxLineWidth;
            }
            else
            {
                _widestLineWidth = Math.Max(_widestLineWidth, maxLineWidth);
            }

            // The extent height is the bottom of the last line plus the bottom page padding.
            // _linePositions[0] already includes the top padding.
            SetExtent(_widestLineWidth, _linePositions[_lineCount] + PagePadding.Bottom);

            // This window is what ArrangeOverride places and what the next EvictOutOfWindow
            // compares against.
            _startLine = startToRealize;
            _endLine = endToRealize;
            
            var resultPadding = PagePadding;
            double resultWidth = horizInfinite ? maxLineWidth + resultPadding.Left + resultPadding.Right + padding.Left + padding.Right : availableSize.Width;
            // With a finite height the control never asks for more than the content height and its
            // padding, so a short document can take less space.
            double resultHeight = vertInfinite ? _extent.Height + padding.Top + padding.Bottom : Math.Min(availableSize.Height, _extent.Height + padding.Top + padding.Bottom);

            // Unbounded dimensions give the template root the computed size, bounded ones the full
            // available size.
            MeasureContentHost(new Size(
                horizInfinite ? resultWidth : availableSize.Width,
                vertInfinite ? resultHeight : availableSize.Height));

            return new Size(resultWidth, resultHeight);
        }
        
        /// <summary>
        /// The template root is arranged first, and the document page size is refreshed from the
        /// final size, which can differ from the measured available size. Each realized line is
        /// then placed at the left margin with the full content width and its own desired height.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            ArrangeContentHost(finalSize);
            UpdateDocumentAvailableSize(finalSize, Padding);

            // Without a document, template part or realized window, only the template root is
            // arranged.
            if (_realizedNodes == null || _rootNode == null || _contentHost == null || _startLine < 0)
                return finalSize;

            for (int i = _startLine; i <= _endLine && i < _lineCount; i++)
            {
                DocumentNode? node = _realizedNodes[i];
                if (node == null)
                    continue;
                // Line positions are content coordinates, so lines are placed relative to the scrolled
                // top. Lines above the viewport get negative y.
                double y = _linePositions[i] - _scrollOffset.Y;
                node.Arrange(new Rect(_leftMargin, y, _contentWidth, node.DesiredSize.Height));
            }
            
            return finalSize;
        }

        /// <summary>
        /// SuppressMeasureInvalidation is raised only for the duration of the template root's
        /// Measure call and is always cleared again in the finally block, even if Measure throws.
        /// </summary>
        private void MeasureContentHost(Size size)
        {
            if (VisualChildren.Count <= 0)
                return;
            if (VisualChildren[0] is not Layoutable templateRoot)
                return;

            if (_contentHost != null)
                _contentHost.SuppressMeasureInvalidation = true;
            try
            {
                templateRoot.Measure(size);
            }
            finally
            {
                if (_contentHost != null)
                    _contentHost.SuppressMeasureInvalidation = false;
            }
        }

        private void ArrangeContentHost(Size finalSize)
        {
            if (VisualChildren.Count <= 0)
                return;
            Layoutable? templateRoot = VisualChildren[0] as Layoutable;
            // The template root gets the whole final rectangle; lines are positioned separately by
            // ArrangeOverride.
            templateRoot?.Arrange(new Rect(finalSize));
        }

        #endregion Control lifecycle and rendering

        /// <summary>
        /// Returns the cached value when present. Otherwise it builds a normal-style typeface from
        /// the inherited font family and size and takes Descent minus Ascent plus LineGap of its
        /// metrics. Example: Ascent -15, Descent 5 and LineGap 0 give 20. Font changes reset the
        /// cache through OnPropertyChanged.
        /// </summary>
        private double GetDefaultLineHeight()
        {
            if (_defaultLineHeight > 0)
                return _defaultLineHeight;

            // Derive the line height from the control's font properties.
            var fontFamily = GetValue(TextElement.FontFamilyProperty);
            var fontSize = GetValue(TextElement.FontSizeProperty);
            var typeface = new Typeface(fontFamily, FontStyle.Normal, FontWeight.Normal, FontStretch.Normal);
            var metrics = new Media.TextFormatting.TextMetrics(typeface.GlyphTypeface, fontSize);

            _defaultLineHeight = metrics.Descent - metrics.Ascent + metrics.LineGap;
            return _defaultLineHeight;
        }

        /// <summary>
        /// Called from measure, arrange and document assignment. It writes PageWidth and PageHeight
        /// into the text document only for dimensions not fixed by the author, and only when the
        /// value moves by more than 0.1. Sizes of 1 or less are written as null.
        /// </summary>
        private void UpdateDocumentAvailableSize(Size availableSize, Thickness padding)
        {
            if (_textDocument == null)
                return;

            double availableWidth = ComputeDimension(availableSize.Width, _viewport.Width, padding.Left + padding.Right);
            double availableHeight = ComputeDimension(availableSize.Height, _viewport.Height, padding.Top + padding.Bottom);

            // Only fill dimensions the author left unset; fixed PageWidth/PageHeight must not be overwritten
            if (!_textDocument.IsPageWidthFixed)
            {
                double? widthValue = MakeValueFromDimension(availableWidth);
                if (HasDimensionsChanged(_textDocument.PageWidth, widthValue))
                    _textDocument.PageWidth = widthValue;
            }

            if (!_textDocument.IsPageHeightFixed)
            {
                double? heightValue = MakeValueFromDimension(availableHeight);
                if (HasDimensionsChanged(_textDocument.PageHeight, heightValue))
                    _textDocument.PageHeight = heightValue;
            }
        }

        /// <summary>
        /// Example: 0.5 becomes null and 800 stays 800.
        /// </summary>
        private static double? MakeValueFromDimension(double size)
        {
            if (size > 1)
                return size;
            
            // too small to be a usable page dimension
            return null;
        }
        
        /// <summary>
        /// null against null is no change, null against a value is a change, and two values must
        /// differ by more than 0.1. Example: 800 and 800.05 count as equal.
        /// </summary>
        private static bool HasDimensionsChanged(double? current, double? compared)
        {
            if (!compared.HasValue)
            {
                return current.HasValue;
            }
            
            return !current.HasValue || Math.Abs(current.GetValueOrDefault() - compared.GetValueOrDefault()) > 0.1;
        }

        /// <summary>
        /// Example: unbounded available width with a 780 viewport and 20 of padding gives 800;
        /// before any constrained pass the viewport is 0, so the result is 0, which
        /// MakeValueFromDimension turns into null.
        /// </summary>
        private static double ComputeDimension(double available, double viewport, double margins)
        {
            // finite available size wins
            if (double.IsFinite(available) && available > 0)
                return available;

            // otherwise fall back to the viewport plus the control padding
            if (double.IsFinite(viewport) && viewport > 0)
                return viewport + Math.Max(0, margins);

            // undecidable before the first constrained layout pass
            return 0;
        }

        /// <summary>
        /// Only called when the width is finite. A fixed PageWidth wider than the viewport is
        /// clamped to it, leaving no centering offset, and the content width never drops below
        /// zero.
        /// </summary>
        private void RecomputePageGeometry()
        {
            var pagePadding = PagePadding;
            double totalWidth = _viewport.Width;

            // A fixed PageWidth limits the page width; the page is centered in the viewport.
            double pageWidth;
            if (_textDocument != null && _textDocument.IsPageWidthFixed && _textDocument.PageWidth.HasValue)
            {
                pageWidth = Math.Min(_textDocument.PageWidth.GetValueOrDefault(), totalWidth);
            }
            else
            {
                pageWidth = totalWidth;
            }

            double contentWidth = Math.Max(0, pageWidth - pagePadding.Left - pagePadding.Right);
            // The page is centered when a fixed PageWidth is narrower than the viewport. Example:
            // viewport 800, PageWidth 600, padding 20/20 gives centering offset 100, _leftMargin
            // 120 and _contentWidth 560.
            double centeringOffset = Math.Max(0, (totalWidth - pageWidth) / 2);

            _leftMargin = centeringOffset + pagePadding.Left;
            _contentWidth = contentWidth;
        }

        /// <summary>
        /// PagePadding changes shift every line by the new top padding, so all positions are marked
        /// for rebuild. Font changes only clear the cached default line height, which is recomputed
        /// on next use.
        /// </summary>
        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);

            if (change.Property == DocumentProperty)
            {
                OnDocumentChanged(change.OldValue as FlowDocument, change.NewValue as FlowDocument);
            }
            else if (change.Property == PagePaddingProperty)
            {
                _positionsDirty = true;
                InvalidateMeasure();
            }
            else if (change.Property == ShowPageBoundsProperty || change.Property == PageBoundsBrushProperty)
            {
                // Page bounds only affect drawing, so no new layout is requested.
                InvalidateVisual();
            }
            else if (change.Property == TextElement.FontFamilyProperty || change.Property == TextElement.FontSizeProperty)
            {
                _defaultLineHeight = 0;
            }
        }
        
        public override void Render(DrawingContext context)
        {
            base.Render(context);
            if (ShowPageBounds)
            {
                DrawPageBoundsLine(context);
            }
        }

        /// <summary>
        /// Draws in control coordinates inside the Padding area. A solid outline is drawn for a
        /// fixed-width page that has no page padding and is visibly offset from the left edge.
        /// Otherwise, when any page padding exists, dashed lines mark the content edges. Nothing is
        /// drawn without a brush or when the visible area is empty.
        /// </summary>
        private void DrawPageBoundsLine(DrawingContext context)
        {
            var pagePadding = PagePadding;
            var controlPadding = Padding;

            var pageBrush = PageBoundsBrush;
            if (pageBrush == null)
                return;

            double visibleTop = controlPadding.Top;
            double visibleBottom = Bounds.Height - controlPadding.Bottom;
            double visibleHeight = visibleBottom - visibleTop;

            double visibleLeft = controlPadding.Left;
            double visibleRight = Bounds.Width - controlPadding.Right;

            if (visibleHeight <= 0 || visibleRight <= visibleLeft)
                return;

            // Core margin geometry computed from cached values
            double contentLeft = visibleLeft + _leftMargin;
            double contentRight = contentLeft + _contentWidth;
            double pageLeft = contentLeft - pagePadding.Left;
            double pageRight = contentRight + pagePadding.Right;

            double top = visibleTop;
            double bottom = visibleBottom;

            // The two drawing branches below are exclusive: the solid outline needs zero page
            // padding, and the dashed margin lines need some.
            bool hasPagePadding = pagePadding.Left > 0 || pagePadding.Top > 0 || pagePadding.Right > 0 || pagePadding.Bottom > 0;

            // Outline of a fixed-width page
            if (_textDocument?.IsPageWidthFixed == true && _textDocument.PageWidth != null && !hasPagePadding && pageLeft > visibleLeft + 0.5)
            {
                var boundsPen = new Pen(pageBrush, 1d);
                Rect pageRect = new Rect(pageLeft, top, pageRight - pageLeft, bottom - top);
                context.DrawRectangle(boundsPen, pageRect);
            }

            // Page margin indicators
            if (hasPagePadding)
            {
                var boundsDashStyle = new DashStyle(new double[] { 4, 3 }, 0);
                var boundsPen = new Pen(pageBrush, 1d) { DashStyle = boundsDashStyle };

                if (pagePadding.Left > 0 && contentLeft > pageLeft + 0.5)
                {
                    context.DrawLine(boundsPen, new Point(contentLeft, top), new Point(contentLeft, bottom));
                }
                if (pagePadding.Right > 0 && contentRight < pageRight - 0.5)
                {
                    context.DrawLine(boundsPen, new Point(contentRight, top), new Point(contentRight, bottom));
                }

                // Content top edge in TextView coordinates, drawn when within bounds.
                double contentTopY = visibleTop + pagePadding.Top - _scrollOffset.Y;
                if (pagePadding.Top > 0 && contentTopY > visibleTop && contentTopY < bottom)
                {
                    double clampedLeft = Math.Max(pageLeft, visibleLeft);
                    double clampedRight = Math.Min(pageRight, visibleRight);
                    context.DrawLine(boundsPen, new Point(clampedLeft, contentTopY), new Point(clampedRight, contentTopY));
                }

                // Content bottom edge in TextView coordinates similarly.
                double contentBottomY = _extent.Height - pagePadding.Bottom - _scrollOffset.Y + visibleTop;
                if (pagePadding.Bottom > 0 && contentBottomY > visibleTop && contentBottomY < bottom)
                {
                    double clampedLeft = Math.Max(pageLeft, visibleLeft);
                    double clampedRight = Math.Min(pageRight, visibleRight);
                    context.DrawLine(boundsPen, new Point(clampedLeft, contentBottomY), new Point(clampedRight, contentBottomY));
                }
            }
        }

        #region TextDocument virtualization management methods

        /// <summary>
        /// Order of work: old subscriptions are removed, realized nodes are recycled, the logical
        /// child is swapped and every cached field is reset. The new document is then subscribed,
        /// its text document created and the page size pushed, and node slots are rebuilt.
        /// Positions are left dirty so the next measure starts from scratch.
        /// </summary>
        private void OnDocumentChanged(FlowDocument? oldDocument, FlowDocument? newDocument)
        {
            if (oldDocument == newDocument)
                return;

            if (oldDocument != null)
            {
                oldDocument.ChildIndexChanged -= OnChildIndexChanged;
                oldDocument.PropertyChanged -= OnDocumentAvailableSizePropertyChanged;

                if (_textDocument != null)
                {
                    _textDocument.NodePropertyChanged -= OnPropertyInvalidatedInTextDocument;
                    _textDocument.NodeInvalidated -= OnNodeInvalidatedInTextDocument;
                }
            }

            // Recycling needs the current _realizedNodes and _lineCount, so it runs before the
            // fields are reset.
            ReleaseAllRenderedElements();

            // The document joins the logical tree so hosted controls get styled and fonts inherit.
            if (oldDocument != null)
                LogicalChildren.Remove(oldDocument);
            if (newDocument != null)
                LogicalChildren.Add(newDocument);

            // release cached line positions and virtualization state
            _rootNode = null;
            _textDocument = null;
            _lineCount = 0;
            _realizedNodes = null;
            _linePositions = Array.Empty<double>();
            _startLine = -1;
            _endLine = -1;
            _measuredHeightSum = 0;
            _measuredHeightCount = 0;
            _averageLineHeight = DefaultLineHeight;
            _widestLineWidth = 0;
            // The offset is reset by field assignment, so no ScrollInvalidated is raised here;
            // SetExtent re-clamps and notifies during the next measure.
            _scrollOffset = default;

            if (newDocument != null)
            {
                newDocument.ChildIndexChanged += OnChildIndexChanged;
                newDocument.PropertyChanged += OnDocumentAvailableSizePropertyChanged;
                // PagePadding follows the document's value; OnDocumentAvailableSizePropertyChanged
                // keeps it in sync afterwards.
                SetCurrentValue(PagePaddingProperty, newDocument.PagePadding);

                _textDocument = newDocument.EnsureTextDocument();
                _textDocument.NodePropertyChanged += OnPropertyInvalidatedInTextDocument;
                _textDocument.NodeInvalidated += OnNodeInvalidatedInTextDocument;

                _rootNode = _textDocument.RootNode;
                // Before the first layout Bounds is empty, so ComputeDimension falls back to the
                // viewport or 0, and the page size stays unset.
                UpdateDocumentAvailableSize(Bounds.Size, Padding);
                // With _realizedNodes already null this only allocates empty slots and sets
                // _lineCount, so nothing is realized until the next measure.
                ResyncRealizedNodes();
            }
            else
            {
                SetCurrentValue(PagePaddingProperty, default(Thickness));
            }

            _positionsDirty = true;
            _positionsDirtyFrom = -1;
            InvalidateMeasure();
        }

        private void OnDocumentAvailableSizePropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property == FlowDocument.PagePaddingProperty && sender is FlowDocument doc)
            {
                // The copied PagePadding changes this control's property, which also marks
                // positions dirty through OnPropertyChanged.
                SetCurrentValue(PagePaddingProperty, doc.PagePadding);
                InvalidateMeasure();
                return;
            }

            if (e.Property == FlowDocument.PageWidthProperty || e.Property == FlowDocument.PageHeightProperty)
            {
                // document available size changes need remeasuring only
                InvalidateMeasure();
            }
        }

        /// <summary>
        /// A pending index change from the document, holding the start index, the removed count and
        /// the inserted count, is applied as a splice that keeps unaffected nodes in place. Without
        /// one, all nodes are remapped by identity through ResyncRealizedNodes.
        /// </summary>
        private void OnChildIndexChanged(object? sender, ChildIndexChangedEventArgs e)
        {
            if (_rootNode == null)
                return;

            IntTriple? change = (sender as FlowDocument)?.GetPendingIndexChange();
            if (change.HasValue)
            {
                IntTriple splice = change.Value;
                OnLayoutChanged(splice.FirstValue, splice.SecondValue, splice.ThirdValue);

                // invalidate only from the edit point onward.
                _positionsDirtyFrom = _positionsDirtyFrom >= 0
                    ? Math.Min(_positionsDirtyFrom, splice.FirstValue)
                    : splice.FirstValue;
            }
            else
            {
                // Structural invalidation without a known range
                ResyncRealizedNodes();
                _positionsDirty = true;
            }

            InvalidateMeasure();
        }

        /// <summary>
        /// Forwards a property change to the realized node for that text node and refreshes measure
        /// state on every ancestor node up to the line; changes in unrealized lines are ignored,
        /// since those lines are built fresh when realized.
        /// </summary>
        private void OnPropertyInvalidatedInTextDocument(TextNode textNode, AvaloniaPropertyChangedEventArgs e)
        {
            DocumentNode? node = LocateAffectedNode(textNode);
            if (node == null)
                return;

            node.OnPropertyChanged(e);
            for (DocumentNode? ancestor = node.ParentNode; ancestor != null; ancestor = ancestor.ParentNode)
                ancestor.RefreshMeasureState();
        }

        private void OnNodeInvalidatedInTextDocument(TextNode textNode)
        {
            DocumentNode? node = LocateAffectedNode(textNode);
            if (node == null)
                return;

            node.RefreshLayout();
            for (DocumentNode? ancestor = node.ParentNode; ancestor != null; ancestor = ancestor.ParentNode)
                ancestor.RefreshMeasureState();
        }

        /// <summary>
        /// Records the child index at each level from the source up to its top-level line, at most
        /// 8 levels. Deeper nesting returns null. The line is then located, and its realized node
        /// is descended by those indices, innermost last. If the descent meets a node that is not a
        /// container or an index that is out of range, it stops and returns the deepest node
        /// reached.
        /// </summary>
        private DocumentNode? LocateAffectedNode(TextNode sourceNode)
        {
            if (_rootNode == null || _realizedNodes == null)
                return null;

            Span<int> childIndices = stackalloc int[8];
            int depth = 0;
            TextNode current = sourceNode;
            for (; current.Parent != null && !current.Parent.IsRoot; current = current.Parent)
            {
                int index = current.GetIndex();
                if (index < 0)
                    return null;

                if (depth >= childIndices.Length)
                    return null;

                childIndices[depth++] = index;
            }

            int position = GetLineIndexForNode(_rootNode, current);
            if (position < 0 || position >= _lineCount)
                return null;

            DocumentNode? node = _realizedNodes[position];
            if (node == null)
                return null;

            for (int k = depth - 1; k >= 0; k--)
            {
                if (node is not ContainerNode container
                    || childIndices[k] >= container.ChildNodes.Count)
                    break;

                node = container.ChildNodes[childIndices[k]];
            }
            return node;
        }

        /// <summary>
        /// Re-maps realized nodes to lines by TextNode identity, so a node survives at its line's
        /// new index and nodes whose lines vanished are recycled. The array grows to at least
        /// max(line count, 16) when too small. Afterwards the window bounds are the first and last
        /// non-null slots, which may have gaps between them.
        /// </summary>
        private void ResyncRealizedNodes()
        {
            if (_rootNode == null)
                return;

            IReadOnlyList<TextNode> lines = _rootNode.Children;
            int lineCount = lines.Count;

            if (_realizedNodes == null || _realizedNodes.Length < lineCount)
            {
                DocumentNode?[]? previous = _realizedNodes;
                _realizedNodes = new DocumentNode?[Math.Max(lineCount, 16)];
                if (previous != null)
                {
                    var nodesByLine = new Dictionary<TextNode, DocumentNode>();
                    // The previous array is read only up to the old line count, and never past its
                    // own length.
                    for (int i = 0; i < _lineCount && i < previous.Length; i++)
                    {
                        DocumentNode? node = previous[i];
                        if (node != null && node.TextNode != null)
                            nodesByLine[node.TextNode] = node;
                    }

                    for (int i = 0; i < lineCount; i++)
                    {
                        // Removing while looking up hands each surviving node to exactly one slot.
                        if (nodesByLine.Remove(lines[i], out DocumentNode? kept))
                            _realizedNodes[i] = kept;
                    }

                    foreach (DocumentNode orphan in nodesByLine.Values)
                        RecycleNode(orphan);
                }
            }
            else
            {
                var nodesByLine = new Dictionary<TextNode, DocumentNode>();
                for (int i = 0; i < _lineCount; i++)
                {
                    DocumentNode? node = _realizedNodes[i];
                    if (node != null && node.TextNode != null)
                        nodesByLine[node.TextNode] = node;
                    _realizedNodes[i] = null;
                }

                for (int i = 0; i < lineCount; i++)
                {
                    if (nodesByLine.Remove(lines[i], out DocumentNode? kept))
                        _realizedNodes[i] = kept;
                }

                foreach (DocumentNode orphan in nodesByLine.Values)
                    RecycleNode(orphan);

                // Slots past lineCount are cleared so no stale node lies beyond _lineCount.
                for (int i = lineCount; i < _realizedNodes.Length; i++)
                    _realizedNodes[i] = null;
            }

            _lineCount = lineCount;
            _startLine = -1;
            _endLine = -1;
            // Both bounds stay -1 when no slot holds a node.
            for (int i = 0; i < _lineCount; i++)
            {
                if (_realizedNodes[i] != null)
                {
                    if (_startLine < 0)
                        _startLine = i;
                    _endLine = i;
                }
            }
        }

        /// <summary>
        /// Keeps _realizedNodes aligned with _rootNode.Children after a splice. Lines before index
        /// keep their slot, removed lines are recycled, and lines after the edit move by
        /// insertedCount - removedCount. Example: index 2, removed 1, inserted 3 in 10 lines: old
        /// slot 3 moves to 5 and old slot 9 moves to 11, giving 12 lines.
        /// </summary>
        private void OnLayoutChanged(int index, int removedCount, int insertedCount)
        {
            if (_rootNode == null)
                return;

            int newCount = _rootNode.Children.Count;
            int oldCount = _lineCount;
            int delta = insertedCount - removedCount;

            // recycle nodes of the removed lines
            if (_realizedNodes != null)
            {
                // The removed range is clipped to the old line count before its nodes are
                // recycled.
                int removedEnd = Math.Min(index + removedCount, oldCount);
                for (int i = index; i < removedEnd; i++)
                {
                    DocumentNode? node = _realizedNodes[i];
                    if (node != null)
                    {
                        RecycleNode(node);
                        _realizedNodes[i] = null;
                    }
                }
            }

            // Growing path: the head before the edit is copied unchanged and the tail is copied
            // shifted by the count difference; inserted slots start null in the new array.
            if (_realizedNodes == null || _realizedNodes.Length < newCount)
            {
                DocumentNode?[]? previous = _realizedNodes;
                _realizedNodes = new DocumentNode?[Math.Max(newCount, 16)];
                if (previous != null)
                {
                    int headCount = Math.Min(index, oldCount);
                    if (headCount > 0)
                        Array.Copy(previous, 0, _realizedNodes, 0, headCount);

                    int tailSource = index + removedCount;
                    int tailTarget = index + insertedCount;
                    int tailCount = oldCount - tailSource;
                    if (tailCount > 0 && tailTarget < _realizedNodes.Length)
                        Array.Copy(previous, tailSource, _realizedNodes, tailTarget, Math.Min(tailCount, _realizedNodes.Length - tailTarget));
                }
            }
            else if (delta != 0)
            {
                int tailSource = index + removedCount;
                int tailTarget = index + insertedCount;
                int tailCount = oldCount - tailSource;
                if (tailCount > 0)
                    Array.Copy(_realizedNodes, tailSource, _realizedNodes, tailTarget, tailCount);

                for (int i = index; i < index + insertedCount; i++)
                    _realizedNodes[i] = null;

                for (int i = newCount; i < oldCount; i++)
                    _realizedNodes[i] = null;
            }
            else
            {
                // Equal counts: removed nodes were already recycled above, so only the replaced
                // slots need clearing.
                int insertedEnd = Math.Min(index + insertedCount, newCount);
                for (int i = index; i < insertedEnd; i++)
                    _realizedNodes[i] = null;
            }

            _lineCount = newCount;
            _startLine = -1;
            _endLine = -1;
            for (int i = 0; i < _lineCount; i++)
            {
                if (_realizedNodes[i] != null)
                {
                    if (_startLine < 0)
                        _startLine = i;
                    _endLine = i;
                }
            }
        }

        /// <summary>
        /// A full rebuild takes priority and also clears the partial marker; otherwise only the
        /// tail from the earliest edited line is recomputed.
        /// </summary>
        private void EnsurePositionsValid()
        {
            if (_positionsDirty)
            {
                RecomputeAllPositions();
                return;
            }

            if (_positionsDirtyFrom >= 0)
            {
                RecomputePositionsFrom(_positionsDirtyFrom);
                _positionsDirtyFrom = -1;
            }
        }

        /// <summary>
        /// Example: PagePadding.Top 10, measured heights 24 and 24, and an unmeasured third line
        /// with average 32 give {10, 34, 58, 90}. The array is only reallocated when too small, so
        /// entries past _lineCount may hold old values that nothing reads.
        /// </summary>
        private void RecomputeAllPositions()
        {
            if (_rootNode == null || _lineCount == 0)
            {
                // An empty document keeps a single entry, the top padding, so index _lineCount is
                // still readable.
                _linePositions = new double[] { PagePadding.Top };
                _positionsDirty = false;
                _positionsDirtyFrom = -1;
                return;
            }

            if (_linePositions.Length < _lineCount + 1)
                _linePositions = new double[_lineCount + 1];

            _linePositions[0] = PagePadding.Top;
            IReadOnlyList<TextNode> lines = _rootNode.Children;
            for (int k = 0; k < _lineCount; k++)
            {
                double height = lines[k].HasMeasure ? lines[k].MeasuredSize : _averageLineHeight;
                _linePositions[k + 1] = _linePositions[k] + height;
            }

            _positionsDirty = false;
            _positionsDirtyFrom = -1;
        }

        /// <summary>
        /// Entries up to and including startIndex are trusted as the base, and everything after is
        /// rebuilt from line heights; the caller clears _positionsDirtyFrom.
        /// </summary>
        private void RecomputePositionsFrom(int startIndex)
        {
            if (_rootNode == null || _lineCount == 0)
            {
                RecomputeAllPositions();
                return;
            }

            if (_linePositions.Length < _lineCount + 1)
            {
                double[] previous = _linePositions;
                _linePositions = new double[_lineCount + 1];
                // _linePositions[startIndex] is the base for the recomputed tail, so entries
                // 0..startIndex are carried over to the larger array.
                int keep = Math.Min(startIndex + 1, previous.Length);
                Array.Copy(previous, 0, _linePositions, 0, keep);
            }

            if (startIndex == 0)
                _linePositions[0] = PagePadding.Top;

            IReadOnlyList<TextNode> lines = _rootNode.Children;
            for (int k = startIndex; k < _lineCount; k++)
            {
                double height = lines[k].HasMeasure ? lines[k].MeasuredSize : _averageLineHeight;
                _linePositions[k + 1] = _linePositions[k] + height;
            }
        }

        /// <summary>
        /// Maps a content y, with scroll offset already added, to the line whose [_linePositions[k],
        /// _linePositions[k+1]) range holds it. Example: _linePositions {10, 34, 58, 90}, y = 40 gives line
        /// 1. Values above the first line clamp to 0, and values at or below the end clamp to the
        /// last line.
        /// </summary>
        private int GetLineIndexForY(double y)
        {
            if (_lineCount == 0)
                return -1;
            // Negative y, above the content, maps to the first line.
            if (y < 0)
                return 0;

            double total = _linePositions[_lineCount];
            // y at or beyond the bottom of the last line maps to the last line.
            if (y >= total)
                return _lineCount - 1;

            int low = 0;
            int high = _lineCount - 1;
            while (low <= high)
            {
                int mid = low + ((high - low) >> 1);
                double top = _linePositions[mid];
                double bottom = _linePositions[mid + 1];
                if (y < top)
                    high = mid - 1;
                else if (y >= bottom)
                    low = mid + 1;
                else
                    return mid;
            }
            // Reached only when y falls before _linePositions[0], inside the top padding. The clamp
            // returns the first line.
            return Math.Clamp(low, 0, _lineCount - 1);
        }

        private (int, int) GetRealizedLineRange()
        {
            var (top, bottom) = GetVisibleRange();
            int first = GetLineIndexForY(top);
            int last = GetLineIndexForY(bottom);
            first = Math.Max(0, first - ViewportMarginLines);
            last = Math.Min(_lineCount - 1, last + ViewportMarginLines);
            return (first, last);
        }

        private double GetLineHeight(int index)
        {
            // Out-of-range indices get the average height instead of reading outside _linePositions.
            if (index < 0 || index >= _lineCount)
                return _averageLineHeight;
            // Reads cached positions, so the height is an estimate for lines not yet measured.
            return _linePositions[index + 1] - _linePositions[index];
        }

        /// <summary>
        /// Clamps the top to the range 0 to total content height minus viewport, using current line
        /// positions rather than the cached extent. After content shrinks, a stale offset therefore
        /// still yields a valid window. Example: total 500, viewport 300 and offset 400 give the
        /// band 200 to 500.
        /// </summary>
        private (double, double) GetVisibleRange()
        {
            double top = _scrollOffset.Y;
            double bottom = top + _viewport.Height;
            if (_lineCount > 0 && _linePositions.Length > _lineCount)
            {
                double total = _linePositions[_lineCount] + PagePadding.Bottom;
                double maxTop = Math.Max(0, total - _viewport.Height);
                if (top > maxTop)
                    top = maxTop;
                if (top < 0)
                    top = 0;
                bottom = top + _viewport.Height;
            }
            return (top, bottom);
        }

        /// <summary>
        /// Recycles nodes in the previous window, _startLine to _endLine, that fall before start or
        /// after end. The window fields themselves are left for the caller to update.
        /// </summary>
        private void EvictOutOfWindow(int start, int end)
        {
            if (_realizedNodes == null)
                return;

            if (_startLine >= 0)
            {
                for (int i = _startLine; i < start && i <= _endLine && i < _lineCount; i++)
                {
                    DocumentNode? node = _realizedNodes[i];
                    if (node != null)
                    {
                        RecycleNode(node);
                        _realizedNodes[i] = null;
                    }
                }
            }

            if (_endLine >= 0)
            {
                for (int i = end + 1; i <= _endLine && i < _lineCount; i++)
                {
                    DocumentNode? node = _realizedNodes[i];
                    if (node != null)
                    {
                        RecycleNode(node);
                        _realizedNodes[i] = null;
                    }
                }
            }
        }

        /// <summary>
        /// Creates nodes for unrealized lines in the range, linking each to this view and its text
        /// node. Every realized node in the range is then handed to the content host at consecutive
        /// host indices from 0 in line order. A line whose CreateElement returns null stays
        /// unrealized and takes no host index.
        /// </summary>
        private void RealizeNodeWindow(int start, int end, double contentWidth)
        {
            if (_realizedNodes == null || _rootNode == null || _contentHost == null)
                return;

            IReadOnlyList<TextNode> lines = _rootNode.Children;
            int lineCount = lines.Count;
            int hostIndex = 0;
            for (int i = start; i <= end && i < _lineCount && i < lineCount; i++)
            {
                DocumentNode? node = _realizedNodes[i];
                if (node == null)
                {
                    TextNode line = lines[i];
                    RichTextElement? element = line.CreateElement();
                    if (element == null)
                        continue;

                    node = DocumentNode.CreateDocumentNode(element);
                    node.TextView = this;
                    node.TextNode = line;
                    _realizedNodes[i] = node;
                }

                _contentHost.PlaceNode(node, hostIndex);
                hostIndex++;
            }
        }

        /// <summary>
        /// After handing the node back to the host, its links to the text node and this view are
        /// cleared so the recycled node no longer refers into the document.
        /// </summary>
        private void RecycleNode(DocumentNode node)
        {
            _contentHost?.Recycle(node);
            node.TextNode = null;
            node.TextView = null;
        }

        /// <summary>
        /// Recycles every realized line and leaves the window empty; OnDocumentChanged calls it
        /// while _lineCount still describes the old document.
        /// </summary>
        private void ReleaseAllRenderedElements()
        {
            if (_realizedNodes == null)
                return;

            for (int i = 0; i < _lineCount; i++)
            {
                if (_realizedNodes[i] != null)
                {
                    DocumentNode node = _realizedNodes[i]!;
                    _contentHost?.Recycle(node);
                    // Clear references back into the document tree
                    node.TextNode = null;
                    node.TextView = null;
                    _realizedNodes[i] = null;
                }
            }
            _startLine = -1;
            _endLine = -1;
        }

        /// <summary>
        /// Walks up from the element's attached text node recording child indices, then descends
        /// from the realized line node along them. Unlike LocateAffectedNode, it returns null
        /// whenever the exact node cannot be reached, whether from nesting deeper than 8 levels, an
        /// unrealized line, or a missing child.
        /// </summary>
        internal DocumentNode? FindRealizedNode(RichTextElement element)
        {
            if (_rootNode == null || _realizedNodes == null)
                return null;

            TextNode? attachedNode = element.AttachedNode;
            if (attachedNode == null)
                return null;

            Span<int> childIndices = stackalloc int[8];
            int depth = 0;
            TextNode current = attachedNode;
            for (; current.Parent != null && !current.Parent.IsRoot; current = current.Parent)
            {
                int index = current.GetIndex();
                if (index < 0)
                    return null;

                if (depth < childIndices.Length)
                    childIndices[depth] = index;
                else
                    return null;

                depth++;
            }

            int position = GetLineIndexForNode(_rootNode, current);
            if (position < 0 || position >= _lineCount)
                return null;

            DocumentNode? node = _realizedNodes[position];
            if (node == null)
                return null;

            for (int k = depth - 1; k >= 0; k--)
            {
                if (node is not ContainerNode container
                    || childIndices[k] >= container.ChildNodes.Count)
                    return null;

                node = container.ChildNodes[childIndices[k]];
            }
            return node;
        }

        /// <summary>
        /// Returns the top-level line holding the pointer's node and its index. The index is
        /// returned even when the line is not realized, in which case the node is null. A pointer
        /// on the root itself, or on a node not found among the lines, gives index -1.
        /// </summary>
        private (DocumentNode?, int) FindNodeAndIndex(TextPointer position)
        {
            TextNode node = position.Node;
            while (node.Parent != null && !node.Parent.IsRoot)
            {
                node = node.Parent;
            }

            int index = _rootNode != null ? GetLineIndexForNode(_rootNode, node) : -1;
            DocumentNode? realized = index >= 0 && index < _lineCount && _realizedNodes != null ? _realizedNodes[index] : null;
            return (realized, index);
        }

        /// <summary>
        /// Lines are ordered by span start, so a binary search is tried first. If it finds a
        /// matching start on a different object, as when a zero-length line shares its start with
        /// the next, or if the start is negative, a linear identity scan decides. Example: starts
        /// 0, 5 and 5 when searching the third line may land on index 1 and fall back to scanning,
        /// which finds 2.
        /// </summary>
        private static int GetLineIndexForNode(TextNode root, TextNode node)
        {
            IReadOnlyList<TextNode> lines = root.Children;
            int count = lines.Count;

            // lines are ordered by start offset: try a binary search first
            if (node.Span.Start >= 0 && count > 0)
            {
                int low = 0;
                int high = count - 1;
                while (low <= high)
                {
                    int mid = low + ((high - low) >> 1);
                    int start = lines[mid].Span.Start;
                    if (start < node.Span.Start)
                    {
                        low = mid + 1;
                    }
                    else if (start > node.Span.Start)
                    {
                        high = mid - 1;
                    }
                    else
                    {
                        if (!ReferenceEquals(lines[mid], node))
                            break;
                        return mid;
                    }
                }
            }

            for (int i = 0; i < count; i++)
            {
                if (ReferenceEquals(lines[i], node))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// True when root is the node itself or any of its ancestors; false for a null root.
        /// </summary>
        private static bool IsElementInSubtree(TextNode node, TextNode? root)
        {
            if (root == null)
                return false;

            for (TextNode? current = node; current != null; current = current.Parent)
            {
                if (ReferenceEquals(current, root))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Uses the cached extent and viewport. Example: extent 1200 by 1000 and viewport 800 by
        /// 300 allow X from 0 to 400 and Y from 0 to 700.
        /// </summary>
        private Vector ClampOffset(Vector offset)
        {
            double maxX = Math.Max(0, _extent.Width - _viewport.Width);
            double maxY = Math.Max(0, _extent.Height - _viewport.Height);
            return new Vector(Math.Clamp(offset.X, 0, maxX), Math.Clamp(offset.Y, 0, maxY));
        }

        /// <summary>
        /// On change the offset is clamped again, so a shrinking document pulls the scroll position
        /// back, and ScrollInvalidated is raised; an unchanged extent does neither.
        /// </summary>
        private void SetExtent(double width, double height)
        {
            var extent = new Size(width, height);
            if (_extent != extent)
            {
                _extent = extent;
                _scrollOffset = ClampOffset(_scrollOffset);
                NotifyScrollInvalidated();
            }
        }

        /// <summary>
        /// The rectangle is in content coordinates. It scrolls just enough to show the bottom, and
        /// the top wins when the rectangle is taller than the viewport. It returns false when the
        /// move would be under half a pixel; the Offset setter clamps the result.
        /// </summary>
        private bool ScrollRectIntoView(Rect rect)
        {
            double targetY = _scrollOffset.Y;
            if (rect.Bottom > _scrollOffset.Y + _viewport.Height)
                targetY = rect.Bottom - _viewport.Height;
            if (rect.Top < targetY)
                targetY = rect.Top;

            if (Math.Abs(targetY - _scrollOffset.Y) < 0.5)
                return false;

            ((IScrollable)this).Offset = new Vector(_scrollOffset.X, targetY);
            return true;
        }

        private void NotifyScrollInvalidated()
        {
            _scrollInvalidated?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Example: samples 20 and 30 give an average of 25, used for every line not yet measured.
        /// </summary>
        private void TrackMeasuredHeight(double height)
        {
            _measuredHeightSum += height;
            _measuredHeightCount++;
            _averageLineHeight = _measuredHeightSum / _measuredHeightCount;
        }

        private Point ConvertToContentHostCoordinates(Point point)
        {
            if (_contentHost == null)
                return point;

            // Without a host, or when translation fails, the point is used unchanged.
            return this.TranslatePoint(point, _contentHost).GetValueOrDefault(point);
        }

        /// <summary>
        /// Among realized lines it picks the one nearest to content y, where distance is 0 inside a
        /// line and the earlier line wins ties. It then clamps y into that line and x to the node's
        /// width, converts y back to viewport space by subtracting the scroll offset and hit-tests.
        /// Without a hit, a y below the line's top gives the node's end and otherwise its start.
        /// </summary>
        private TextPointer? HitTestFallback(int index, double x, double y)
        {
            if (_realizedNodes == null || _startLine < 0)
                return _textDocument?.ContentStart;

            int bestIndex = -1;
            double bestDistance = double.MaxValue;
            for (int i = _startLine; i <= _endLine; i++)
            {
                if (_realizedNodes[i] == null)
                    continue;

                double top = _linePositions[i];
                double bottom = _linePositions[i + 1];
                double distance = y < top ? top - y : y > bottom ? y - bottom : 0;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    bestIndex = i;
                }
            }

            if (bestIndex < 0)
                return _textDocument?.ContentStart;

            DocumentNode node = _realizedNodes[bestIndex]!;
            double lineTop = _linePositions[bestIndex];
            double lineHeight = _linePositions[bestIndex + 1] - lineTop;
            double clampedY = Math.Clamp(y, lineTop, lineTop + lineHeight);
            double clampedX = Math.Clamp(x, 0, node.DesiredSize.Width);
            double localY = clampedY - _scrollOffset.Y;

            TextPointer? result = node.HitTestPoint(new Point(clampedX, localY));
            if (result == null)
            {
                if (y > lineTop)
                    return node.ContentEnd;
                result = node.ContentStart;
            }
            return result;
        }

        /// <summary>
        /// Two lines are the same when their start and end offsets match and their containing
        /// elements are equal.
        /// </summary>
        private static bool AreSameLine(ITextLine first, ITextLine second)
        {
            if (first == null || second == null)
                return false;

            if (first.StartPosition.Offset == second.StartPosition.Offset
                && first.EndPosition.Offset == second.EndPosition.Offset)
            {
                return Equals(first.ContainingElement, second.ContainingElement);
            }
            return false;
        }

        /// <summary>
        /// Used for empty lines: it steps from the node's content start to the next context
        /// position and returns the line found there.
        /// </summary>
        private ITextLine? GetNextCaretLine(ITextLine line)
        {
            if (_textDocument == null || line.ContainingElement is not DocumentNode node)
                return null;

            TextPointer? contentStart = node.ContentStart;
            if (contentStart == null)
                return null;

            TextPointer? next = _textDocument.GetNextContextPosition(contentStart);
            if (next == null)
                return null;

            return GetLineFromPosition(next);
        }

        /// <summary>
        /// Climbs the ParentNode chain to the nearest ContainerNode that forces line breaks and
        /// hit-tests among its children; null when there is no such ancestor.
        /// </summary>
        private TextPointer? HitTestTextPosition(DocumentNode node, double x, double y)
        {
            DocumentNode current = node;
            while (true)
            {
                DocumentNode? parent = current.ParentNode;
                if (parent == null)
                    break;

                if (parent is ContainerNode container && container.ForcesLineBreak)
                    return HitTestSiblingInContainer(container, current, x, y);

                current = parent;
            }
            return null;
        }

        /// <summary>
        /// Picks the child whose left origin, in this control's space, is the rightmost one at or
        /// left of x. Example: children at 0, 200 and 400 with x 250 pick the one at 200. It
        /// returns null when no child qualifies or the pick is the source itself, so the caller
        /// falls back to its own hit test. Otherwise x is clamped into the child and hit-tested in
        /// container coordinates, with the child's start as fallback.
        /// </summary>
        private TextPointer? HitTestSiblingInContainer(ContainerNode container, DocumentNode source, double x, double y)
        {
            DocumentNode? best = null;
            double bestLeft = double.NegativeInfinity;
            foreach (DocumentNode child in container.ChildNodes)
            {
                Point? origin = child.TranslatePoint(new Point(0, 0), this);
                if (origin.HasValue)
                {
                    Point childOrigin = origin.GetValueOrDefault();
                    if (childOrigin.X <= x && childOrigin.X > bestLeft)
                    {
                        bestLeft = childOrigin.X;
                        best = child;
                    }
                }
            }

            if (best == null || ReferenceEquals(best, source))
                return null;

            Point? bestOrigin = best.TranslatePoint(new Point(0, 0), this);
            double left = bestOrigin.HasValue ? bestOrigin.GetValueOrDefault().X : bestLeft;
            double right = left + best.DesiredSize.Width;
            double clampedX = Math.Clamp(x, left, right);
            Point? local = this.TranslatePoint(new Point(clampedX, y), container);
            if (!local.HasValue)
                return best.ContentStart;

            return best.HitTestPoint(local.Value) ?? best.ContentStart;
        }

        /// <summary>
        /// Mirror of GetNextCaretLine: steps from the node's content start to the previous context
        /// position.
        /// </summary>
        private ITextLine? GetPrevCaretLine(ITextLine line)
        {
            if (_textDocument == null || line.ContainingElement is not DocumentNode node)
                return null;

            TextPointer? contentStart = node.ContentStart;
            if (contentStart == null)
                return null;

            TextPointer? previous = _textDocument.GetPreviousContextPosition(contentStart);
            if (previous == null)
                return null;

            return GetLineFromPosition(previous);
        }

        /// <summary>
        /// The walk starts at the visual's parent, so a visual is not its own descendant;
        /// BringIntoView checks reference equality separately.
        /// </summary>
        private static bool IsVisualDescendant(Visual visual, Visual? ancestor)
        {
            if (ancestor == null)
                return false;

            for (Visual? current = visual.GetVisualParent(); current != null; current = current.GetVisualParent())
            {
                if (ReferenceEquals(current, ancestor))
                    return true;
            }
            return false;
        }

        #endregion
    }
}
