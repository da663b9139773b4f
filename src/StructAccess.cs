using System.Collections.Generic;
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using AskaConfigForge.Core;

namespace AskaConfigForge;

/// <summary>
/// Vector, quaternion and colour setting values, split into their parts and composed from them again.
/// </summary>
internal static class StructAccess
{
    private static readonly Dictionary<string, int> Counts = new()
    {
        ["UnityEngine.Vector2"] = 2,
        ["UnityEngine.Vector3"] = 3,
        ["UnityEngine.Vector4"] = 4,
        ["UnityEngine.Quaternion"] = 4,
    };

    private static readonly string[] FieldNames = { "x", "y", "z", "w" };

    internal static bool Is(Type type) => type.FullName != null && Counts.ContainsKey(type.FullName);

    /// <summary>
    /// The float fields of one of the four built-in maths structs.
    /// </summary>
    internal static StructFact For(Type type)
    {
        var count = Counts[type.FullName];
        var fields = FieldNames.Take(count)
            .Select(name => type.GetField(name, BindingFlags.Public | BindingFlags.Instance))
            .ToArray();
        if (fields.Any(field => field == null || field.FieldType != typeof(float)))
        {
            return null;
        }

        return new StructFact
        {
            Count = count,
            Compose = parts => Compose(type, fields, parts),
            Split = text => Split(type, fields, text),
        };
    }

    /// <summary>
    /// <see cref="UnityEngine.Color"/> and <see cref="UnityEngine.Color32"/>, split into their four channels.
    /// </summary>
    internal static StructFact ForColor(Type type)
    {
        var fields = FieldNames
            .Select(name => type.GetField(name == "x" ? "r" : name == "y" ? "g" : name == "z" ? "b" : "a",
                BindingFlags.Public | BindingFlags.Instance))
            .ToArray();
        var bytes = type.FullName == "UnityEngine.Color32";
        if (fields.Any(field => field == null || field.FieldType != (bytes ? typeof(byte) : typeof(float))))
        {
            return null;
        }

        return new StructFact
        {
            Count = 4,
            Compose = parts => ComposeColor(type, fields, bytes, parts),
            Split = text => SplitColor(type, fields, bytes, text),
        };
    }

    /// <summary>
    /// Composes a colour's channels, which are given as 0 to 255 whether they are floats 0 to 1 or bytes. The
    /// result must read back as itself, channel for channel.
    /// </summary>
    private static string ComposeColor(Type type, FieldInfo[] fields, bool bytes,
        IReadOnlyList<float> parts)
    {
        if (parts.Count != fields.Length)
        {
            return null;
        }

        var value = Activator.CreateInstance(type);
        for (var i = 0; i < fields.Length; i++)
        {
            fields[i].SetValue(value, bytes ? (object)(byte)parts[i] : parts[i] / 255f);
        }

        var text = TomlTypeConverter.ConvertToString(value, type);
        var stable = ModDiscovery.RoundTrip(type, text, out var read) == text;
        var channels = stable ? Channels(fields, bytes, read) : null;
        for (var i = 0; stable && i < fields.Length; i++)
        {
            stable = channels[i] == parts[i];
        }

        return stable ? text : null;
    }

    /// <summary>
    /// A colour's channels, 0 to 255.
    /// </summary>
    private static IReadOnlyList<float> SplitColor(Type type, FieldInfo[] fields, bool bytes, string text)
    {
        return Channels(fields, bytes, TomlTypeConverter.ConvertToValue(text, type));
    }

    private static IReadOnlyList<float> Channels(FieldInfo[] fields, bool bytes, object color)
    {
        return fields.Select(field =>
                bytes ? (byte)field.GetValue(color) : ChannelByte((float)field.GetValue(color)))
            .ToArray();
    }

    /// <summary>
    /// A float channel scaled to 0 to 255, or NaN for a channel outside 0 to 1.
    /// </summary>
    private static float ChannelByte(float channel) =>
        channel >= 0f && channel <= 1f ? MathF.Round(channel * 255f) : float.NaN;

    private static string Compose(Type type, FieldInfo[] fields, IReadOnlyList<float> parts)
    {
        if (parts.Count != fields.Length)
        {
            return null;
        }

        var value = Activator.CreateInstance(type);
        for (var i = 0; i < fields.Length; i++)
        {
            fields[i].SetValue(value, parts[i]);
        }

        var text = TomlTypeConverter.ConvertToString(value, type);

        // The text has to read back as itself, part for part, rather than normalising into something else.
        var stable = ModDiscovery.RoundTrip(type, text, out var read) == text;
        for (var i = 0; stable && i < fields.Length; i++)
        {
            stable = (float)fields[i].GetValue(read) == parts[i];
        }

        return stable ? text : null;
    }

    private static IReadOnlyList<float> Split(Type type, FieldInfo[] fields, string text)
    {
        var value = TomlTypeConverter.ConvertToValue(text, type);
        return fields.Select(field => (float)field.GetValue(value)).ToArray();
    }
}
