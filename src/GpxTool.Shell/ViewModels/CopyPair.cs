namespace GpxTool.Shell.ViewModels;

/// <summary>One track on its way from the old place to the new one, as shown for approval.</summary>
public sealed record CopyPair(string From, string To, bool InFolder);
