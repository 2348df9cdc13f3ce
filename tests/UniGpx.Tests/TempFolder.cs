namespace GpxTool.Tests;

/// <summary>A folder of its own for each test, gone after it.</summary>
public abstract class TempFolder : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets a fresh, uniquely named folder.
    /// </summary>
    protected readonly string Folder = Directory.CreateTempSubdirectory("unigpx-").FullName;

    protected string At(string name) => Path.Combine(Folder, name);

    /// <summary>Writes a file under the folder, making the folders it goes in.</summary>
    protected string Write(string relative, string text)
    {
        var path = At(relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Recursive, so whatever a test wrote goes too.
    /// </summary>
    public void Dispose() => Directory.Delete(Folder, recursive: true);
}
