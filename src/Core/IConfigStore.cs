namespace AskaConfigForge.Core;

/// <summary>
/// A config file as the core writes it: serialized values by section and key, saved to disk and
/// reloaded from it.
/// </summary>
public interface IConfigStore
{
    /// <summary>The text the store holds now.</summary>
    string GetSerializedValue(string section, string key);

    /// <summary>Sets the text in memory; read it back to see whether it took.</summary>
    void SetSerializedValue(string section, string key, string value);

    void Save();

    /// <summary>Reads the file from disk again; may throw.</summary>
    void Reload();
}
