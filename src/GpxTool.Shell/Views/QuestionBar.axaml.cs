using Avalonia.Controls;
using Avalonia.Interactivity;
using GpxTool.Shell.ViewModels;

namespace GpxTool.Shell.Views;

/// <summary>The top-of-window question strip.  It shows the current
/// question with up to three answer buttons and hides itself when there
/// is no question.</summary>
public partial class QuestionBar : UserControl
{
    private Questions _questions;

    public Questions Questions => _questions;

    public QuestionBar()
    {
        InitializeComponent();
    }

    public void Bind(Questions questions)
    {
        _questions = questions;
        questions.Changed += Show;
        for (int i = 0; i < 3; i++)
        {
            // A copy per pass, since the lambdas would otherwise share the loop's one i and all
            // answer with 3.
            int index = i;
            (i == 0 ? Answer1 : i == 1 ? Answer2 : Answer3)
                .Click += (_, _) => _questions?.Answer(index);
        }
        // Run once now, so the bar matches a question already pending before any Changed arrives.
        Show();
    }

    private void Show()
    {
        Questions q = _questions;
        if (q == null)
            return;
        // No text means no question, and the whole strip hides.
        Question.IsVisible = q.Text != null;
        QuestionText.Text = q.Text ?? "";
        Button[] buttons = new[] { Answer1, Answer2, Answer3 };
        for (int i = 0; i < buttons.Length; i++)
        {
            buttons[i].IsVisible = i < q.Answers.Count;
            if (i < q.Answers.Count)
                //  Doubled, as a button reads a lone underscore as its access key: "Hike_split" lost its "_".
                buttons[i].Content = q.Answers[i].Item1.Replace("_", "__");
        }
    }
}
