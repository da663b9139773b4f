using System;
using System.Collections.Generic;
using System.Linq;

namespace AskaConfigForge.Core
{
    // What a changed setting needs before it takes effect.
    public enum ReloadNoteKind
    {
        Restart,
        WorldReload,
    }

    // One kind of follow-up a reload calls for, and how many changed settings need it.
    public sealed class ReloadNoteLine
    {
        internal ReloadNoteLine(ReloadNoteKind kind, int count) => (Kind, Count) = (kind, count);
        public ReloadNoteKind Kind { get; }
        public int Count { get; }
    }

    // A summary of a reload: files reloaded, settings changed, and the changed settings that need a
    // restart or a world reload.
    public sealed class ReloadNote
    {
        private ReloadNote(ReloadResult result)
        {
            ConfigFilesReloaded = result.ConfigFilesReloaded;
            SettingsChanged = result.Changed.Count;
            var lines = new List<ReloadNoteLine>();
            Add(lines, ReloadNoteKind.Restart, result.Changed.Count(setting => setting.Row.Timing == EffectTiming.Restart));
            Add(lines, ReloadNoteKind.WorldReload, result.Changed.Count(setting => setting.Row.Timing == EffectTiming.WorldReload));
            Lines = lines;
        }

        public static ReloadNote For(ReloadResult result) => new ReloadNote(result);
        public int ConfigFilesReloaded { get; }
        public int SettingsChanged { get; }
        public IReadOnlyList<ReloadNoteLine> Lines { get; }

        private static void Add(List<ReloadNoteLine> lines, ReloadNoteKind kind, int count)
        {
            if (count > 0) lines.Add(new ReloadNoteLine(kind, count));
        }
    }

    // Reloads every mod config file that may be reloaded and reports the settings whose value changed.
    public static class ConfigReload
    {
        public static ReloadResult Run(ModCatalog catalog, Func<string, IConfigStore> storeOf, Action<string, Exception> logWarning)
        {
            var reloaded = 0;
            var changed = new List<ReloadedSetting>();
            var failed = 0;

            var reads = new List<(CatalogFile File, IConfigStore Store, List<string> Before)>();
            foreach (var file in catalog.ConfigFiles().Where(file => ConfigWrite.Reloads(file.PluginGuid)))
            {
                Try(file, logWarning, ref failed, () =>
                {
                    var store = storeOf(file.Id);
                    if (store != null) reads.Add((file, store, file.Rows.Select(row => store.GetSerializedValue(row.Section, row.Key)).ToList()));
                });
            }

            // The old values of every file are read before any file is reloaded.
            foreach (var (file, store, before) in reads)
            {
                Try(file, logWarning, ref failed, () =>
                {
                    try
                    {
                        store.Reload();
                    }
                    finally
                    {
                        // Read back even when Reload threw part way through: what the store now holds is
                        // what is live.
                        var reread = file.Rows.Select((row, i) => new ReloadedSetting(row, before[i], store.GetSerializedValue(row.Section, row.Key))).Where(setting => setting.NewValue != setting.OldValue).ToList();
                        changed.AddRange(reread);
                    }

                    reloaded++;
                });
            }

            return new ReloadResult(reloaded, changed, failed);
        }

        private static void Try(CatalogFile file, Action<string, Exception> logWarning, ref int failed, Action action)
        {
            try
            {
                action();
            }
            catch (Exception error)
            {
                logWarning($"Reloading {file.PluginGuid}'s config file {file.Name} failed", error);
                failed++;
            }
        }
    }

    public sealed class ReloadResult
    {
        internal ReloadResult(int configFilesReloaded, IReadOnlyList<ReloadedSetting> changed, int configFilesFailed) => (ConfigFilesReloaded, Changed, ConfigFilesFailed) = (configFilesReloaded, changed, configFilesFailed);
        public int ConfigFilesReloaded { get; }

        public IReadOnlyList<ReloadedSetting> Changed { get; }

        // Files whose reading or reloading threw.
        public int ConfigFilesFailed { get; }
    }

    public sealed class ReloadedSetting
    {
        internal ReloadedSetting(SettingRow row, string oldValue, string newValue) => (Row, OldValue, NewValue) = (row, oldValue, newValue);
        public SettingRow Row { get; }
        public string OldValue { get; }
        public string NewValue { get; }
    }
}
