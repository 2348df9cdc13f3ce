namespace GpxTool.Shell.ViewModels;

/// <summary>
/// How a flow asks the user something without holding the question bar: the question and its
/// answers, each with what it runs. A null question withdraws whatever is asked, for a flow that
/// has moved on from it. The composition hands <see cref="Questions.Ask"/> in.
/// </summary>
public delegate void AskChannel(string? question, params (string Caption, Action Run)[] answers);
