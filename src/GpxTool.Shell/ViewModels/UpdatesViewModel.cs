using System.Net.Http;
using GpxTool.Core;
using GpxTool.Providers.Strings;
using Welviro.Updates;

namespace GpxTool.Shell.ViewModels;

/// <summary>Where the program looks for updates, and what it compares them with.</summary>
/// <param name="Flavour">The flavour of the package this binary is, which installments match.</param>
/// <param name="Running">The running version: for a beta the asof stamp it was built at.</param>
/// <param name="Exe">The executable to replace when installing, or <c>null</c> when the
/// program was built from source and the package does not fit.</param>
public sealed record UpdateSource(HttpClient Http, Uri Feed, string? Flavour,
                                  string Running, string? Exe, string Channel,
                                  DateOnly? Built);

/// <summary>
/// The updates question, and the version check that precedes it. The question was a member of
/// the Shell, which wants neither the HTTP client nor the updater; it now sits beside the
/// other products the core keeps independent of what draws it.
/// </summary>
public sealed class UpdatesViewModel
{
    private readonly IStrings strings;
    private readonly Questions questions;
    private readonly UpdateSource source;
    private readonly Action<string> log;
    private readonly Action<string> status;
    private readonly Action<Action> post;
    private readonly Func<bool> panelOpen;
    private readonly Func<bool> closed;
    private readonly Action restart;
    private readonly Action<Uri> open;

    /// <summary>From this many days in, the program says a beta has gone stale, when
    /// it is next checked for updates.
    /// Not the yearly release tag: every beta is named for the tag it rides towards, so from
    /// late in a year 2026.12 is what the next yearly release will be, and the message would
    /// tell a 2027.1 program that its next release is a year behind.</summary>
    public const int OldBetaDays = 30;

    public UpdatesViewModel(IStrings strings, Questions questions, UpdateSource source,
                            Action<string> log, Action<string> status, Action<Action> post,
                            Func<bool> panelOpen, Func<bool> closed, Action restart, Action<Uri> open)
    {
        this.strings = strings;
        this.questions = questions;
        this.source = source;
        this.log = log;
        this.status = status;
        this.post = post;
        this.panelOpen = panelOpen;
        this.closed = closed;
        this.restart = restart;
        this.open = open;
    }

    public async Task Check(Action<string, (string Caption, Action Run)?>? report = null)
    {
        // Without a flavour or an executable no package fits, so the feed is not asked at all.
        if (source.Flavour is null || source.Exe is null)
        {
            report?.Invoke(strings["Update.FromSource"], null);
            return;
        }

        report?.Invoke(strings["Update.Checking"], null);

        Updater.Offer? offer;
        try
        {
            using CancellationTokenSource cancel = new(TimeSpan.FromSeconds(15));
            // After 15 seconds the token cancels, and the timeout fails through the catch like any
            // other error. A null offer means the running version is already the newest on the
            // channel.
            offer = await Updater.Check(source.Http, source.Feed, source.Channel,
                                        source.Running, source.Flavour, cancel.Token);
        }
        catch (Exception e)
        {
            log("update check: " + e.Message);
            report?.Invoke(strings.Format("Update.CheckFailed", Explaining.Explain(strings, e)),
                           null);
            // The stale-beta notice is only shown on checks that Settings did not ask for,
            // including checks that failed.
            if (report is null) SayIfOldBeta();
            return;
        }

        if (offer is null)
        {
            report?.Invoke(strings.Format("Update.Latest", source.Running, source.Channel), null);
            if (report is null) SayIfOldBeta();
            return;
        }

        log("update: " + offer.Version + " on " + offer.Channel);
        string question = strings.Format("Question.Update", offer.Version, offer.Channel);
        (string Caption, Action Run) update = (strings["Answer.Update"],
                                                      () => Update(offer, source.Exe, report));
        // From Settings there is a position to fill, so the answers go there; alone
        // the question is offered once the other one is closed, which a window
        // opening at start would never be.
        if (report is not null)
        {
            report(question, update);
            return;
        }

        (string Caption, Action Run)[] Answers() =>
        [
            update,
            (strings["Answer.WhatsNew"],
             () =>
                 {
                     // Opening the changelog answers the question, so the same question is offered
                     // again. Answers() builds a fresh array each time, so What's new can be
                     // chosen repeatedly.
                     open(WhatsNew(source.Feed, offer.Channel, source.Running, strings.Culture));
                     questions.Offer(question, Answers());
                 }),
            (strings["Answer.NotNow"], () => { }),
        ];

        // Waits until no other question is showing and only offers while the window is not closed.
        questions.OfferWhenFree(question, post, closed, Answers());
    }

