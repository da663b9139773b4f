using System;
using System.Collections.Generic;
using System.Linq;

namespace AskaConfigForge.Core
{
    /// <summary>
    /// Commits a set of staged values to one plugin's config file: write every value, save once,
    /// read the file back and make the rest of the application agree with it.
    ///
    /// A failure restores only what this call itself changed, and saves again when the save had
    /// already been reached. Nothing here depends on game state, so the sequence can be exercised
    /// without Il2Cpp by handing it any <see cref="IConfigStore"/>.
    /// </summary>
    public static class ConfigWrite
    {
        /// <summary>
        /// Whether a plugin's settings are reloaded from its file after a save. BepInEx's own
        /// settings, under "&lt;BepInEx&gt;", are saved without one.
        /// </summary>
        public static bool Reloads(string pluginGuid)
        {
            return pluginGuid != "<BepInEx>";
        }

        /// <summary>
        /// Writes the changes and returns the rows as they stand in memory afterwards, each
        /// status recomputed rather than assumed. Throws when the file could not be written; in
        /// that case everything this call changed, including one that had already reached the
        /// save, is back at what the file held.
        /// </summary>
        public static IReadOnlyList<StagedChange> Write(string pluginGuid, IConfigStore store,
                                                        IReadOnlyList<StagedChange> changes,
                                                        Action<string, Exception> logError,
                                                        Action<string, Exception> logWarning)
        {
            var original = changes.Select(change => store.GetSerializedValue(change.Row.Section,
                                                                             change.Row.Key))
                                  .ToList();
            var progress = 0;
            var diskChanged = false;
            try
            {
                foreach (var change in changes)
                {
                    progress++;
                    store.SetSerializedValue(change.Row.Section, change.Row.Key, change.Value);
                    var taken = store.GetSerializedValue(change.Row.Section, change.Row.Key);
                    if (taken != change.Value)
                    {
                        throw new InvalidOperationException(
                            $"{pluginGuid}: '{change.Row.Section}.{change.Row.Key}' did not take " +
                            $"the value '{change.Value}'.");
                    }
                }
                diskChanged = true;
                store.Save();
            }
            catch
            {
                for (var i = 0; i < progress; i++)
                    Restore(store, changes[i].Row, original[i], logError);
                if (diskChanged)
                {
                    TryLog(store.Save, $"Saving {pluginGuid} with its original values failed",
                           logError);
                }
                throw;
            }
            if (!Reloads(pluginGuid)) return ReadBack(pluginGuid, store, changes, logWarning);
            // A failed reload is already reported, so its read back stays quiet.
            if (!TryLog(store.Reload, $"Reloading {pluginGuid} after it was saved failed; " +
                                      "the saved settings stand", logWarning))
            {
                return ReadBack(pluginGuid, store, changes, (_, _) => { });
            }
            SaveAfterReload(pluginGuid, store, logError, logWarning);
            return ReadBack(pluginGuid, store, changes, logWarning);
        }

        /// <summary>
        /// Saves once more after a successful reload, which may have changed values as it read the
        /// file. A failed save is retried once before it is reported as an error.
        /// </summary>
        private static void SaveAfterReload(string pluginGuid, IConfigStore store,
                                            Action<string, Exception> logError,
                                            Action<string, Exception> logWarning)
        {
            if (TryLog(store.Save, $"Saving {pluginGuid} after its reload failed; " +
                                   "trying once more", logWarning)) return;
            TryLog(store.Save,
                   $"Saving {pluginGuid} after its reload failed twice. Its settings are set in " +
                   "the game, but its config file may be incomplete until it is saved again",
                   logError);
        }

        /// <summary>
        /// Reads every staged row back, so the window shows what the store now holds and a value
        /// the plugin adjusted is seen adjusted. Each row is read on its own; a row whose read
        /// fails is kept as written and the failures are reported together.
        /// </summary>
        private static IReadOnlyList<StagedChange> ReadBack(string pluginGuid, IConfigStore store,
                                                            IReadOnlyList<StagedChange> changes,
                                                            Action<string, Exception> logWarning)
        {
            var read = new List<StagedChange>();
            var failed = new List<string>();
            Exception firstFailure = null;
            foreach (var change in changes)
            {
                try
                {
                    read.Add(new StagedChange(change.Row,
                        store.GetSerializedValue(change.Row.Section, change.Row.Key)));
                }
                catch (Exception fault)
                {
                    if (firstFailure == null) firstFailure = fault;
                    failed.Add($"'{change.Row.Section}.{change.Row.Key}'");
                    read.Add(change);
                }
            }
            if (firstFailure != null)
            {
                logWarning($"Reading back {pluginGuid} {string.Join(", ", failed)} failed; " +
                           "kept as written", firstFailure);
            }
            return read;
        }

        /// <summary>
        /// Puts one row back at its original value when it differs; a failure is logged, not thrown.
        /// </summary>
        private static void Restore(IConfigStore store, SettingRow row, string original,
                                    Action<string, Exception> logError)
        {
            TryLog(delegate
            {
                if (store.GetSerializedValue(row.Section, row.Key) != original)
                    store.SetSerializedValue(row.Section, row.Key, original);
            }, $"Restoring {row.PluginGuid} '{row.Section}.{row.Key}' to '{original}' failed",
               logError);
        }

        /// <summary>
        /// Runs an action and logs its failure instead of throwing; tells whether it succeeded.
        /// </summary>
        private static bool TryLog(Action action, string failure, Action<string, Exception> log)
        {
            try
            {
                action();
                return true;
            }
            catch (Exception fault)
            {
                log(failure, fault);
                return false;
            }
        }
    }
}
