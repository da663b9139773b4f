/*
 * Immutable record of one config entry's displayable facts (section, key, value text, default,
 * allowed values, numeric range, flags and struct parts), plus StructFact, which pairs a component
 * count with functions that join floats into one value string and split such a string back into
 * floats.
 */
using System;
using System.Collections.Generic;

namespace AskaConfigForge.Core;

public sealed record ConfigEntrySnapshot
{
    public string Section { get; init; }
    public string Key { get; init; }
    public string Value { get; init; }
    public string Description { get; init; }
    public IReadOnlyList<object> Tags { get; init; }
    public ValueKind Kind { get; init; }
    public ValueKind? TypeKind { get; init; }
    public string DefaultValue { get; init; }
    /// <summary>
    /// The only member with an initializer: it is true unless an initializer sets it otherwise.
    /// </summary>
    public bool DefaultTakes { get; init; } = true;
    public IReadOnlyList<string> AllowedValues { get; init; }
    public bool HasSettingChangedHandler { get; init; }
    public bool CopiedAndDropped { get; init; }
    public NumberType NumberType { get; init; }
    public string RangeMin { get; init; }
    public string RangeMax { get; init; }
    public IReadOnlyList<FlagFact> Flags { get; init; }
    public string FlagZeroName { get; init; }
    public StructFact Struct { get; init; }
}

public sealed class StructFact
{
    public int Count { get; init; }
    public Func<IReadOnlyList<float>, string> Compose { get; init; }
    public Func<string, IReadOnlyList<float>> Split { get; init; }
}
