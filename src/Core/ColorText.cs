using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace AskaConfigForge.Core
{
    // An RGBA color.
    public readonly struct Rgba : System.IEquatable<Rgba>
    {
        public Rgba(byte r, byte g, byte b, byte a) => (R, G, B, A) = (r, g, b, a);
        public byte R { get; }
        public byte G { get; }
        public byte B { get; }
        public byte A { get; }

        public bool Equals(Rgba other) => R == other.R && G == other.G && B == other.B && A == other.A;
        public override bool Equals(object obj) => obj is Rgba other && Equals(other);
        public override int GetHashCode() => (R << 24) | (G << 16) | (B << 8) | A;
        public override string ToString() => $"({R}, {G}, {B}, {A})";
    }

    // How a color's text is spelled: with or without "#", the letter case and the number of digits
    // (0 picks 6 or 8 from the alpha).
    public sealed class ColorShape
    {
        internal ColorShape(bool hash, bool lowerCase, int digits) => (Hash, LowerCase, Digits) = (hash, lowerCase, digits);

        public bool Hash { get; }
        public bool LowerCase { get; }
        public int Digits { get; }
    }

    public static class ColorText
    {
        private static readonly Regex HexColor = new Regex("^#([0-9A-Fa-f]{6}|[0-9A-Fa-f]{8})$", RegexOptions.CultureInvariant);

        // The texts whose spelling ShapeOf records: 6 or 8 digits, "#" optional.
        private static readonly Regex Shaped = new Regex("^#?([0-9A-Fa-f]{6}|[0-9A-Fa-f]{8})$", RegexOptions.CultureInvariant);

        // What TryParse takes: 3, 4, 6 or 8 digits, "#" optional.
        private static readonly Regex Typed = new Regex("^#?([0-9A-Fa-f]{3,4}|[0-9A-Fa-f]{6}|[0-9A-Fa-f]{8})$", RegexOptions.CultureInvariant);
        private const string Hash = "#";
        private const byte Opaque = 255;

        // A "#" followed by 6 or 8 hex digits.
        public static bool IsHexColor(string text) => text != null && HexColor.IsMatch(text);

        // The spelling of a 6- or 8-digit color text, so Format writes the color back the same way; null
        // when the text is not one.
        public static ColorShape ShapeOf(string text)
        {
            if (text == null || !Shaped.IsMatch(text)) return null;
            var digits = text.TrimStart('#');
            // Lowercase only when there are letters and none of them is uppercase: all digits write
            // uppercase.
            var lowerCase = digits.Any(char.IsLetter) && !digits.Any(char.IsUpper);
            return new ColorShape(text.StartsWith(Hash, System.StringComparison.Ordinal), lowerCase, digits.Length);
        }

        // "#", uppercase, and the digit count picked from the alpha.
        public static ColorShape Free { get; } = new ColorShape(true, false, 0);
        public static bool TryParse(string text, out Rgba color)
        {
            color = default;
            var value = text?.Trim();
            if (value == null || !Typed.IsMatch(value)) return false;

            // 3 or 4 digits are short-hand for each digit doubled; without an alpha the color is opaque.
            var digits = value.TrimStart('#');
            if (digits.Length <= 4) digits = string.Concat(digits.Select(digit => new string(digit, 2)));
            color = new Rgba(Channel(digits, 0), Channel(digits, 2), Channel(digits, 4), digits.Length == 8 ? Channel(digits, 6) : Opaque);
            return true;
        }

        // The color's text in the given shape; null when a 6-digit shape cannot hold the color's alpha.
        public static string Format(Rgba color, ColorShape shape)
        {
            var digits = shape.Digits != 0 ? shape.Digits : color.A == Opaque ? 6 : 8;
            if (digits == 6 && color.A != Opaque) return null;

            var format = shape.LowerCase ? "x2" : "X2";
            var text = color.R.ToString(format, CultureInfo.InvariantCulture) + color.G.ToString(format, CultureInfo.InvariantCulture) + color.B.ToString(format, CultureInfo.InvariantCulture) + (digits == 8 ? color.A.ToString(format, CultureInfo.InvariantCulture) : "");
            return shape.Hash ? Hash + text : text;
        }

        private static byte Channel(string digits, int start) => byte.Parse(digits.Substring(start, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
    }
}
