/*
 * Lays out one paragraph of the document as an Avalonia TextLayout, draws it, and maps between
 * document offsets and on-screen positions for hit testing, caret rectangles, selection and line
 * navigation. The layout is built lazily by CreateTextLayout from a text source over the
 * paragraph's attached document node, and is cached together with the width it was wrapped to.
 * MeasureContent and ArrangeContent rebuild it only when that width changes or hosted controls are
 * present. InvalidateTextLayout clears the layout, text source, default properties, cached width
 * and hosted controls after text changes or a refresh. Pointer handlers find the hyperlink under
 * the pointer, forward the event to it and toggle a hand cursor.
 */
using System.Collections.Generic;
using Avalonia.Collections;
using Avalonia.Controls.Documents.TextModel;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Media.TextFormatting.Unicode;
using Avalonia.Rendering.Composition;
using Avalonia.Utilities;
using Avalonia.VisualTree;
using System;
using System.Diagnostics.CodeAnalysis;

namespace Avalonia.Controls.Documents.Primitives.DocumentNodes
{
    /// <summary>
    /// Represents a document node with all its corresponding layout information used in rendering and editing.
    /// </summary>
    public class ParagraphNode : DocumentNode
    {
        /// <summary>
        /// Factor applied to the em size of superscript and subscript runs, so a 12pt run is laid
        /// out at 8pt.
        /// </summary>
        internal const double ScriptSizeRatio = 2.0 / 3.0;

        /// <summary>
        /// Largest gap, in layout units, between two runs with the same background brush that still
        /// lets Render paint them as one rectangle.
        /// </summary>
        private const double BackgroundSpanTolerance = 0.5;

        /// <summary>
        /// Owned by this node: it is disposed whenever it is replaced or invalidated, and it stays
        /// null while the paragraph is detached from a document.
        /// </summary>
        private TextLayout? _textLayout;
        /// <summary>
        /// Kept across width changes, where only its size is updated. Only InvalidateTextLayout
        /// clears it, and CreateTextLayout then builds a new one from the document.
        /// </summary>
        private ITextSource? _textSource;
        /// <summary>
        /// Computed once from the paragraph by CreateTextLayout and reused until
        /// InvalidateTextLayout clears it, so paragraph font changes need an invalidation to take
        /// effect.
        /// </summary>
        private TextRunProperties? _defaultProperties;
        /// <summary>
        /// Controls that the text source handed to AddChildControl; these are the only visual
        /// children RemoveHostedControls takes away.
        /// </summary>
        private List<Control>? _hostedControls;
        /// <summary>
        /// Starts as NaN because NaN never equals any width, so the first measure or arrange always
        /// builds a layout.
        /// </summary>
        private double _cachedAvailableWidth = double.NaN;

        public ParagraphNode(Paragraph paragraph)
            : base(paragraph)
        {
            Paragraph = paragraph;
        }

        public Paragraph Paragraph { get; }

        public TextLayout? TextLayout => _textLayout;

        /// <summary>
        /// Drops every cached piece of layout state so the next measure rebuilds everything from
        /// the document. Hosted controls are removed from the visual children because the new text
        /// source will add them again.
        /// </summary>
        private void InvalidateTextLayout()
        {
            _textLayout?.Dispose();
            _textLayout = null;

            _textSource = null;
            _defaultProperties = null;
            _cachedAvailableWidth = double.NaN;
            RemoveHostedControls();
        }

        /// <summary>
        /// Clears the cached layout before the base handling runs, so nothing after this point sees
        /// a layout for the old text.
        /// </summary>
        protected override void OnTextNodeChanged()
        {
            InvalidateTextLayout();
            base.OnTextNodeChanged();
        }

        internal override void RefreshLayout()
        {
            InvalidateTextLayout();
            base.RefreshLayout();
        }

