/*
 * Holds a run of plain text that lives in a local field while detached and in the TextDocument
 * while attached. Attaching moves the local text, or the text captured at the last detach, into
 * the document and clears the local copy. Detaching captures the node's range and then deletes it.
 * Text reads and writes whichever store is current.
 */
using System;
using Avalonia.Controls.Documents.TextModel;
using Avalonia.Metadata;

namespace Avalonia.Controls.Documents
{
    public class RichRun : RichInline
    {
        public static readonly DirectProperty<RichRun, string?> TextProperty =
            AvaloniaProperty.RegisterDirect<RichRun, string?>(nameof(Text), o => o.Text,
                (o, v) => o.Text = v, unsetValue: null, defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

        private string? _text;
        /// <summary>
        /// Holds the text removed from the document at the last detach. OnAttached replays it, and
        /// setting Text while detached clears it.
        /// </summary>
        private DetachedRange _deletedText;

        public RichRun()
        {
        }

        public RichRun(string text)
        {
            _text = text;
        }
              
        [Content]
        public string? Text
        { 
            get
            {
                if (!IsAttachedToDocument || AttachedNode == null || TextDocument == null)
                {
                    // Local text comes before captured text. With neither, the result is an empty
                    // string rather than null.
                    return _text ?? (_deletedText.InsertedLength > 0 ? _deletedText.ToString() : string.Empty);
                }

                var node = AttachedNode;
                if (node.Span.Length == 0)
                {
                    return string.Empty;
                }

                var textDocument = TextDocument;
                var offset = node.DocumentStart;
                var count = node.Span.Length;

                // Reads the node's range, so DocumentStart 5 with length 3 returns characters 5 to
                // 7. An offset past the end gives an empty string.
                return offset >= textDocument.Length || count <= 0
                    ? string.Empty
                    : textDocument.GetText(offset, count);
            }

            set 
            {
                if (!IsAttachedToDocument)
                {
                    // Dropping the capture makes the new value the text inserted on the next
                    // attach, instead of restoring the deleted text.
                    _deletedText = default;
                    SetAndRaise(TextProperty, ref _text, value);
                    return;
                }

                var textDocument = TextDocument;
                var node = AttachedNode;

                if (textDocument != null && node != null)
                {
                    if (value == null)
                    {
                        value = string.Empty;
                    }

                    var offset = node.DocumentStart;
                    var count = node.Span.Length;

                    // Replaces the node's whole range. A null value becomes empty, which deletes
                    // the run's text.
                    textDocument.ReplaceText(offset, count, value.AsMemory());
                }
            }
        }

        /// <summary>
        /// Matches what OnAttached will insert: the local text if present, otherwise the length of
        /// the captured deletion.
        /// </summary>
        internal override int GetDetachedLength() => _text?.Length ?? _deletedText.InsertedLength;

        internal override void OnAttached(TextDocument document)
        {
            base.OnAttached(document);

            var node = AttachedNode;

            if (node is null)
                return;

            // A run detached while holding "abc" keeps those characters in the capture, and
            // reattaching restores them through UndoDelete instead of inserting new text.
            if (_deletedText.InsertedLength > 0)
            {
                document.UndoDelete(node, _deletedText);

                _deletedText = default;

                var oldText = _text;

                _text = null;

                RaisePropertyChanged(TextProperty, oldText, Text);

                return;
            }

            var text = _text;

            if (!string.IsNullOrEmpty(text))
            {
                document.InsertText(node, text.AsMemory());
                
                var old = _text;
                // Clearing the local copy makes the getter read from the document from now on. The
                // change event reports the old local text and the new document text.
                _text = null;

                RaisePropertyChanged(TextProperty, old, Text);
            }
        }

        internal override void OnDetaching()
        {
            var document = TextDocument;
            var node = AttachedNode;

            if (document != null && node != null)
            {
                if (node.Span.Length > 0)
                {
                    var count = node.Span.Length;

                    // The range is captured before it is deleted, while DocumentStart is still
                    // valid, so a later attach can restore it.
                    _deletedText = document.RawTextContent.Capture(node.DocumentStart, count);

                    try
                    {
                        document.DeleteContent(node.DocumentStart, count);
                    }
                    catch
                    {
                        // The text is still in the document, so nothing is kept to restore.
                        _deletedText = default;
                        throw;
                    }
                }
            }

            base.OnDetaching();

            _text = null;

            // With the local field cleared, a detached getter falls back to the captured text, so
            // listeners see that value.
            RaisePropertyChanged(TextProperty, null, Text);
        }

        //Use when a raw string of text has been modified in the TextDocument
        //e.g. A delete operation wipes a string of text it is a RawString and not a char
        //by raising this event it will ensure the text box is changed if the ref holder holds onto
        //a run and doesn't make changes to it. e.g. The richrun is inside the textbox's document and
        //isn't touched
        internal void NotifyTextChanged()
        {
            RaisePropertyChanged(TextProperty, null, Text);
        }
    }
}
