/*
 * Starts the host on the given folder and language, or the default folder and English, then runs
 * each console line as a command until input ends or quit.
 */
using Example;
using SandSailorStudio.Localization;

// dotnet run --project example -- [game folder] [language]
var folder = args.Length > 0 ? args[0] : Host.DefaultGameFolder;
var language = args.Length > 1 ? Enum.Parse<Language>(args[1], true) : Language.english;
Host.Start(folder, language);
Console.WriteLine("Ready. Commands: open settings, enter/leave world, click/rightclick/doubleclick/hover <target>, type <text>, key <Key>[+<Key>...], pad <left|right|up|down|submit|back>, slide <target> <value>, frames <n>, screen, quit.");
string line;
while ((line = Console.ReadLine()) != null)
{
    try
    {
        if (!Host.Run(line)) break;
    }
    catch (ArgumentException e)
    {
        // Prints the message and goes on reading commands.
        Console.WriteLine(e.Message);
    }
}
