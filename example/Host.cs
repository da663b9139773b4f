using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using SandSailorStudio.Localization;
using SandSailorStudio.UI;
using SSSGame;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Example;

// Does BepInEx's and the game's part: sets the BepInEx folder, starts the game on its main menu, loads the
// plug-ins from the plugins folder, runs the frames, and plays a player's typed commands.
public static class Host
{
    public static string DefaultGameFolder =>
        typeof(Host).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "GameFolder").Value;

    public static void Start(string gameFolder, Language language = Language.english)
    {
        Paths.SetRoot(Path.Combine(gameFolder, "BepInEx"));
        GameSetup.Start(language);
        IL2CPPChainloader.Instance.Execute();
        HostLoop.RunFrames(2);
    }

    // Plays one command; returns false for quit. What a command prints goes to the console.
    public static bool Run(string line)
    {
        var words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return true;
        var rest = words.Length > 1 ? words[1].Trim() : "";
        switch (words[0])
        {
            case "quit": return false;
            case "open" when rest == "settings": GameSetup.OpenSettings(); break;
            case "enter" when rest == "world": GameSetup.EnterWorld(); break;
            case "leave" when rest == "world": GameSetup.LeaveWorld(); break;
            case "click": HostUI.Click(Pointed(rest)); break;
            case "rightclick": HostUI.RightClick(Pointed(rest)); break;
            case "doubleclick": HostUI.DoubleClick(Pointed(rest)); break;
            case "hover": HostUI.Hover(Pointed(rest)); break;
            case "type": HostUI.Type(rest); break;
            case "key": HostInput.Press(rest.Split('+').Select(k => Enum.Parse<KeyCode>(k.Trim(), true)).ToArray()); break;
            case "pad": Pad(rest); break;
            case "slide":
                var cut = rest.LastIndexOf(' ');
                var row = Target(rest[..cut]).transform;
                var content = row.GetComponentInParent<ScrollRect>()?.content;
                while (content != null && row.parent != null && row.parent != content) row = row.parent;
                var slider = row.GetComponentInChildren<Slider>() ?? throw new ArgumentException($"no slider at '{rest[..cut]}'");
                slider.value = float.Parse(rest[(cut + 1)..], System.Globalization.CultureInfo.InvariantCulture);
                break;
            case "frames": HostLoop.RunFrames(int.Parse(rest)); return true;
            case "screen": Console.Write(Screen()); return true;
            default: throw new ArgumentException($"unknown command '{line}'");
        }
        HostLoop.RunFrames(6);
        return true;
    }

    // The object a pointer command aims at: like a player, the host first turns the wheel over its scroll view
    // until it shows there.
    private static GameObject Pointed(string target)
    {
        var go = Target(target);
        if (go.GetComponentInParent<ScrollRect>() is not { viewport: { } view } scroll || go.transform is not RectTransform rect) return go;
        var (item, area) = (new Vector3[4], new Vector3[4]);
        rect.GetWorldCorners(item);
        view.GetWorldCorners(area);
        var shift = item[1].y > area[1].y ? item[1].y - area[1].y : item[0].y < area[0].y ? item[0].y - area[0].y : 0;
        if (shift == 0) return go;
        HostUI.Scroll(scroll.gameObject, shift / scroll.scrollSensitivity);
        HostLoop.RunFrames(1);
        return go;
    }

    private static void Pad(string what)
    {
        switch (what)
        {
            case "submit": HostUI.Submit(pad: true); break;
            case "back": HostUI.Cancel(pad: true); break;
            default: HostUI.Move(Enum.Parse<MoveDirection>(what, true), pad: true); break;
        }
    }

    private static IEnumerable<Menu> OpenMenus() => UnityEngine.Object.FindObjectsOfType<Menu>().Where(m => m.IsActive);

    private static IEnumerable<(GameObject Go, int Depth)> Shown(Transform t, int depth)
    {
        if (!t.gameObject.activeSelf) yield break;
        yield return (t.gameObject, depth);
        for (var i = 0; i < t.childCount; i++)
            foreach (var child in Shown(t.GetChild(i), depth + 1)) yield return child;
    }

    private static IEnumerable<(GameObject Go, int Depth)> Objects() => OpenMenus().SelectMany(m => Shown(m.transform, 0));

    private static string TextOf(GameObject go) => go.GetComponent<TMP_Text>() is { enabled: true } text && !string.IsNullOrEmpty(text.text) ? text.text : null;

    // A text as it reads, without its rich-text tags; a row's name matches without the marker after it.
    private static bool Reads(string text, string target)
    {
        var plain = text == null ? null : System.Text.RegularExpressions.Regex.Replace(text, "<[^>]*>", "").Trim();
        return plain == target || plain != null && plain.StartsWith(target + "  ");
    }

    // An object's name, the end of its path, or the text it (or a child) shows, in that order. "<a>/<b>" also
    // finds b near a: the first b under the nearest object holding both (e.g. "Villagers/Increase"). The open
    // menus are searched from the top one down, as a player's click lands on the menu on top.
    public static GameObject Target(string target) => OpenMenus().Reverse()
        .Select(m => Find(target, Shown(m.transform, 0).Select(o => o.Go).ToList())).FirstOrDefault(go => go != null)
        ?? throw new ArgumentException($"nothing on screen is '{target}'");

    private static GameObject Find(string target, List<GameObject> all)
    {
        var found = all.FirstOrDefault(go => go.name == target)
            ?? all.FirstOrDefault(go => PathOf(go).EndsWith("/" + target))
            ?? all.FirstOrDefault(go => Reads(TextOf(go), target))
            ?? all.FirstOrDefault(go => go.GetComponentsInChildren<TMP_Text>().Any(t => Reads(t.text, target)));
        var cut = target.IndexOf('/');
        if (found != null || cut < 0) return found;
        for (var near = Find(target[..cut], all)?.transform; near != null; near = near.parent)
            if (Find(target[(cut + 1)..], all.Where(go => go.transform.IsChildOf(near)).ToList()) is { } inside) return inside;
        return null;
    }

    private static string PathOf(GameObject go) => go.transform.parent == null ? go.name : PathOf(go.transform.parent.gameObject) + "/" + go.name;

    // What a player sees: each active object under the open menus that shows something, indented by depth.
    public static string Screen()
    {
        var screen = new StringBuilder();
        var selected = EventSystem.current?.currentSelectedGameObject;
        foreach (var (go, depth) in Objects())
        {
            var parts = new List<string>();
            if (go.GetComponent<TMP_InputField>() is { } field) parts.Add($"[{field.text}]{(field.isFocused ? " (editing)" : "")}");
            else if (TextOf(go) is { } text) parts.Add($"\"{text}\"");
            if (go.GetComponent<Toggle>() is { } toggle) parts.Add(toggle.isOn ? "[x]" : "[ ]");
            if (go.GetComponent<Slider>() is { } slider) parts.Add($"= {slider.value:0.###}");
            var selectable = go.GetComponent<Selectable>();
            if (selectable != null && !selectable.IsInteractable()) parts.Add("(disabled)");
            if (go.GetComponent<TabButton>() is { selected: true }) parts.Add("(open)");
            if (go == selected) parts.Add("[selected]");
            if (parts.Count == 0 && selectable == null && go.GetComponent<IPointerClickHandler>() == null && go.GetComponent<Menu>() == null) continue;
            screen.Append(' ', depth * 2).Append(go.name).Append(parts.Count > 0 ? " " + string.Join(" ", parts) : "").AppendLine();
        }
        return screen.ToString();
    }
}
