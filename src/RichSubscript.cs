namespace Avalonia.Controls.Documents
{
    /// <summary>
    /// Establishes a subscript range for the content it contains.
    /// Adjusts text-style.
    /// </summary>
    public sealed class RichSubscript : RichSpan
	{
        /// <summary>
        /// Default and constructor value both make the content drop below the baseline;
        /// BaselineAlignment inherits, so nested inlines follow unless they set their own.
        /// </summary>
        static RichSubscript()
        {
            BaselineAlignmentProperty.OverrideDefaultValue<RichSubscript>(global::Avalonia.Media.BaselineAlignment.Subscript);
        }
        
        /// <summary>
        /// SetCurrentValue lets a style or local value later override subscript.
        /// </summary>
        public RichSubscript()
        {
            SetCurrentValue(BaselineAlignmentProperty, global::Avalonia.Media.BaselineAlignment.Subscript);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RichSubscript"/>
        /// </summary>
        /// <param name="childInline"><see cref="RichInline"/> to be child inline of this <see cref="RichSubscript"/></param> 
        public RichSubscript(RichInline childInline) : base(childInline)
        {
            SetCurrentValue(BaselineAlignmentProperty, global::Avalonia.Media.BaselineAlignment.Subscript);
        }
    }
}