        /// <summary>
        /// Each line is painted in two passes: first merged background rectangles, then glyph runs
        /// and hosted controls, so text always lands on top of its background.
        /// </summary>
        public override void Render(DrawingContext context)
        {
            base.Render(context);

            if (_textLayout == null)
                return;

            // Layout coordinates start inside the border and padding, so every drawing position is
            // offset by their combined thickness.
            var contentOffset = ThicknessExtensions.SumAll(new[] { BorderThickness, Padding });
            var y = contentOffset.Top;

            foreach (var textLine in _textLayout.TextLines)
            {
                // textLine.Start is the line's horizontal start inside the layout width, which
                // shifts lines under center or right alignment.
                var x = contentOffset.Left + textLine.Start;

                var backgroundY = y;
                var backgroundHeight = textLine.Height;

                var currentX = x;
                var inBackgroundSpan = false;
                double spanStart = 0;
                double spanEnd = 0;
                IBrush? spanBrush = null;

                foreach (var textRun in textLine.TextRuns)
                {
                    // Hosted control runs take up width, so they advance x; any other run that is
                    // not shaped is skipped without moving x.
                    if (textRun is not ShapedTextRun shapedTextRun)
                    {
                        if (textRun is DrawableTextRun hostedControlRun)
                            currentX += hostedControlRun.Size.Width;

                        continue;
                    }

                    var background = shapedTextRun.Properties.BackgroundBrush;
                    var runStart = currentX;
                    var runEnd = currentX + shapedTextRun.Size.Width;

                    // A run with no background does not close the current span. The span is
                    // flushed later, when the next background run cannot join it or when the line
                    // ends.
                    if (background != null)
                    {
                        if (!inBackgroundSpan)
                        {
                            inBackgroundSpan = true;
                            spanStart = runStart;
                            spanEnd = runEnd;
                            spanBrush = background;
                        }
                        else if (ReferenceEquals(spanBrush, background) &&
                                 Math.Abs(spanEnd - runStart) <= BackgroundSpanTolerance)
                        {
                            spanEnd = runEnd;
                        }
                        else
                        {
                            // The run cannot join the current span, so the finished span is
                            // painted and the run starts a new one.
                            var backgroundRect = new Rect(spanStart, backgroundY, spanEnd - spanStart,
                                backgroundHeight);
                            context.DrawRectangle(spanBrush, null, backgroundRect);

                            spanStart = runStart;
                            spanEnd = runEnd;
                            spanBrush = background;
                        }
                    }

                    currentX = runEnd;
                }

                // Paints the last open span, which the loop itself never flushes.
                if (inBackgroundSpan)
                {
                    var backgroundRect = new Rect(spanStart, backgroundY, spanEnd - spanStart, backgroundHeight);
                    context.DrawRectangle(spanBrush, null, backgroundRect);
                }

                // Second pass: x restarts at the line origin so runs are placed the same way as in
                // the background pass.
                currentX = x;
                foreach (var textRun in textLine.TextRuns)
                {
                    if (textRun is not ShapedTextRun shapedTextRun)
                    {
                        if (textRun is DrawableTextRun hostedControlRun)
                        {
                            // Hosted controls are drawn at their baseline offset inside the line,
                            // so they line up with the surrounding text.
                            var offset = textLine.GetBaselineOffset(hostedControlRun);
                            var origin = new Point(currentX, y + offset);

                            hostedControlRun.Draw(context, origin);

                            currentX += hostedControlRun.Size.Width;
                        }

                        continue;
                    }

                    var foreground = shapedTextRun.Properties.ForegroundBrush;

                    // The translation moves the origin to the run's baseline position, so the
                    // glyph run and its decorations are drawn in run-local coordinates.
                    var baselineOffset = textLine.GetBaselineOffset(shapedTextRun);

                    using (context.PushTransform(Matrix.CreateTranslation(new Point(currentX, y + baselineOffset))))
                    {
                        // A run without a foreground brush draws neither glyphs nor decorations,
                        // but it still advances x.
                        if (foreground is not null)
                        {
                            context.DrawGlyphRun(foreground, shapedTextRun.GlyphRun);

                            var textDecorations = shapedTextRun.Properties.TextDecorations;

                            if (textDecorations != null)
                            {
                                foreach (var decoration in textDecorations)
                                {
                                    decoration.Draw(context, shapedTextRun.GlyphRun, shapedTextRun.TextMetrics,
                                        foreground);
                                }
                            }
                        }
                    }

                    currentX += shapedTextRun.Size.Width;
                }

                y += textLine.Height;
            }
        }

