using Avalonia.Media;

namespace Avalonia.Controls.Documents
{
    /// <summary>
    /// Span that may contain other inlines or inline-level elements. 
    /// Adjusts text-style (Italic).
    /// </summary>
    public sealed class RichItalic : RichSpan
    {
        /// <summary>
        /// The overridden default covers reads before any instance value exists; the constructors
        /// also set a current value so italics show even where inheritance would supply another.
        /// </summary>
        static RichItalic()
        {
            FontStyleProperty.OverrideDefaultValue<RichItalic>(FontStyle.Italic);
        }

        /// <summary>
        /// SetCurrentValue keeps a style or local value able to replace italic later.
        /// </summary>
        public RichItalic()
        {
            SetCurrentValue(FontStyleProperty, FontStyle.Italic);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RichItalic"/>
        /// </summary>
        /// <param name="childInline"><see cref="RichInline"/> to be child inline of this <see cref="RichItalic"/></param>
        public RichItalic(RichInline childInline) : base(childInline)
        {
            SetCurrentValue(FontStyleProperty, FontStyle.Italic);
        }
    }
}
