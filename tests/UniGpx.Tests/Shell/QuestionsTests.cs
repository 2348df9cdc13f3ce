/*
 * Checks Questions, which shows one prompt at a time and logs through the delegate it is given. An
 * asked question replaces the one before it and is withdrawn before its answer runs. Offers
 * survive Withdraw, and OfferWhenFree holds an offer back until the asked question closes.
 */
using GpxTool.Shell.ViewModels;

namespace GpxTool.Tests.Shell;

public class QuestionsTests
{
    [Fact]
    public void AskingReplacesTheLastQuestionAndAnswerWithdrawsBeforeRunning()
    {
        var log = new List<string>();
        var questions = new Questions(log.Add);
        var ran = new List<string>();
        questions.Ask("first?", ("Yes", () => ran.Add("first")));
        string? textWhileRunning = "unset";
        questions.Ask("second?", ("No", () => ran.Add("no")), ("Yes", () => { textWhileRunning = questions.Text; ran.Add("second"); }));

        Assert.Equal("second?", questions.Text);
        // Index 1 is the second question's Yes; the first question was replaced, so its action
        // never runs.
        questions.Answer(1);

        Assert.Equal(["second"], ran);
        Assert.Null(textWhileRunning);
        Assert.Null(questions.Text);
        Assert.Empty(questions.Answers);
    }

    [Fact]
    public void AFailingAnswerIsLoggedAndAWithdrawalOnlyTouchesPromptedQuestions()
    {
        var log = new List<string>();
        var questions = new Questions(log.Add);
        questions.Ask("go?", ("Go", () => throw new InvalidOperationException("broke")));
        questions.Answer(0);
        // A throwing answer is caught, and its message is logged with a "! " prefix.
        Assert.Equal("! broke", log.Single());

        questions.Offer("an offer", ("Take", () => { }));
        questions.Withdraw();
        Assert.Equal("an offer", questions.Text);

        questions.Ask("asked?", ("Ok", () => { }));
        questions.Withdraw();
        Assert.Null(questions.Text);
        Assert.Equal(2, log.Count);
    }

    [Theory]
    [InlineData(false, "later")]
    [InlineData(true, null)]
    public void OfferWhenFreeWaitsForThePromptedQuestionToCloseAndDropsAnOfferWhoseSubjectClosed(bool closed, string? shown)
    {
        var questions = new Questions(_ => { });
        questions.Ask("busy?", ("Ok", () => { }));
        // Posted work runs inline; the closed callback decides whether the offer still appears
        // once the prompt is free.
        questions.OfferWhenFree("later", work => work(), () => closed, ("Take", () => { }));
        Assert.Equal("busy?", questions.Text);

        questions.Answer(0);

        Assert.Equal(shown, questions.Text);
        Assert.False(questions.Asking);
    }
}
