namespace AskaConfigForge.Core;

using System;
using System.Collections.Generic;

// A plain copy of a config entry. Kind says how the setting is edited; TypeKind, when set,
// is the kind its declared type has. AllowedValues is set when the entry declared a finite
// set of values or is an enum. NumberType is a number's own declared type, and RangeMin /
// RangeMax are its declared bounds, when there are any. Flags and FlagZeroName describe a
// declared flags enum; Struct describes a structure the mod keeps in several config values.
public sealed record ConfigEntrySnapshot
{
    public string Section { get; init; } = "";
    public string Key { get; init; } = "";
    public string Value { get; init; } = "";
    public string Description { get; init; } = "";
    public IReadOnlyList<object> Tags { get; init; } = Array.Empty<object>();
    public ValueKind Kind { get; init; } = ValueKind.Unknown;
    public ValueKind? TypeKind { get; init; }
    public string DefaultValue { get; init; } = "";
    public bool DefaultTakes { get; init; } = true;
    public IReadOnlyList<string> AllowedValues { get; init; } = Array.Empty<string>();
    public bool HasSettingChangedHandler { get; init; }
    public bool CopiedAndDropped { get; init; }
    public NumberType NumberType { get; init; } = NumberType.None;
    public string? RangeMin { get; init; }
    public string? RangeMax { get; init; }
    public IReadOnlyList<FlagFact> Flags { get; init; } = Array.Empty<FlagFact>();
    public string? FlagZeroName { get; init; }
    public StructFact? Struct { get; init; }
}

// Several config values a plugin keeps as one structure it composes and splits itself.
// Compose turns the values, in order, into the carrier string; Split is its inverse.
public sealed class StructFact
{
    public int Count { get; init; }
    public Func<IReadOnlyList<float>, string>? Compose { get; init; }
    public Func<string, IReadOnlyList<float>>? Split { get; init; }
}
