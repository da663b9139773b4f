namespace AskaConfigForge.Core;

using System.Text.RegularExpressions;

// When a change to a setting takes effect. First match wins: a declared timing; then the
// description's words for a restart, then for a world reload; then a setting-changed
// handler (at once); then a value copied at startup (restart); then a type that probably
// applies at once.
internal static class TimingInference
{
    private static Regex Words(params string[] words)
    {
        string alternation = string.Join("|", System.Array.ConvertAll(words, (string word) => Regex.Escape(word).Replace("\\ ", "\\s+")));
        return new Regex($@"\b(?:{alternation})\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    private static readonly Regex RestartWords = Words("restart", "relaunch", "next launch", "startup", "start-up", "game load");
    private static readonly Regex WorldLoadWords = Words("world load", "load the world", "reload the world", "world reload");

    // BepInEx's own keys: the console's LogLevels probably applies at once, the rest at restart.
    internal static (EffectTiming Timing, TimingStep Step) OfBepInEx(ConfigEntrySnapshot entry) =>
        entry.Section == "Logging.Console" && entry.Key == "LogLevels"
            ? (EffectTiming.ProbablyAtOnce, TimingStep.BepInEx)
            : (EffectTiming.Restart, TimingStep.BepInEx);

    internal static (EffectTiming Timing, TimingStep Step) Infer(ConfigEntrySnapshot entry, EntryPresentation presentation)
    {
        if (presentation.DeclaredTiming is { } declared)
            return (declared, TimingStep.Declared);

        string description = presentation.Description ?? "";
        if (RestartWords.IsMatch(description))
            return (EffectTiming.Restart, TimingStep.Description);
        if (WorldLoadWords.IsMatch(description))
            return (EffectTiming.WorldReload, TimingStep.Description);

        if (entry.HasSettingChangedHandler)
            return (EffectTiming.AtOnce, TimingStep.Handler);

        if (entry.CopiedAndDropped)
            return (EffectTiming.Restart, TimingStep.CopiedAndDropped);

        return IsCountedType(entry) ? (EffectTiming.ProbablyAtOnce, TimingStep.Type) : (EffectTiming.Unknown, TimingStep.None);
    }

    // Enums, key codes and single-precision numbers.
    private static bool IsCountedType(ConfigEntrySnapshot entry)
    {
        ValueKind kind = entry.TypeKind ?? entry.Kind;
        return kind switch
        {
            ValueKind.Enum or ValueKind.KeyCode => true,
            ValueKind.Number => entry.NumberType == NumberType.Single,
            _ => false,
        };
    }
}
