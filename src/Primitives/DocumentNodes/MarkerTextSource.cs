/*
 * Produces the text of a list marker and serves it to the text formatter as one run followed by a
 * paragraph end. MarkerLayoutInfo builds a MarkerTextSource when constructed and keeps it beside
 * the marker indent. The constructor picks bullet text for bullet styles, digits or letters with a
 * trailing dot for Decimal and Latin styles, or roman text for roman styles. Both the bullet and
 * the numbered branch take their run properties from the paragraph's default text run properties.
 */
using System.Linq;
using System.Text;
using Avalonia.Media.TextFormatting;

namespace Avalonia.Controls.Documents.Primitives.DocumentNodes;

/// <summary>
/// Pairs a marker's indent with the text source that renders it; both are fixed once constructed.
/// </summary>
internal class MarkerLayoutInfo
{
    private readonly double _indent;
    private readonly ITextSource _textSource;

    public MarkerLayoutInfo(TextMarkerStyle markerStyle, double indent, int ordinal, int nestingDepth, TextParagraphProperties paragraphProperties)
    {
        _indent = indent;
        _textSource = new MarkerTextSource(paragraphProperties, markerStyle, ordinal, nestingDepth);
    }

    public double Indent => _indent;

    public ITextSource TextSource => _textSource;
}

internal partial class MarkerTextSource : ITextSource
{
    private const char DotChar = '.';
    private const string DecDigits = "0123456789";
    private const string LatinLower = "abcdefghijklmnopqrstuvwxyz";
    private const string LatinUpper = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";

    /// <summary>
    /// Row 0 holds lower-case and row 1 upper-case symbols; each row lists four triples from the
    /// highest place down to units, and each triple gives the one, five and ten symbol that
    /// AppendRomanNumberChars reads as digits[0], [1] and [2].
    /// </summary>
    private static readonly string[][] s_romanDigits =
    {
        ["m\u20dd", "cdm", "xlc", "ivx"],
        ["M\u20dd", "CDM", "XLC", "IVX"]
    };

    private char[] _text;
    private TextRunProperties _properties;
    private readonly TextParagraphProperties _paragraphProperties;
    
    internal MarkerTextSource(TextParagraphProperties paragraphProperties, TextMarkerStyle markerStyle, int ordinal, int nestingDepth)
    {
        _paragraphProperties = paragraphProperties;
        
        var markerProperties = _paragraphProperties.DefaultTextRunProperties;
        string? markerText = null;
        
        if (IsBulletStyle(markerStyle))
        {
            // Bullet text depends on the nesting depth as well as the style; the ordinal is not
            // used here.
            markerText = BulletMarker.GetDefaultUnorderedMarkerText(markerStyle, nestingDepth);
            _properties = markerProperties;
        }
        else if (IsNumberedStyle(markerStyle))
        {
            _properties = markerProperties;
            
            switch (markerStyle)
            {
                case TextMarkerStyle.Decimal:
                    // Decimal is zero-based, so ordinal 0 gives "0." and 42 gives "42."; the Latin
                    // styles are one-based, so ordinal 1 gives "a.".
                    _text = ToLatin(ordinal, false, DecDigits);
                    break;
                case TextMarkerStyle.LowerLatin:
                    _text = ToLatin(ordinal, true, LatinLower);
                    break;
                case TextMarkerStyle.UpperLatin:
                    _text = ToLatin(ordinal, true, LatinUpper);
                    break;
                case TextMarkerStyle.LowerRoman:
                    markerText = ToRoman(ordinal, false);
                    break;
                case TextMarkerStyle.UpperRoman:
                    markerText = ToRoman(ordinal, true);
                    break;
            }
        }

        // Bullet and roman branches produce a string that is copied into _text here; Decimal and
        // Latin branches fill _text directly and leave markerText null.
        if (markerText != null)
        {
            _text = markerText.ToCharArray();
        }
    }