        /// <summary>
        /// Clamps the selection to this paragraph's document span, turns it into local offsets,
        /// hit-tests the layout, and returns the rectangles in the text view's coordinate space.
        /// For a paragraph starting at 100 with length 20, a selection from 95 to 110 becomes local
        /// start 0 and length 10.
        /// </summary>
        public override IEnumerable<Rect> GetSelectionRects(TextRange selection)
        {
            if (TextView is not Visual visual || _textLayout is null)
            {
                yield break;
            }

            var node = Paragraph.AttachedNode;

            if (node == null)
            {
                yield break;
            }

            var contentStart = node.DocumentStart;
            var contentEnd = contentStart + node.Span.Length;

            var selectionStart = Math.Max(selection.Start.Offset, contentStart);
            var selectionEnd = Math.Min(selection.End.Offset, contentEnd);

            // The selection does not overlap this paragraph, so no rectangles are produced.
            if (selectionEnd <= selectionStart)
            {
                yield break;
            }

            var localStart = selectionStart - contentStart;
            var localLength = selectionEnd - selectionStart;

            if (localLength <= 0)
            {
                yield break;
            }

            var rects = _textLayout.HitTestTextRange(localStart, localLength);
            // Hit-test rectangles are relative to the layout origin, which sits inside the border
            // and padding.
            var contentLeft = BorderThickness.Left + Padding.Left;
            var contentTop = BorderThickness.Top + Padding.Top;
            var point = new Point(contentLeft, contentTop);

            // Transform from current element's coordinate space to the text view's coordinate space
            var viewOrigin = this.TranslatePoint(point, visual) ?? point;

            // Every rectangle is shifted by the same content origin, already mapped into the
            // view's coordinates.
            foreach (var rect in rects)
            {
                yield return rect.Translate(new Vector(viewOrigin.X, viewOrigin.Y));
            }
        }

        /// <summary>
        /// Yields the part of this paragraph's text that <paramref name="selection"/> covers; the
        /// text twin of <see cref="GetSelectionRects"/>. It reads the document, so it needs no layout.
        /// </summary>
        public override IEnumerable<string> GetSelectionText(TextRange selection)
        {
            var node = Paragraph.AttachedNode;
            var textDocument = Paragraph.TextDocument;
            if (node == null || textDocument == null)
            {
                yield break;
            }

            var contentStart = node.DocumentStart;
            // Uses the same clamping as GetSelectionRects, so text and highlight cover the same
            // range. A selection that does not overlap the paragraph yields no string.
            var selectionStart = Math.Max(selection.Start.Offset, contentStart);
            var selectionEnd = Math.Min(selection.End.Offset, contentStart + node.Span.Length);
            if (selectionEnd > selectionStart)
            {
                yield return textDocument.GetText(selectionStart, selectionEnd - selectionStart);
            }
        }

        /// <summary>
        /// Gets text run properties for a rich text element.
        /// </summary>
        /// <param name="element">The rich text element.</param>
        public static TextRunProperties GetTextRunProperties(RichTextElement element)
        {
            // Decorations and baseline alignment come only from inline elements. A block element
            // such as the paragraph itself gets no decorations and Baseline alignment.
            var decorations = (element as RichInline)?.TextDecorations;

            var typeface = new Typeface(element.FontFamily, element.FontStyle, element.FontWeight,
                element.FontStretch);

            var renderingEmSize = element.FontSize;
            var fontFeatures = element.FontFeatures;

            var baselineAlignment = (element as RichInline)?.BaselineAlignment ?? BaselineAlignment.Baseline;

            // For Superscript/Subscript we reduce the font size of the rendering em size
            // to allow the glyph face to pick the corresponding metrics.
            if (baselineAlignment is BaselineAlignment.Superscript or BaselineAlignment.Subscript)
            {
                renderingEmSize *= ScriptSizeRatio;
            }

            // Only inline elements get a run background, which may be inherited from enclosing
            // inlines; other elements get none here.
            return new GenericTextRunProperties(typeface, renderingEmSize, decorations, element.Foreground,
                element is RichInline ? GetInheritedBackground(element) : null, baselineAlignment,
                fontFeatures: fontFeatures);
        }

