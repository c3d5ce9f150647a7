/*
 * Builds rich inline elements from plain strings: each formatting helper wraps the text in a
 * single RichRun child, while Span groups inlines that are already built under one parent.
 */
using System;

namespace Avalonia.Controls.Documents;

public static class InlineFactory
{
    public static RichRun Text(string text) => new() { Text = text };
    public static RichBold Bold(string text) => new() { Inlines = { new RichRun { Text = text } } };
    public static RichItalic Italic(string text) => new() { Inlines = { new RichRun { Text = text } } };
    public static RichUnderline Underline(string text) => new() { Inlines = { new RichRun { Text = text } } };
    
    public static RichHyperlink Hyperlink(string text, Uri? navigateUri = null) =>
        new() { NavigateUri = navigateUri, Inlines = { new RichRun { Text = text } } };

    public static RichSpan Span(params RichInline[] children)
    {
        var span = new RichSpan();
        // Children keep their argument order, and calling Span with no arguments gives an empty
        // span.
        span.Inlines.AddRange(children);
        return span;
    }
}
