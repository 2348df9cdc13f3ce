using System.Collections.Generic;

namespace GpxTool.Shell.ViewModels
{
    // The tracks a tool works on, whether they come from the selection, and the label naming them.
    public sealed record ToolSubject(IReadOnlyList<OpenTrack> Tracks, bool OfSelection, string Label);
}
