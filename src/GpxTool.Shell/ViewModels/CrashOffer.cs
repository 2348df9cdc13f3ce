using System;
using System.Net.Http;
using System.Threading.Tasks;
using Welviro.Crash;

namespace GpxTool.Shell.ViewModels;

/// <summary>
/// Offers to send a crash report, when the last run left one.
/// </summary>
public sealed class CrashOffer
{
    private ShellViewModel _shell;
    private Questions _questions;
    private Action<string> _log;
    private Action<Action> _post;
    private Action<string> _openFile;
    private HttpClient _http;
    private Uri _endpoint;

    /// <summary>
    /// `log` writes a line to the Console. `post` runs a continuation on the UI thread, for the
    /// question that asks. `openFile` opens a file, for the copy on disk.
    /// </summary>
    public CrashOffer(ShellViewModel shell, Questions questions, Action<string> log, Action<Action> post, Action<string> openFile, HttpClient http, Uri endpoint)
    {
        _shell = shell;
        _questions = questions;
        _log = log;
        _post = post;
        _openFile = openFile;
        _http = http;
        _endpoint = endpoint;
    }

    /// <summary>
    /// Looks once, at startup, for a crash report and offers to send it.
    /// </summary>
    public void Offer()
    {
        var crashes = _shell.Options.Crashes;
        if (crashes is null)
        {
            return;
        }

        // Null means no report is pending, and nothing is asked.
        var report = crashes.Pending(_shell.Options.PreviousConsoleLogPath, 100);
        if (report == null)
        {
            return;
        }

        _log(report.Caught ? "crash report: the last run crashed." : "crash report: the last run never closed.");

        Ask(crashes, report);
    }

    /// <summary>Asks, in the language as it stands now, each time it is asked.</summary>
    private void Ask(CrashReport crashes, PendingReport report, bool again = false)
    {
        var strings = _shell.Strings;

        var question = strings[report.Caught ? "Question.CrashCaught" : "Question.CrashUnclean"];
        var answers = new (string Header, Action Do)[]
        {
            (strings["Answer.Send"], () => Send(crashes, report)),
            (strings["Answer.Show"], () =>
            {
                // There is nothing to answer yet, and nothing has been lost: what is shown is a
                // copy. The offer is asked again, until it is answered.
                _openFile(report.Path);
                // Showing leaves the offer unanswered, so it is asked again.
                Ask(crashes, report, true);
            }),
            (strings["Answer.DontSend"], () =>
            {
                crashes.Discard();
                _log("crash report: not sent, and deleted.");
            }),
        };

        // Shown again by itself, off any route: a question asked through one would be forgotten
        // with the route.
        if (again)
        {
            _questions.Offer(question, answers);
        }
        else
        {
            // The first time, the question waits until the question bar is free.
            _questions.OfferWhenFree(question, _post, () => false, answers);
        }
    }

    /// <summary>
    /// Sends the report, then tells the person where it ended up, and deletes the copy only if it
    /// got there.
    /// </summary>
    /// <remarks>
    /// The cancellation is the backstop: a connection that opens and then says nothing must not
    /// leave the status line saying Sending forever.
    /// </remarks>
    public async Task Send(CrashReport crashes, PendingReport report)
    {
        // This is set before the await, so it shows while the report is sent.
        _shell.Status = _shell.Strings["Status.ReportSending"];

        bool sent;
        try
        {
            // After 15 seconds the send is cancelled and counted as not sent.
            using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            sent = await crashes.Send(_http, _endpoint, report, cancel.Token);
        }
        catch (OperationCanceledException)
        {
            sent = false;
        }

        if (sent)
        {
            // The copy is deleted only after it has been sent, so a report that was not sent is
            // offered again next run.
            crashes.Discard();
        }

        _shell.Status = _shell.Strings[sent ? "Status.ReportSent" : "Status.ReportKept"];
        _log(sent ? "crash report: sent." : "! crash report: not taken - kept, and offered again next time.");
    }
}