        /// <summary>
        /// Returns the element's own Background if it is set locally. Otherwise it walks up the
        /// attached node's ancestors and returns the first Background set on an enclosing
        /// RichInline. The walk stops at the first ancestor that is not an inline, such as the
        /// paragraph, and then returns null.
        /// </summary>
        private static IBrush? GetInheritedBackground(RichTextElement element)
        {
            if (element.IsSet(RichTextElement.BackgroundProperty))
            {
                return element.Background;
            }

            for (var node = element.AttachedNode?.Parent; node != null; node = node.Parent)
            {
                AvaloniaObject? owner = node.Owner;

                // A node with no live owner but with a snapshot gets an element created from that
                // snapshot, so its properties can still be read.
                if (owner == null && node.HasSnapshot)
                {
                    owner = node.CreateElement();
                }

                if (owner is not RichInline inline)
                {
                    break;
                }

                if (inline.IsSet(RichTextElement.BackgroundProperty))
                {
                    return inline.Background;
                }
            }

            return null;
        }
        
        /// <summary>
        /// Converts a point in this node's coordinates into a document pointer. It returns null
        /// when the paragraph is detached, or when the paragraph has content but no layout yet.
        /// </summary>
        internal override TextPointer? HitTestPosition(Point point)
        {
            var node = Paragraph.AttachedNode;
            if (node == null || !Paragraph.IsAttachedToDocument)
                return null;

            // An empty paragraph maps every point to its content start, even without a layout.
            if (ContentLength == 0)
            {
                return ContentStart;
            }

            if (_textLayout == null)
                return null;

            var localPoint = new Point(
                point.X - BorderThickness.Left - Padding.Left,
                point.Y - BorderThickness.Top - Padding.Top);
            var hitTest = _textLayout.HitTestPoint(ref localPoint);
            // The hit position is clamped to the content, so points past the last character map to
            // the content end.
            var localOffset = Math.Clamp(hitTest.TextPosition, 0, ContentLength);

            var start = node.DocumentStart;
            var end = node.DocumentEnd;
            var textDocument = Paragraph.TextDocument;
            var scope = TextDocument.GetInnermostScopeAt(node);
            // At or past the node's DocumentEnd the pointer leans Backward, so it belongs to the
            // preceding content; everywhere else it leans Forward.
            var direction = start + localOffset < end
                ? LogicalDirection.Forward
                : LogicalDirection.Backward;
            return textDocument.CreatePointer(start + localOffset, direction, scope);
        }

        internal override double GetMidlineOffset()
        {
            var contentOffset = BorderThickness.Top + Padding.Top;
            var textLines = _textLayout?.TextLines;

            if (textLines != null && textLines.Count > 0)
            {
                return contentOffset + textLines[0].Height * 0.5;
            }

            return Bounds.Height * 0.5;
        }

        /// <summary>
        /// Returns a zero-width caret rectangle in this node's coordinates, placed at the pointer's
        /// position and as high as its line.
        /// </summary>
        public override Rect? GetRectFromTextPointer(TextPointer position, LogicalDirection direction)
        {
            var node = Paragraph.AttachedNode;
            if (node == null || !Paragraph.IsAttachedToDocument)
            {
                return null;
            }

            var start = node.DocumentStart;
            var end = node.DocumentEnd;

            var contentOffset = ThicknessExtensions.SumAll(new[] { BorderThickness, Padding });

            if (_textLayout is null)
            {
                // Without a layout, a caret can be placed only in an empty paragraph. Its height
                // is LineHeight, or 1.2 × em when LineHeight is not positive, so a 12pt font gives
                // 14.4.
                if (node.Span.Length == 0 && position.Offset >= start && position.Offset <= end)
                {
                    var defaultProps = GetTextRunProperties(Paragraph);
                    var paragraphLineHeight = Paragraph.LineHeight > 0
                        ? Paragraph.LineHeight
                        : defaultProps.FontRenderingEmSize * 1.2;
                    return new Rect(contentOffset.Left, contentOffset.Top, 0, paragraphLineHeight);
                }
                return null;
            }
            
            // A forward-leaning pointer at the paragraph end gets no rectangle when another node
            // follows, so this paragraph does not claim a caret that leans toward that node.
            if (end == position.Offset && direction == LogicalDirection.Forward && NextSibling != null)
            {
                return null;
            }

            var localPos = position.Offset - start;

            // Clamped so that pointers just outside the content still map to its first or last
            // position.
            localPos = Math.Clamp(localPos, 0, ContentLength);

            var characterRect = _textLayout.HitTestTextPosition(localPos);

            return new Rect(
                characterRect.Position + new Point(contentOffset.Left, contentOffset.Top),
                new Size(0, characterRect.Height));
        }

