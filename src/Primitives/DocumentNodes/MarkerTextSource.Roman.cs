using System.Globalization;
using System.Text;

namespace Avalonia.Controls.Documents.Primitives.DocumentNodes;

internal partial class MarkerTextSource
{
    /// <summary>
    /// The digit table has four places and the thousands place has no ten symbol, so 8999 is
    /// the largest number it can write.
    /// </summary>
    private const int MaxRomanValue = 8999;

    /// <summary>
    /// Writes <paramref name="value"/> in roman numerals followed by a dot, like the other
    /// numbered styles: 4 is "iv.", 9 is "ix.", 1994 is "mcmxciv.". Numbers roman numerals cannot
    /// write (zero, negatives, above <see cref="MaxRomanValue"/>) fall back to decimal digits, so
    /// every item still gets a marker.
    /// </summary>
    private static string? ToRoman(int value, bool uppercase)
    {
        if (value < 1 || value > MaxRomanValue)
        {
            return value.ToString(CultureInfo.InvariantCulture) + DotChar;
        }

        var digits = s_romanDigits[uppercase ? 1 : 0];
        var sb = new StringBuilder();
        // The rows run from the thousands place down to the ones place.
        var divisor = 1000;
        foreach (var place in digits)
        {
            AppendRomanNumberChars(sb, value / divisor % 10, place);
            divisor /= 10;
        }

        sb.Append(DotChar);
        return sb.ToString();
    }
}
