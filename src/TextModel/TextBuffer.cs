using System;
using System.Text;

namespace Avalonia.Controls.Documents.TextModel;

/// <summary>
/// Text cut out of a document, kept so that putting the element back restores it.
/// </summary>
internal readonly struct DetachedRange
{
    private readonly string? _text;

    public DetachedRange(string text)
    {
        _text = text;
    }

    /// <summary>
    /// Gets the number of characters the range puts back.
    /// </summary>
    public int InsertedLength => _text?.Length ?? 0;

    /// <summary>
    /// Returns the captured text.
    /// </summary>
    public override string ToString() => _text ?? string.Empty;
}

/// <summary>
/// The characters of a document, or of a snapshot while it is built, in one buffer.
/// </summary>
internal class TextBuffer
{
    private readonly StringBuilder _text = new();

    public TextBuffer()
    {
    }

    public int Length => _text.Length;

    /// <summary>
    /// Inserts <paramref name="text"/> at <paramref name="offset"/>; at the end it appends.
    /// </summary>
    public void Append(int offset, ReadOnlyMemory<char> text)
    {
        if (offset == _text.Length)
            _text.Append(text.Span);
        else
            _text.Insert(offset, text.Span);
    }

    public void Remove(int offset, int count) => _text.Remove(offset, count);

    public string GetText(int offset, int count) => _text.ToString(offset, count);

    /// <summary>
    /// Hands the text over and leaves the buffer empty for the next use.
    /// </summary>
    public string AsStorageAndReset()
    {
        var text = _text.ToString();
        _text.Clear();
        return text;
    }

    /// <summary>
    /// Copies a range so it can be restored after it is deleted.
    /// </summary>
    public DetachedRange Capture(int offset, int count) => new(_text.ToString(offset, count));
}
