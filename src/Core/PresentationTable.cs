namespace AskaConfigForge.Core;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

// Presentation of a plugin's keys that a mod declares in a JSON table, read through the
// same tag catalog and the same Condition as attributes.
// Shape: { "schema": 1, "Section": { "Key": { tag: a boolean, number or string, or
// "requires": a condition string, or a one-operator object (all / any / not) } } }.
// Sections and keys that cannot be read are reported in Problems and dropped.
public sealed class PresentationTable
{
    private const string SchemaField = "schema";
    private const int Schema = 1;

    private readonly Dictionary<(string Section, string Key), IReadOnlyList<TableDeclaration>> _settings;

    private PresentationTable(
        Dictionary<(string Section, string Key), IReadOnlyList<TableDeclaration>> settings,
        IReadOnlyList<string> problems)
    {
        _settings = settings;
        Problems = problems;
    }

    public IReadOnlyList<string> Problems { get; }

    // Throws when the document is not JSON, not an object, or its schema is not this one.
    // The schema is asserted, not defaulted: a missing one is as broken as a wrong one.
    public static PresentationTable Parse(string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        JsonElement root = document.RootElement;
        if (root.ValueKind is not JsonValueKind.Object)
            throw new JsonException("The table is not a JSON object.");

        if (!root.TryGetProperty(SchemaField, out JsonElement schema) ||
            schema.ValueKind is not JsonValueKind.Number ||
            !schema.TryGetInt32(out int schemaValue) ||
            schemaValue != Schema)
            throw new JsonException($"The table's \"{SchemaField}\" is not {Schema}.");

        var settings = new Dictionary<(string, string), IReadOnlyList<TableDeclaration>>();
        var problems = new List<string>();
        foreach (JsonProperty section in root.EnumerateObject().Where((JsonProperty property) => property.Name is not SchemaField))
        {
            if (section.Value.ValueKind is not JsonValueKind.Object)
            {
                problems.Add($"[{section.Name}] is not an object of settings; it is dropped.");
                continue;
            }

            foreach (JsonProperty key in section.Value.EnumerateObject())
            {
                if (key.Value.ValueKind is not JsonValueKind.Object)
                    problems.Add($"[{section.Name}]{key.Name} is not an object of keys; it is dropped.");
                else
                    settings[(section.Name, key.Name)] =
                        key.Value.EnumerateObject().Select(Declaration).ToList();
            }
        }

        return new PresentationTable(settings, problems);
    }

    internal IReadOnlyList<TableDeclaration> Of(string section, string key) =>
        _settings.TryGetValue((section, key), out IReadOnlyList<TableDeclaration> declaration) ? declaration : None;

    private static readonly IReadOnlyList<TableDeclaration> None = Array.Empty<TableDeclaration>();

    // A scalar's only meaning is its wording: a number keeps its raw text.
    private static TableDeclaration Declaration(JsonProperty property)
    {
        string key = property.Name.ToLowerInvariant();
        if (ConfigTagValues.ConditionKeys.TryGetValue(key, out string descriptor))
        {
            (Condition? condition, string? problem) = ConditionOf(property.Value);
            return new TableDeclaration(key, null, condition,
                condition is null ? $"{descriptor}: {problem}; it is ignored." : null);
        }

        switch (property.Value.ValueKind)
        {
            case JsonValueKind.True:
            case JsonValueKind.False:
                return new TableDeclaration(key, property.Value.ValueKind is JsonValueKind.True ? "true" : "false", null, null);
            case JsonValueKind.Number:
                return new TableDeclaration(key, property.Value.GetRawText(), null, null);
            case JsonValueKind.String:
                return new TableDeclaration(key, property.Value.GetString(), null, null);
            default:
                return new TableDeclaration(key, null, null,
                    $"{key}={property.Value.GetRawText()} is not a boolean, number or string; it is ignored.");
        }
    }

    // A condition is a string, or exactly one of the three operators: all / any (an array
    // of one or more conditions), not (a single condition, no array).
    // An empty array is told, not taken as meaning anything.
    private static (Condition? Condition, string? Problem) ConditionOf(JsonElement value)
    {
        if (value.ValueKind is JsonValueKind.String)
        {
            Condition? condition = Condition.Parse(value.GetString());
            return condition is null
                ? (null, $"'{value.GetString()}' is not a condition such as [Section]Key=value")
                : (condition, null);
        }

        var members = value.ValueKind is JsonValueKind.Object ? value.EnumerateObject().ToList() : null;
        if (members is null || members.Count != 1)
            return (null, $"{value.GetRawText()} is not a condition, nor one object with all, any or not");

        JsonProperty member = members[0];
        string operatorName = member.Name.ToLowerInvariant();
        if (operatorName == "not")
        {
            if (member.Value.ValueKind is JsonValueKind.Array)
                return (null, "'not' takes one condition, not an array");

            (Condition? condition, string? problem) = ConditionOf(member.Value);
            return condition is null ? (null, problem) : (Condition.Not(condition), null);
        }

        if (operatorName is not ("all" or "any"))
            return (null, $"'{member.Name}' is not all, any or not");

        if (member.Value.ValueKind is not JsonValueKind.Array || member.Value.GetArrayLength() == 0)
            return (null, $"'{operatorName}' takes an array of one or more conditions");

        var conditions = new List<Condition>();
        foreach (JsonElement operand in member.Value.EnumerateArray())
        {
            (Condition? condition, string? problem) = ConditionOf(operand);
            if (condition is null)
                return (null, problem);
            conditions.Add(condition);
        }

        return (operatorName == "all" ? Condition.All(conditions) : Condition.Any(conditions), null);
    }
}

// One tag's declaration: Text (the tag's value as text) or Condition is set, or Problem
// says why the tag declares nothing.
internal sealed class TableDeclaration
{
    internal TableDeclaration(string key, string? text, Condition? condition, string? problem)
    {
        Key = key;
        Text = text;
        Condition = condition;
        Problem = problem;
    }

    internal string Key { get; }
    internal string? Text { get; }
    internal Condition? Condition { get; }
    internal string? Problem { get; }
}