        /// <summary>
        /// Finds the laid-out line containing the pointer by walking the lines and adding up their
        /// heights and lengths. It returns the line's start and end pointers and its bounds in the
        /// text view's coordinates.
        /// </summary>
        public override TextLineInfo? GetLineFromPosition(TextPointer position)
        {
            var node = Paragraph.AttachedNode;
            if (node == null || !Paragraph.IsAttachedToDocument)
            {
                return null;
            }

            var start = node.DocumentStart;
            var end = node.DocumentEnd;
            var offset = position.Offset;

            if (offset < start || offset > end)
            {
                return null;
            }

            // Local offsets are clamped to the content length, so a position at the paragraph's
            // end still falls on the last line.
            var localOffset = offset - start;
            localOffset = Math.Clamp(localOffset, 0, ContentLength);

            var contentOffset = ThicknessExtensions.SumAll(new[] { BorderThickness, Padding });
            var matrix = GetVisualToPanelMatrix();
            var y = contentOffset.Top;
            var lineLocalStart = 0;

            // We need to check if _textLayout is null here since the paragraph can have no content.
            if (_textLayout is null || _textLayout.TextLines.Count == 0)
            {
                return CreateEmptyLineInfo(node, contentOffset, matrix);
            }

            foreach (var line in _textLayout.TextLines)
            {
                // A line's end is clamped to the content length, so its end pointer never goes
                // past the paragraph's content.
                var lineEnd = Math.Min(lineLocalStart + line.Length, ContentLength);

                if (localOffset >= lineLocalStart && localOffset <= lineEnd)
                {
                    // At a line break, a forward-leaning pointer belongs to the next line. With
                    // lines of length 10 and 8, offset 10 Forward picks the second line, while
                    // offset 10 Backward picks the first. At the content end there is no next
                    // line, so the current one is kept.
                    if (localOffset == lineEnd && localOffset < ContentLength &&
                        position.LogicalDirection == LogicalDirection.Forward)
                    {
                        y += line.Height;
                        lineLocalStart += line.Length;
                        continue;
                    }

                    var lineStart = new StaticTextPointer(start + lineLocalStart, LogicalDirection.Forward);
                    var lineEndPointer = new StaticTextPointer(start + lineEnd, LogicalDirection.Forward);
                    var bounds = TransformRectToPanel(
                        new Rect(contentOffset.Left + line.Start, y,
                            line.WidthIncludingTrailingWhitespace, line.Height),
                        matrix);

                    return new TextLineInfo(
                        lineStart,
                        lineEndPointer,
                        bounds,
                        line.Baseline,
                        line.HasCollapsed || lineEnd >= ContentLength,
                        this);
                }

                y += line.Height;
                lineLocalStart += line.Length;
            }

            // Reached only when the offset lies beyond every line's range.
            return null;
        }

        /// <inheritdoc/>
        public override IEnumerable<TextLineInfo> GetLines()
        {
            var node = Paragraph.AttachedNode;
            if (node == null || !Paragraph.IsAttachedToDocument)
            {
                yield break;
            }

            var contentOffset = ThicknessExtensions.SumAll(new[] { BorderThickness, Padding });
            var matrix = GetVisualToPanelMatrix();

            // We need to check if _textLayout is null here since the paragraph can have no content.
            if (_textLayout is null || _textLayout.TextLines.Count == 0)
            {
                // A paragraph without lines still yields one synthetic empty line, so navigation
                // has somewhere to go.
                yield return CreateEmptyLineInfo(node, contentOffset, matrix);
                yield break;
            }

            var contentStart = node.DocumentStart;
            var y = contentOffset.Top;
            var lineLocalStart = 0;
            
            foreach (var line in _textLayout.TextLines)
            {
                var lineEnd = Math.Min(lineLocalStart + line.Length, ContentLength);

                var lineStart = new StaticTextPointer(contentStart + lineLocalStart, LogicalDirection.Forward);
                var lineEndPointer = new StaticTextPointer(contentStart + lineEnd, LogicalDirection.Forward);
                var bounds = TransformRectToPanel(
                    new Rect(contentOffset.Left + line.Start, y,
                        line.WidthIncludingTrailingWhitespace, line.Height),
                    matrix);

                yield return new TextLineInfo(
                    lineStart,
                    lineEndPointer,
                    bounds,
                    line.Baseline,
                    line.HasCollapsed || lineEnd >= ContentLength,
                    this);

                y += line.Height;
                lineLocalStart += line.Length;
            }
        }

