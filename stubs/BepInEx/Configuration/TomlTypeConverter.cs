// Stand-in for BepInEx's TomlTypeConverter and KeyboardShortcut: how each kind of setting value is written
// as one line of text in a .cfg file and read back; text that cannot be read throws.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using UnityEngine;

namespace BepInEx.Configuration;

public static class TomlTypeConverter
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    private static readonly Type[] Numbers =
    [
        typeof(sbyte), typeof(byte), typeof(short), typeof(ushort), typeof(int), typeof(uint),
        typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal),
    ];

    // Written as {"x": 1, "y": 2, ...} over their float fields.
    private static readonly Type[] Vectors = [typeof(Vector2), typeof(Vector3), typeof(Vector4), typeof(Quaternion)];

    // What a string's escapes stand for; a backslash before anything else is kept as written. A backslash
    // itself is written as it is, so only text that would break the line or its quoting is escaped.
    private static readonly Dictionary<char, char> Escapes = new()
    {
        ['0'] = '\0', ['a'] = '\a', ['b'] = '\b', ['t'] = '\t', ['n'] = '\n', ['v'] = '\v',
        ['f'] = '\f', ['r'] = '\r', ['\''] = '\'', ['"'] = '"', ['\\'] = '\\',
    };

    /// <summary>
    /// The backslash is left out of the written escapes, so a backslash is saved single; BepInEx's
    /// own escaper doubles it.
    /// </summary>
    private static readonly Dictionary<char, char> EscapeOf = Escapes.Where(pair => pair.Key != '\\').ToDictionary(pair => pair.Value, pair => pair.Key);

    // A Windows path ("C:\dir") with no doubled backslash is read as written.
    private static readonly Regex DrivePath = new(@"^""?\w:\\(?!\\)(?!.+\\\\)");

    public static bool CanConvert(Type type) =>
        type == typeof(string) || type == typeof(bool) || type.IsEnum || Numbers.Contains(type) || Vectors.Contains(type)
        || type == typeof(Color) || type == typeof(Color32) || type == typeof(KeyboardShortcut);

    public static string ConvertToString(object value, Type valueType)
    {
        if (valueType == typeof(string))
            return Escape((string)value ?? "");
        if (valueType == typeof(bool))
            return (bool)value ? "true" : "false";
        if (valueType.IsEnum || valueType == typeof(KeyboardShortcut))
            return value.ToString();
        if (Numbers.Contains(valueType))
            return ((IFormattable)value).ToString(null, Invariant);
        if (Vectors.Contains(valueType))
            return "{" + string.Join(", ", Fields(valueType).Select(field => $"\"{field.Name}\": {((float)field.GetValue(value)).ToString(Invariant)}")) + "}";
        if (value is Color color)
            return Hex(ToByte(color.r), ToByte(color.g), ToByte(color.b), ToByte(color.a));
        if (value is Color32 color32)
            return Hex(color32.r, color32.g, color32.b, color32.a);
        throw new NotSupportedException($"{valueType.Name} cannot be written to a config file");
    }

    public static object ConvertToValue(string value, Type valueType)
    {
        if (valueType == typeof(string))
            return DrivePath.IsMatch(value) ? value : Unescape(value);
        if (valueType == typeof(bool))
            return bool.Parse(value);
        if (valueType.IsEnum)
            return Enum.Parse(valueType, value, ignoreCase: true);
        if (valueType == typeof(KeyboardShortcut))
            return KeyboardShortcut.Deserialize(value);
        if (Numbers.Contains(valueType))
            return Convert.ChangeType(value, valueType, Invariant);
        if (Vectors.Contains(valueType))
        {
            using var json = JsonDocument.Parse(value);
            var read = Activator.CreateInstance(valueType);
            foreach (var field in Fields(valueType))
                field.SetValue(read, json.RootElement.GetProperty(field.Name).GetSingle());
            return read;
        }
        if (valueType == typeof(Color) || valueType == typeof(Color32))
        {
            var digits = value.Trim().TrimStart('#');
            if (digits.Length is not (6 or 8) || !uint.TryParse(digits, NumberStyles.AllowHexSpecifier, Invariant, out var bits))
                throw new FormatException($"\"{value}\" is not a colour as RRGGBB or RRGGBBAA");
            if (digits.Length == 6)
                bits = bits << 8 | 0xFF;
            var rgba = new Color32((byte)(bits >> 24), (byte)(bits >> 16), (byte)(bits >> 8), (byte)bits);
            return valueType == typeof(Color32) ? rgba : new Color(rgba.r / 255f, rgba.g / 255f, rgba.b / 255f, rgba.a / 255f);
        }
        throw new NotSupportedException($"{valueType.Name} cannot be read from a config file");
    }

    private static IEnumerable<FieldInfo> Fields(Type type) =>
        new[] { "x", "y", "z", "w" }.Select(name => type.GetField(name)).TakeWhile(field => field != null);

    private static byte ToByte(float channel) => (byte)Math.Clamp(MathF.Round(channel * 255f), 0f, 255f);

    private static string Hex(byte r, byte g, byte b, byte a) => $"{r:X2}{g:X2}{b:X2}{a:X2}";

    private static string Escape(string text)
    {
        var built = new StringBuilder(text.Length);
        foreach (var one in text)
        {
            if (EscapeOf.TryGetValue(one, out var code))
                built.Append('\\').Append(code);
            else
                built.Append(one);
        }
        return built.ToString();
    }

    private static string Unescape(string text)
    {
        var built = new StringBuilder(text.Length);
        for (var at = 0; at < text.Length; at++)
        {
            if (text[at] == '\\' && at + 1 < text.Length && Escapes.TryGetValue(text[at + 1], out var meant))
            {
                built.Append(meant);
                at++;
            }
            else
                built.Append(text[at]);
        }
        return built.ToString();
    }
}

// A main key held with modifier keys, written as "Main + Modifier + ...", and "None" when it is unset.
public readonly struct KeyboardShortcut : IEquatable<KeyboardShortcut>
{
    private readonly KeyCode[] _modifiers;

    public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
    {
        MainKey = mainKey;
        _modifiers = mainKey == KeyCode.None ? [] : modifiers.Where(key => key != mainKey && key != KeyCode.None).Distinct().ToArray();
    }

    public KeyCode MainKey { get; }
    public IEnumerable<KeyCode> Modifiers => _modifiers ?? [];

    public static KeyboardShortcut Deserialize(string text)
    {
        // A key name that cannot be parsed throws here; BepInEx logs the error and returns an
        // empty shortcut instead.
        var keys = text.Split('+').Select(key => Enum.Parse<KeyCode>(key.Trim(), ignoreCase: true)).ToArray();
        return new KeyboardShortcut(keys[0], keys[1..]);
    }

    public override string ToString() => string.Join(" + ", Modifiers.Prepend(MainKey));
    public bool Equals(KeyboardShortcut other) => ToString() == other.ToString();
    public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);
    public override int GetHashCode() => ToString().GetHashCode();
}