    /// <summary>The changelog of an update, in the language that will read it.</summary>
    public static Uri WhatsNew(Uri feed, string channel, string? running, System.Globalization.CultureInfo culture)
    {
        // A culture without its own changelog gets the first listed language.
        string language = Product.ChangelogLanguages.Contains(culture.TwoLetterISOLanguageName)
                              ? culture.TwoLetterISOLanguageName
                              : Product.ChangelogLanguages[0];
        // Only the part before the first '-' is sent, e.g. "1.4-3" gives "?since=1.4". With no
        // running version there is no query at all.
        string since = running is null ? "" : "?since=" + running.Split('-', 2)[0];
        return new Uri(feed, $"{channel}/changelog.{language}.html{since}");
    }

    private async Task Update(Updater.Offer offer, string exe,
                              Action<string, (string Caption, Action Run)?>? report)
    {
        string working = strings.Format("Status.Updating", offer.Version);
        status(working);
        report?.Invoke(working, null);
        string question;
        (string Caption, Action Run) restartAnswer;
        try
        {
            // Runs off the calling thread, with no cancellation: once started, the download and
            // swap go to the end or fail.
            await Task.Run(() => Updater.Apply(source.Http, source.Feed, offer, exe,
                                               CancellationToken.None));
        }
        catch (Exception e)
        {
            // The installed copy is still the old one, which is the whole reason the
            // swap happens last. An exe restarted then would run the version just failed.
            log("! update: " + e.Message);
            status(strings["Status.UpdateFailed"]);
            report?.Invoke(strings["Status.UpdateFailed"], null);
            return;
        }

        log("update: " + offer.Version + " installed");
        status("");

        if (closed()) return; // The question and the restart die with the window.

        question = strings.Format("Question.RestartUpdated", offer.Version);
        restartAnswer = (strings["Answer.Restart"],
                       () =>
                           {
                               // The flag is set before restart() runs, so it is already true
                               // while the restart happens.
                               Updater.RestartRequested = true;
                               restart();
                           });
        // Settings may have closed during the download. Then the restart becomes a standalone
        // question instead of filling the panel.
        if (report is not null && panelOpen())
        {
            report(question, restartAnswer);
        }
        else
        {
            questions.Offer(question, restartAnswer,
                            (strings["Answer.NotNow"], () => { }));
        }
    }

    /// <summary>When a beta this old is checked without Settings asking: the program has
    /// been asking for updates for a while, and the way this program is made, a beta is
    /// where breaking news arrives before the stable release.</summary>
    private void SayIfOldBeta()
    {
        if (source.Channel != "beta" || source.Built is not { } built) return;
        // Compared in UTC days and strictly beyond the limit: a beta built 30 days ago is still
        // quiet, one built 31 days ago is not.
        if (DateOnly.FromDateTime(DateTime.UtcNow).DayNumber - built.DayNumber <= OldBetaDays) return;

        log($"update: this beta was built on {built:yyyy-MM-dd}");
        // It never asks while something is on screen,
        // exactly like the rest of the questions that wait for the window:
        // not a modal over another one.
        OfferWhenFree(strings.Format("Question.OldBeta", built),
                      (strings["Answer.DownloadPage"], () => open(Product.BetaPage)));
    }

    /// <summary>Asks to restart when Settings leaves with a language other than the one
    /// the program runs in: the rest of it does not retranslate. Comparing names rather
    /// than overriding: only a deliberate choice changes them, so a custom culture is
    /// offered its own language and the absence of an override counts as no choice.</summary>
    public void OfferRestartForLanguage(System.Globalization.CultureInfo? started, string chosen)
    {
        // A missing start culture counts as "", so choosing no override leaves it alone. "de"
        // after "de-DE" differs by name and asks to restart.
        if (chosen == (started?.Name ?? "")) return;

        OfferWhenFree(strings["Question.RestartLanguage"],
                      (strings["Answer.Restart"],
                       () =>
                           {
                               Updater.RestartRequested = true;
                               restart();
                           }));
    }

    /// <summary>
    /// Every such question also gets a Not now answer that does nothing.
    /// </summary>
    private void OfferWhenFree(string question, (string Caption, Action Run) answer)
    {
        questions.OfferWhenFree(question, post, closed, answer,
                                (strings["Answer.NotNow"], () => { }));
    }
}
