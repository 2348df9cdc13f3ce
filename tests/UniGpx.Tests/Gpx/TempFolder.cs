namespace GpxTool.Tests.Gpx;

/// <summary>A folder of its own for each test, gone after it.</summary>
public abstract class TempFolder : IDisposable
{
    protected readonly string Folder = Directory.CreateTempSubdirectory("unigpx-gpx-").FullName;

    protected string At(string name) => Path.Combine(Folder, name);

    public void Dispose() => Directory.Delete(Folder, recursive: true);
}
