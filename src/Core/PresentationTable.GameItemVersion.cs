/*
 * Loads one JSON table of tags and conditions and answers lookups by section and key. Parse checks
 * the root and the schema, then walks each section object and each key object, turning every
 * property into a TableDeclaration. A "*" key under a section keeps only gameitem declarations. A
 * malformed section or key becomes a Problems line and is skipped, while a bad single tag becomes
 * a declaration that carries its own problem text. Of puts a section's wildcard declarations ahead
 * of the key's own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace AskaConfigForge.Core;

/// <summary>
/// A presentation table read from JSON: tags declared per section and key, beside a schema number.
/// </summary>
public sealed class PresentationTable
{
    private const string SchemaField = "schema";
    private const int Schema = 1;
    private const string Wildcard = "*";
    private const string WildcardKey = "gameitem";

    /// <summary>
    /// Keyed by the section and key names exactly as the JSON spells them, so lookups are
    /// case-sensitive; a section's wildcard sits under the key "*".
    /// </summary>
    private readonly Dictionary<(string Section, string Key), IReadOnlyList<TableDeclaration>> _settings;

    private PresentationTable(Dictionary<(string, string), IReadOnlyList<TableDeclaration>> settings, IReadOnlyList<string> problems)
    {
        _settings = settings;
        Problems = problems;
    }

    /// <summary>
    /// The table's shape problems, in file order.
    /// </summary>
    public IReadOnlyList<string> Problems { get; }

    /// <summary>
    /// Parses the table's text. A text that is not a JSON object or has the wrong schema throws; a malformed
    /// section or key is reported through <see cref="Problems"/> and dropped.
    /// </summary>
    public static PresentationTable Parse(string json)
    {
        // Text that is not valid JSON throws JsonException here, before any of the checks below.
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;

        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new JsonException("The table is not a JSON object.");
        }

        // A missing field, a string such as "1", or any number other than 1 throws, so no part of
        // a table with the wrong schema is used.
        if (!root.TryGetProperty(SchemaField, out var schema)
            || schema.ValueKind != JsonValueKind.Number
            || !schema.TryGetInt32(out var parsed)
            || parsed != Schema)
        {
            throw new JsonException($"The table's \"{SchemaField}\" is not {Schema}.");
        }

        var settings = new Dictionary<(string, string), IReadOnlyList<TableDeclaration>>();
        var problems = new List<string>();

        // Every top-level property except the schema is treated as a section.
        foreach (var section in root.EnumerateObject().Where(property => property.Name != SchemaField))
        {
            if (section.Value.ValueKind != JsonValueKind.Object)
            {
                problems.Add($"[{section.Name}] is not an object of settings; it is dropped.");
                continue;
            }

            foreach (var key in section.Value.EnumerateObject())
            {
                if (key.Value.ValueKind != JsonValueKind.Object)
                {
                    problems.Add($"[{section.Name}]{key.Name} is not an object of keys; it is dropped.");
                    continue;
                }

                if (key.Name == Wildcard)
                {
                    // Indexer assignment means that a later duplicate of the same key in a section
                    // replaces the earlier one instead of throwing; the same holds on the next
                    // line.
                    settings[(section.Name, Wildcard)] = WildcardDeclarations(section.Name, key.Value, problems);
                    continue;
                }

                // Every property becomes a declaration, including invalid ones, which carry a
                // Problem rather than being reported in Problems.
                settings[(section.Name, key.Name)] = key.Value.EnumerateObject().Select(Declaration).ToList();
            }
        }

        return new PresentationTable(settings, problems);
    }

    /// <summary>
    /// Everything declared for this key: the <c>*</c> beneath its section first, the key's own declarations after.
    /// </summary>
    internal IReadOnlyList<TableDeclaration> Of(string section, string key)
    {
        _settings.TryGetValue((section, Wildcard), out var own);
        _settings.TryGetValue((section, key), out var tags);

        // With no wildcard, this returns the key's list or the shared empty None. With both, it
        // returns a new merged list; for example, wildcard [gameitem] and own [min, max] give
        // [gameitem, min, max]. With only a wildcard, it returns the stored list itself.
        if (own == null) { return tags ?? None; }

        if (tags != null)
        {
            return own.Concat(tags).ToList();
        }

        return own;
    }

    private static readonly IReadOnlyList<TableDeclaration> None = [];

    /// <summary>
    /// The declarations under a section's <c>*</c>: only gameitem is kept, any other tag is reported and dropped.
    /// </summary>
    private static List<TableDeclaration> WildcardDeclarations(string section, JsonElement keys, List<string> problems)
    {
        var declarations = new List<TableDeclaration>();

        foreach (var declaration in keys.EnumerateObject())
        {
            // Compared lower-cased, so "GameItem" also passes; Declaration lower-cases the stored
            // key as well.
            if (declaration.Name.ToLowerInvariant() == WildcardKey)
            {
                declarations.Add(Declaration(declaration));
                continue;
            }

            problems.Add($"[{section}]{Wildcard} may hold only {WildcardKey}, not {declaration.Name}; it is dropped.");
        }

        return declarations;
    }

    private static TableDeclaration Declaration(JsonProperty property)
    {
        // Because of this, every TableDeclaration Key is lower-case, whatever the JSON's spelling.
        var tag = property.Name.ToLowerInvariant();

        // Tags found in ConfigTagValues.ConditionKeys take a condition instead of a plain value;
        // the mapped name begins the problem text.
        if (ConfigTagValues.ConditionKeys.TryGetValue(tag, out var name))
        {
            var (condition, reached) = ConditionOf(property.Value);

            return condition == null
                ? new TableDeclaration(tag, null, null, $"{name}: {reached}; it is ignored.")
                : new TableDeclaration(tag, null, condition, null);
        }

        // Booleans are stored as "true" or "false", numbers as their raw JSON text (1.50 stays
        // "1.50") and strings unescaped. Null, arrays and objects become problems.
        return property.Value.ValueKind switch
        {
            JsonValueKind.True or JsonValueKind.False => new TableDeclaration(tag, property.Value.ValueKind == JsonValueKind.True ? "true" : "false", null, null),
            JsonValueKind.Number => new TableDeclaration(tag, property.Value.GetRawText(), null, null),
            JsonValueKind.String => new TableDeclaration(tag, property.Value.GetString(), null, null),
            _ => new TableDeclaration(tag, null, null, $"{tag}={property.Value.GetRawText()} is not a boolean, number or string; it is ignored."),
        };
    }

    /// <summary>
    /// A condition's value: a string in the condition grammar, or one object holding <c>all</c> or <c>any</c> over an
    /// array of conditions, or <c>not</c> over one condition.
    /// </summary>
    private static (Condition Condition, string Problem) ConditionOf(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.String)
        {
            var state = Condition.Parse(value.GetString());
            // A null result from Condition.Parse is taken to mean that the text did not parse.
            return state == null
                ? (null, $"'{value.GetString()}' is not a condition such as [Section]Key=value")
                : (state, null);
        }

        // Arrays, numbers, booleans and null give no form and are rejected here, together with
        // objects that have zero keys or several.
        var form = value.ValueKind == JsonValueKind.Object ? value.EnumerateObject().ToList() : null;
        if (form == null || form.Count != 1)
        {
            // One compound form per object: more than one key would leave which operator applied an answer the object alone couldn't give.
            return (null, $"{value.GetRawText()} is not a condition, nor one object with all, any or not");
        }

        var operatorProperty = form[0];
        // Operator names are matched case-insensitively; the error on an unknown one quotes its
        // original spelling.
        var operatorName = operatorProperty.Name.ToLowerInvariant();
        var operand = operatorProperty.Value;

        if (operatorName == "not")
        {
            if (operand.ValueKind == JsonValueKind.Array)
            {
                // Without this check an array would reach the recursive call below and be rejected
                // with the generic message instead.
                return (null, "'not' takes one condition, not an array");
            }

            var (inner, innerReached) = ConditionOf(operand);
            return inner == null ? (null, innerReached) : (Condition.Not(inner), null);
        }

        if (operatorName != "all" && operatorName != "any")
        {
            return (null, $"'{operatorProperty.Name}' is not all, any or not");
        }

        if (operand.ValueKind != JsonValueKind.Array || operand.GetArrayLength() == 0)
        {
            return (null, $"'{operatorName}' takes an array of one or more conditions");
        }

        var operands = new List<Condition>();
        // Stops at the first bad element and returns that element's message for the whole
        // operator; in {"any":[5]}, for instance, the 5 fails the non-object check and its message
        // is returned.
        foreach (var operand1 in operand.EnumerateArray())
        {
            var (child, childReached) = ConditionOf(operand1);
            if (child == null) { return (null, childReached); }

            operands.Add(child);
        }

        return (operatorName == "all" ? Condition.All(operands) : Condition.Any(operands), null);
    }
}

/// <summary>
/// One declaration: its tag, and its text, its condition, or why neither came out.
/// </summary>
internal sealed class TableDeclaration
{
    /// <summary>
    /// Declaration always leaves exactly one of text, condition and problem non-null, since
    /// GetString never returns null for a string element.
    /// </summary>
    internal TableDeclaration(string key, string text, Condition condition, string problem)
    {
        Key = key;
        Text = text;
        Condition = condition;
        Problem = problem;
    }

    internal string Key { get; }

    /// <summary>
    /// The tag's text when it has one. Boolean values are stored as "true"/"false".
    /// </summary>
    internal string Text { get; }

    /// <summary>
    /// The parsed condition of a condition tag.
    /// </summary>
    internal Condition Condition { get; }

    /// <summary>
    /// Why the declaration is ignored, when it carries neither text nor condition.
    /// </summary>
    internal string Problem { get; }
}