        /// <summary>
        /// Builds a zero-width line at the paragraph start for content with no layout. Its height
        /// is LineHeight, or 1.2 × em when LineHeight is not positive. Its baseline is estimated at
        /// 0.8 of that height, so 14.4 gives 11.52. It is always flagged as the last line.
        /// </summary>
        private TextLineInfo CreateEmptyLineInfo(TextNode node, Thickness contentOffset, Matrix? matrix)
        {
            var lineStart = new StaticTextPointer(node.DocumentStart, LogicalDirection.Forward);
            var lineEndPointer = new StaticTextPointer(node.DocumentStart + node.Span.Length, LogicalDirection.Forward);

            var defaultProps = GetTextRunProperties(Paragraph);
            var paragraphLineHeight = Paragraph.LineHeight > 0
                ? Paragraph.LineHeight
                : defaultProps.FontRenderingEmSize * 1.2;

            var bounds = TransformRectToPanel(
                new Rect(contentOffset.Left, contentOffset.Top, 0, paragraphLineHeight),
                matrix);

            return new TextLineInfo(
                lineStart,
                lineEndPointer,
                bounds,
                paragraphLineHeight * 0.8,
                true,
                this);
        }

        // Returns the visual-to-panel transform - that is, T such that
        // panelPoint = visualPoint * T. Compute once per paragraph so per-line
        // bounds projection becomes pure math instead of an Avalonia visual-tree
        // ancestor walk per line.
        private Matrix? GetVisualToPanelMatrix()
        {
            // Without a visual text view there is no transform, and rectangles stay in this node's
            // coordinates.
            if (TextView is not Visual textView)
            {
                return null;
            }

            return this.TransformToVisual(textView);
        }

        /// <summary>
        /// Returns the axis-aligned box that encloses the transformed rectangle. With no matrix the
        /// rectangle is returned unchanged.
        /// </summary>
        private static Rect TransformRectToPanel(Rect rect, Matrix? matrix)
        {
            return matrix.HasValue
                ? rect.TransformToAABB(matrix.Value)
                : rect;
        }

        /// <summary>
        /// Reuses the cached layout only when the width matches the one it was wrapped to and no
        /// hosted controls are present. Otherwise it disposes the old layout and wraps again. A
        /// paragraph with hosted controls is therefore re-laid out on every measure.
        /// </summary>
        protected override Size MeasureContent(Size availableSize)
        {
            if (_textLayout != null &&
                _cachedAvailableWidth == availableSize.Width &&
                !HasHostedControls)
            {
                return new Size(_textLayout.WidthIncludingTrailingWhitespace, _textLayout.Height);
            }
            
            _textLayout?.Dispose();
            _textLayout = null;

            // With no text source, CreateTextLayout builds a fresh one that reports controls
            // through AddChildControl again, so controls from earlier builds are removed first.
            if (_textSource == null)
            {
                RemoveHostedControls();
            }
            else if (_textSource is ConstrainedTextSource textSource)
            {
                // An existing constrained source keeps its content and only takes the new width.
                // The height stays unbounded, so the paragraph grows downward.
                textSource.Size = new Size(availableSize.Width, double.PositiveInfinity);
            }

            _textLayout = CreateTextLayout(availableSize.Width);
            _cachedAvailableWidth = availableSize.Width;

            if (_textLayout is not null)
            {
                return new Size(_textLayout.WidthIncludingTrailingWhitespace, _textLayout.Height);
            }

            return new Size(0.0, 0.0);
        }

