using Welviro.Ini;

namespace GpxTool.Settings;

/// <summary>
/// The keyboard map: which keys run which command, as described in <c>.keys.ini</c> beside the
/// settings. The file's <c>[keys]</c> section gives a command other keys (<c>file.save = Ctrl+S</c>)
/// or none (<c>file.save =</c>); what it leaves out keeps the keys it comes with. A command the
/// program does not have is refused with its line, since a misspelt one would otherwise be a key
/// that silently does nothing.
/// </summary>
public sealed class KeyBindings
{
    /// <summary>Every command a key can be given, with the keys it comes with.</summary>
    public static IReadOnlyDictionary<string, string> Commands { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["selection.delete"] = "Delete",
        ["selection.cut"] = "Ctrl+X",
        ["selection.copy"] = "Ctrl+C",
        ["selection.paste"] = "Ctrl+V",
        ["history.undo"] = "Ctrl+Z",
        ["history.redo"] = "Ctrl+Y",
        ["file.save"] = "Ctrl+S",
        ["file.rename"] = "F2",
        ["solo.leave"] = "Escape",
    };

    private readonly Dictionary<string, string> _keys;

    private KeyBindings(Dictionary<string, string> keys) => _keys = keys;

    /// <summary>Beside the settings file the program uses when it is told of none.</summary>
    public static string DefaultPath => Path.ChangeExtension(AppSettings.DefaultPath, ".keys.ini");

    /// <summary>The commands that have keys, with them.</summary>
    public IEnumerable<KeyValuePair<string, string>> Bound => _keys.Where(k => k.Value.Length > 0);

    /// <summary>Reads the map at <paramref name="path"/>, or the default one when null; no file leaves every command its own keys.</summary>
    public static KeyBindings Load(string? path)
    {
        var ini = IniFile.Read(path ?? DefaultPath);
        var keys = new Dictionary<string, string>(Commands, StringComparer.OrdinalIgnoreCase);
        foreach (var entry in ini.Entries("keys"))
        {
            if (!Commands.ContainsKey(entry.Key))
                throw ini.Refusal(entry, "a command (" + string.Join(", ", Commands.Keys) + ")");
            keys[entry.Key] = entry.Value;
        }
        return new KeyBindings(keys);
    }
}
