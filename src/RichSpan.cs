using Avalonia.Metadata;

namespace Avalonia.Controls.Documents
{
    /// <summary>
    /// A grouping element that allows post styling and identity to be applied to the inlined text and other inline-level elements that it may contain.
    /// </summary>
    public class RichSpan : RichInline, IAddChild<RichInline>, IAddChild<Control>, IAddChild<string>
    {
        private RichInlineCollection? _inlines;

        public RichSpan()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RichSpan"/>
        /// </summary>
        /// <param name="childInline"><see cref="RichInline"/> to be child inline of this <see cref="RichSpan"/></param>
        public RichSpan(RichInline childInline)
        {
            // Adding the child makes it part of this span so it inherits the span's styling.
            Inlines.Add(childInline);
        }

        public RichInlineCollection Inlines => _inlines ??= new RichInlineCollection(this);

        void IAddChild<RichInline>.AddChild(RichInline inline) => Inlines.Add(inline);

        /// <summary>
        /// Controls are wrapped so they occupy one character position in the text.
        /// </summary>
        void IAddChild<Control>.AddChild(Control control) => Inlines.Add(new RichInlineUIContainer(control));

        void IAddChild<string>.AddChild(string text) => Inlines.Add(new RichRun(text));

        /// <summary>
        /// Sum of child lengths; a span that never created its collection has zero length.
        /// </summary>
        internal override int GetDetachedLength() => _inlines?.ComputeLength() ?? 0;

        /// <summary>
        /// Children added before attachment are attached only now, after the span itself is placed.
        /// </summary>
        protected override void MaterializePendingChildren()
        {
            _inlines?.AttachPendingItems();
        }
    }
}