        protected override void ArrangeContent(Rect contentRect)
        {
            // Arrange may run with a different available width than the most
            // recent measure. Only rewrap when the width actually changed.
            if (_textLayout == null || _cachedAvailableWidth != contentRect.Width)
            {
                _textLayout?.Dispose();
                _textLayout = null;

                if (_textSource == null)
                {
                    RemoveHostedControls();
                }
                else if (_textSource is ConstrainedTextSource textSource)
                {
                    textSource.Size = new Size(contentRect.Width, double.PositiveInfinity);
                }

                _textLayout = CreateTextLayout(contentRect.Width);
                _cachedAvailableWidth = contentRect.Width;
            }

            // No layout can be created while the paragraph is not attached to a document.
            if (_textLayout is null)
            {
                return;
            }

            // Places hosted controls within their lines. Every drawable run advances x, but only
            // an InlineControlRun with a host is arranged: its desired width is kept and its
            // height is set to the full line height.
            var y = contentRect.Y;

            foreach (var textLine in _textLayout.TextLines)
            {
                var x = contentRect.X + textLine.Start;

                foreach (var textRun in textLine.TextRuns)
                {
                    if (textRun is not DrawableTextRun drawable)
                        continue;

                    if (drawable is InlineControlRun { Host: { } host })
                    {
                        host.Arrange(new Rect(new Point(x, y), new Size(host.DesiredSize.Width, textLine.Height)));
                    }

                    x += drawable.Size.Width;
                }

                y += textLine.Height;
            }
        }

        /// <summary>
        /// Only a pointer that enters over a hyperlink notifies that link and gets the hand cursor.
        /// </summary>
        protected override void OnPointerEntered(PointerEventArgs e)
        {
            base.OnPointerEntered(e);

            var link = this.GetInlineAtPoint<RichHyperlink>(e.GetPosition(this));

            if (link == null)
                return;

            link.HandlePointerEntered(this, e);

            // The hand cursor is set only while over a link; it is cleared off a link and on exit.
            SetCurrentValue(CursorProperty, new Cursor(StandardCursorType.Hand));
        }

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);

            // The link under the pointer is looked up again on every move, so the cursor follows
            // the pointer across links and plain text.
            var link = this.GetInlineAtPoint<RichHyperlink>(e.GetPosition(this));

            if (link == null)
            {
                // Off a link the hand cursor set over one no longer applies.
                ClearValue(CursorProperty);
                return;
            }

            link.HandlePointerMoved(this, e);

