namespace AskaConfigForge.Core;

public static class VersionText
{
    // The "+build metadata" a host will not compare for us.
    public static string WithoutBuildMetadata(string? version)
    {
        int plus = version?.IndexOf('+') ?? -1;

        return plus < 0 ? version! : version![..plus];
    }
}
