using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using GpxTool.Providers.Strings;

namespace GpxTool.Shell.ViewModels;

/// <summary>The Console's lines, and the commands on them.</summary>
public sealed class ConsoleRecord : IDisposable
{
    private readonly IStrings _strings;
    private readonly Action<string> _copy;
    private readonly StreamWriter? _file;

    /// <summary>The view binds to this and follows it.</summary>
    public ObservableCollection<string> Lines { get; } = new();

    /// <summary>The lines picked in the view.</summary>
    public IReadOnlyList<string> Picked
    {
        get;
        set
        {
            field = value;
            // Each new pick re-decides whether copy is refused.
            Refresh();
        }
    } = [];

    /// <summary>
    /// The verbs, each switched on when there is something for it to act on.
    /// </summary>
    /// <remarks>
    /// A refused command is dimmed and names its reason, instead of going silent, because nothing
    /// happens where the person has learned to expect something to.
    /// </remarks>
    public CommandItem[] Commands { get; }

    /// <param name="file">
    /// Also appended to, each line flushed as it is written, so a crash leaves it behind.
    /// </param>
    public ConsoleRecord(IStrings strings, Action<string> copy, string? file = null)
    {
        _strings = strings;
        _copy = copy;
        _file = Open(file);

        Commands =
        [
            new() { Id = "console.copy", Header = strings["Command.ConsoleCopy"], Run = () => Copy(Picked) },
            new() { Id = "console.copyAll", Header = strings["Command.ConsoleCopyAll"], Run = () => Copy(Lines) },
            new() { Id = "console.clear", Header = strings["Command.ConsoleClear"], Run = Lines.Clear, StartsGroup = true },
        ];

        // Refresh reads Commands by index, so it must run after the array is built. It starts
        // copy, copy-all and clear refused, since nothing is picked or logged yet.
        Refresh();
    }

    /// <summary>Uses the file if it can be opened. A profile that cannot write must not stop the console.</summary>
    private static StreamWriter? Open(string? file)
    {
        if (file == null)
        {
            return null;
        }

        try
        {
            // FileShare.ReadWrite lets another program open the file while the console holds it,
            // and Append creates the file when it is missing.
            return new(new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <inheritdoc cref="ShellViewModel.Log"/>
    public void Log(string line)
    {
        // Local time to the second, then two spaces before the text, as in "14:03:07  Saved".
        var timed = $"{DateTime.Now:HH:mm:ss}  {line}";
        Lines.Add(timed);
        _file?.WriteLine(timed);
        Refresh();
    }

    public void Dispose() => _file?.Dispose();

    public void Refresh()
    {
        // These indexes follow the order of Commands built in the constructor; reordering that
        // array means changing them here.
        Commands[0].Refusal = Picked.Count == 0 ? _strings["Refusal.NoLinePicked"] : null;
        Commands[1].Refusal = Commands[2].Refusal = Lines.Count == 0 ? _strings["Refusal.ConsoleEmpty"] : null;
    }

    private void Copy(IEnumerable<string> lines) => _copy(string.Join(Environment.NewLine, lines));
}
