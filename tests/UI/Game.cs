using BepInEx;
using BepInEx.Unity.IL2CPP;
using Example;
using SandSailorStudio.UI;
using SSSGame.UI;
using Xunit;

namespace AskaConfigForge.Tests.UI;

// The game as a player has it: the example host started once, on a game folder in a temporary directory holding
// the plug-in and the sample mods as the build installs them, and played by the host's commands.
internal static class Game
{
    private static string _folder;
    private static Dictionary<string, PluginInfo> _plugins;

    // What the start printed: the plug-ins loading.
    public static string LoadLog { get; private set; }

    public static string Config(string file) => File.ReadAllText(Path.Combine(_folder, "BepInEx", "config", file));

    // The game on its main menu with no menu open; the first call starts it and loads the plug-ins.
    public static void Start()
    {
        var output = Capture(() =>
        {
            if (_folder == null)
            {
                _folder = Directory.CreateTempSubdirectory("configforge-game-").FullName;
                var plugins = Path.Combine(Host.DefaultGameFolder, "BepInEx", "plugins");
                foreach (var dll in Directory.GetFiles(plugins, "*.dll", SearchOption.AllDirectories))
                {
                    var to = Path.Combine(_folder, "BepInEx", "plugins", Path.GetRelativePath(plugins, dll));
                    Directory.CreateDirectory(Path.GetDirectoryName(to));
                    File.Copy(dll, to);
                }
                Host.Start(_folder);
                _plugins = new(IL2CPPChainloader.Instance.Plugins);
                return;
            }
            Paths.SetRoot(Path.Combine(_folder, "BepInEx"));
            IL2CPPChainloader.Instance.Plugins.Clear();
            foreach (var (guid, info) in _plugins) IL2CPPChainloader.Instance.Plugins[guid] = info;
            SSSGame.GameSetup.LeaveWorld();
            // Whatever an earlier test left open is closed the way a player closes it, discarding staged changes.
            for (var i = 0; i < 20 && MenuManager.Instance.Top != null; i++)
                Host.Run(MenuManager.Instance.Top.TryCast<ConfirmActionMenu>() != null ? "click Discard" : "key Escape");
        });
        Assert.Null(MenuManager.Instance.Top);
        LoadLog ??= output;
    }

    // Plays the commands and returns what they printed: the log lines and every screen asked for.
    public static string Play(params string[] commands) => Capture(() =>
    {
        foreach (var command in commands) Host.Run(command);
    });

    private static string Capture(Action act)
    {
        var was = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            act();
        }
        finally
        {
            Console.SetOut(was);
        }
        return output.ToString();
    }
}