    public TextRun? GetTextRun(int index)
    {
        // Any index inside the marker returns a run over the whole array, and a request at or past
        // _text.Length gets the paragraph end, which has length 1.
        if (index >= _text.Length)
        {
            return new TextEndOfParagraph(1);
        }

        return new TextCharacters(_text, _properties);
    }

    /// <summary>
    /// Writes value in the given alphabet plus a trailing dot. With oneBased false this is plain
    /// positional notation; with oneBased true it has no zero digit, so the value is first
    /// decremented and each place subtracts incrementBy after dividing. The value must be zero or
    /// more after the decrement, since it indexes digits directly.
    /// </summary>
    private static char[] ToLatin(int value, bool oneBased, string digits)
    {
        if (oneBased)
        {
            value--;
        }


        char[] chars;
        var radix = digits.Length;
        if (value < radix)
        {
            chars = new[]
            {
                digits[value],
                DotChar
            };
        }
        else
        {
            var incrementBy = oneBased ? 1 : 0;
            var digitCount = 1;
            long limit = radix;
            long placeValue = radix;
            // Finds the digit count. For letters each extra place adds radix^k more values, so one
            // letter covers 26 and two cover 26 + 676 = 702.
            while (value >= limit)
            {
                placeValue *= radix;
                // For letters limit grows 26, 702, 18278; for decimal incrementBy is 0, so limit
                // is simply 10, 100, 1000.
                limit = placeValue + limit*incrementBy;
                digitCount++;
            }

            chars = new char[digitCount+1];
            chars[digitCount] = DotChar;
            for (var i = digitCount-1; i >= 0; i--)
            {
                chars[i] = digits[value % radix];
                // Trace for LowerLatin ordinal 27: value 26 gives digitCount 2, the units place
                // takes digits[0] 'a' and value becomes 26/26 - 1 = 0, so the result is "aa.".
                value = value/radix - incrementBy;
            }
        }

        return chars;
    }

    /// <summary>
    /// Appends one decimal digit in roman form from a triple of one, five and ten symbols; 0 and
    /// any digit outside 1 to 9 append nothing. With "ivx", 3 gives "iii", 4 "iv", 7 "vii" and 9
    /// "ix".
    /// </summary>
    private static void AppendRomanNumberChars(StringBuilder sb, int digit, string digits)
    {
        if (digit < 1 || digit > 9)
        {
            return;
        }

        //4 and 9 have 2 chars when going left to right
        if (digit == 4 || digit == 9)
        {
            sb.Append(digits[0]);
        }
            
        //9 only has 2 characters (digit - 10)
        if (digit == 9)
        {
            sb.Append(digits[2]);
            return;
        }

        //5,6,7,8 all have at least 5
        if (digit >= 4)
        {
            sb.Append(digits[1]);
        }
            
        //and they get additional chars depending on their value
        //1,2,3 specified above, 6, 7, and 8 here
        var repeats = digit % 5;
        // digit % 5 yields 1 to 3 extra ones for 1 to 3 and 6 to 8; for 4 it is 4 and the loop is
        // skipped, and for 5 it is 0.
        while (repeats > 0 && repeats < 4)
        {
            sb.Append(digits[0]);
            repeats--;
        }
    }
    
    internal static bool IsBulletStyle(TextMarkerStyle markerStyle) =>
        markerStyle == TextMarkerStyle.Disc ||
        markerStyle == TextMarkerStyle.Circle ||
        markerStyle == TextMarkerStyle.Square ||
        markerStyle == TextMarkerStyle.Box;

    internal static bool IsNumberedStyle(TextMarkerStyle markerStyle) =>
        markerStyle == TextMarkerStyle.Decimal ||
        markerStyle == TextMarkerStyle.LowerLatin ||
        markerStyle == TextMarkerStyle.UpperLatin ||
        markerStyle == TextMarkerStyle.LowerRoman ||
        markerStyle == TextMarkerStyle.UpperRoman;
}