            SetCurrentValue(CursorProperty, new Cursor(StandardCursorType.Hand));
        }

        /// <summary>
        /// On exit, every hyperlink in the paragraph is notified, including those nested inside
        /// spans, not only the one last under the pointer.
        /// </summary>
        protected override void OnPointerExited(PointerEventArgs e)
        {
            base.OnPointerExited(e);

            var inlines = Paragraph.Inlines;
            if (inlines is null)
            {
                return;
            }

            HandlePointerExitedForInlines(inlines, e);
        }

        private void HandlePointerExitedForInlines(RichInlineCollection inlines, PointerEventArgs e)
        {
            foreach (var inline in inlines)
            {
                if (inline is RichHyperlink hyperlink)
                {
                    hyperlink.HandlePointerExited(this, e);
                    // Clearing the cursor for each hyperlink found makes sure no hand cursor is
                    // left behind after the pointer leaves.
                    ClearValue(CursorProperty);
                }
                else if (inline is RichSpan span)
                {
                    var spanInlines = span.Inlines;
                    if (spanInlines != null)
                    {
                        HandlePointerExitedForInlines(spanInlines, e);
                    }
                }
            }
        }

        /// <summary>
        /// A press over a hyperlink is marked handled, so it goes no further along the route;
        /// presses elsewhere pass through.
        /// </summary>
        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);

            var link = this.GetInlineAtPoint<RichHyperlink>(e.GetPosition(this));

            if (link == null)
                return;

            link.HandlePointerPressed(this, e);
            e.Handled = true;
        }

        /// <summary>
        /// Releases are forwarded to the link under the pointer but are left unhandled.
        /// </summary>
        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);

            var link = this.GetInlineAtPoint<RichHyperlink>(e.GetPosition(this));

            if (link == null)
                return;

            link.HandlePointerReleased(this, e);
        }

        /// <summary>
        /// Builds a layout wrapped to the given width with unbounded height, or returns null while
        /// the paragraph is not attached to a document. The text source and default properties are
        /// created once and reused by later calls until InvalidateTextLayout clears them.
        /// </summary>
        protected virtual TextLayout? CreateTextLayout(double availableWidth)
        {
            var paragraph = Paragraph;

            if (paragraph.TextDocument == null || paragraph.AttachedNode == null)
            {
                return null;
            }

            _defaultProperties ??= GetTextRunProperties(paragraph);

            // Wrapping is always on, and the paragraph's flow direction, alignment, line height
            // and letter spacing are passed through.
            var paragraphProperties = new GenericTextParagraphProperties(
                paragraph.FlowDirection,
                paragraph.TextAlignment,
                firstLineInParagraph: true,
                alwaysCollapsible: false,
                _defaultProperties,
                TextWrapping.Wrap,
                paragraph.LineHeight,
                0,
                paragraph.LetterSpacing);

            // AddChildControl is given to the source as a callback, so any controls the source
            // hosts become this node's visual children.
            _textSource ??= TextLayoutFactory.CreateSource(
                        paragraph.TextDocument,
                        paragraph.AttachedNode,
                        _defaultProperties,
                        new Size(availableWidth, double.PositiveInfinity),
                        AddChildControl);

            return new TextLayout(
                _textSource,
                paragraphProperties,
                null,
                availableWidth,
                double.PositiveInfinity,
                0);
        }

        /// <summary>
        /// A control that is already a visual child is ignored, so repeated layouts never add it
        /// twice or track it twice.
        /// </summary>
        private void AddChildControl(Control control)
        {
            if (VisualChildren.Contains(control))
            {
                return;
            }

            _hostedControls ??= new List<Control>();
            _hostedControls.Add(control);
            VisualChildren.Add(control);
        }

        /// <summary>
        /// Removes only the controls this node added through AddChildControl, then forgets them.
        /// </summary>
        private void RemoveHostedControls()
        {
            if (_hostedControls is not { Count: > 0 })
            {
                return;
            }

            foreach (var child in _hostedControls)
            {
                VisualChildren.Remove(child);
            }

            _hostedControls.Clear();
        }

        /// <summary>
        /// True while any hosted control is tracked; MeasureContent checks it before reusing a
        /// cached layout.
        /// </summary>
        private bool HasHostedControls => _hostedControls?.Count > 0;

        /// <summary>
        /// Finds a rich text element of the given type at the specified point.
        /// </summary>
        /// <typeparam name="T">Type of a rich text element.</typeparam>
        /// <param name="point">Position of the pointer.</param>
        private T? GetInlineAtPoint<T>(Point point)
            where T : RichInline
        {
            // Let's check mouse position, if it's really inside the control
            if (point.X < 0 || point.X > DesiredSize.Width || point.Y < 0 || point.Y > DesiredSize.Height)
            {
                return null;
            }

            if (_textLayout == null)
                return null;

            var textDocument = Paragraph.TextDocument;
            var textTreeNode = Paragraph.AttachedNode;

            if (textDocument is null || textTreeNode is null)
            {
                return null;
            }

            // The layout starts inside the border and padding, as in HitTestPosition.
            var localPoint = new Point(
                point.X - BorderThickness.Left - Padding.Left,
                point.Y - BorderThickness.Top - Padding.Top);
            var textPosition = _textLayout.HitTestPoint(ref localPoint).TextPosition;

            // A hit at or past the content end counts as outside the text, so pointers beyond the
            // last character find no inline.
            if (textPosition < 0 || textPosition >= ContentLength)
            {
                // Cursor position is outside of the text
                return null;
            }

            var documentOffset = textTreeNode.DocumentStart + textPosition;

            TextNode? node;
            // Walks from the innermost document node at the hit offset up toward the paragraph's
            // node, and returns the first owner of type T. For a hyperlink nested in a span, the
            // hyperlink is found before the span is reached. The paragraph's own node is never
            // checked.
            for (node = textDocument.GetInnermostNodeAtOffset(textTreeNode, documentOffset);
                 node != null && node != textTreeNode;
                 node = node.Parent)
            {
                if (node.Owner is T inline)
                {
                    return inline;
                }
            }

            return null;
        }
        
    }
}
