namespace GpxTool.Shell.ViewModels;

/// <summary>
/// A question the shell holds for the user - "Fill N skipped samples?" - asked by an action (map menu,
/// fill) and answered on the log's widget, with the log's line verbs. At most one is
/// open: a new ask withdraws the last - because its subject may no longer be as the user saw it when
/// promptly answering it: if the action is chosen again, a fresh ask comes into place.
/// </summary>
public sealed class Questions
{
    private readonly Action<string> _log;

    public Questions(Action<string> log)
    {
        _log = log;
        Answers = [];
    }

    /// <summary>The question's text - null when nothing is asked.</summary>
    public string? Text { get; private set; }

    /// <summary>The answers - caption and action pairs.</summary>
    public IReadOnlyList<(string Caption, Action Run)> Answers { get; private set; }

    /// <summary>True when the question is an un-prompted offer - only the shell's own may set this.</summary>
    public bool IsOffer { get; private set; }

    /// <summary>True when the question is prompted.</summary>
    public bool Asking => Text is not null && !IsOffer;

    /// <summary>Raised when open or answered.</summary>
    public event Action? Changed;

    /// <summary>Open a question - withdrawing the last one's uses too.</summary>
    public void Ask(string question, params (string Caption, Action Run)[] answers)
      => Show(question, answers, offer: false);

    /// <summary>Open an un-prompted offer - the answers like a question's, the frame a plain line's.</summary>
    public void Offer(string question, params (string Caption, Action Run)[] answers)
      => Show(question, answers, offer: true);

    /// <summary>Offer once no prompted question is open - the moment a closing one is answered or withdrawn.</summary>
    public void OfferWhenFree(string question, Action<Action> post, Func<bool> closed,
      params (string Caption, Action Run)[] answers)
    {
        // Posted checks can queue more than once; this flag lets only one of them offer.
        var offered = false;
        Changed += Check;
        // Checks at once, in case nothing is open already. Any open question, offers included,
        // makes it wait for the next change.
        Check();
        void Check() => post(() =>
        {
            if (offered || Text is not null) return;
            offered = true;
            Changed -= Check;
            // The handler is removed even when closed() drops the offer.
            if (!closed()) Offer(question, answers);
        });
    }

    /// <summary>Answer with one of <see cref="Answers"/> - withdraws the question then runs it.</summary>
    public void Answer(int index)
    {
        // An out-of-range index does nothing.
        if (index < 0 || index >= Answers.Count) return;
        // Taken before Show(null) empties Answers. Withdrawing first means a question the action
        // asks is not wiped afterwards.
        var run = Answers[index].Run;
        Show(null);
        try
        {
            run();
        }
        catch (Exception e)
        {
            // A failing answer is logged rather than thrown. The question is already gone.
            _log("! " + e.Message);
        }
    }

    /// <summary>Withdraw without answering - logged, for the subject changed behind the question's back.</summary>
    public void Withdraw()
    {
        // Offers and empty states are left alone.
        if (!Asking) return;
        Show(null);
        _log("question withdrawn - the tracks changed while it waited; do it again.");
    }

    private void Show(string? question, (string, Action)[]? answers = null, bool offer = false)
    {
        Text = question;
        Answers = question is null ? [] : answers!;
        // Never true when nothing is shown.
        IsOffer = offer && question is not null;
        Changed?.Invoke();
    }
}
