using Avalonia.Media;

namespace Avalonia.Controls.Documents
{
    /// <summary>
    /// Span that may contain other inlines or inline-level elements. 
    /// Adjusts text-style (Bold).
    /// </summary>
    public sealed class RichBold : RichSpan
    {
        /// <summary>
        /// The overridden default covers reads before any instance value exists; the constructors
        /// also set a current value so the weight shows even where inheritance would supply
        /// another.
        /// </summary>
        static RichBold()
        {
            FontWeightProperty.OverrideDefaultValue<RichBold>(FontWeight.Bold);
        }

        public RichBold()
        {
            // SetCurrentValue keeps a style or local value able to replace bold later.
            SetCurrentValue(FontWeightProperty, FontWeight.Bold);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RichBold"/>
        /// </summary>
        /// <param name="childInline"><see cref="RichInline"/> to be child inline of this <see cref="RichBold"/></param>
        public RichBold(RichInline childInline) : base(childInline)
        {
            SetCurrentValue(FontWeightProperty, FontWeight.Bold);
        }
    }
}
