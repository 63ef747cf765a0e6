using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using BrivaTia.Client.Resources;
using BrivaTia.Shell;

namespace BrivaTia.Views;

// A small closed dialog with a single text field and Done. It awaits, so a menu
// item reading like a command can edit in place without opening a settings page;
// Escape and its close button both answer null, and an empty answer is the
// caller's to treat as a cancel.
public sealed class TextPrompt : Window
{
    private readonly TextBox _field;
    private bool _done;

    // Replaces the prompt with a function of (title, text) in tests, where no
    // event loop runs.
    internal static Func<string, string, string?>? ForTests { get; set; }

    public static async Task<string?> AskAsync(Window? owner, string title, string text, string? placeholder = null)
    {
        // Short-circuits before any window is created.
        if (ForTests is { } answer)
        {
            return answer(title, text);
        }

        var prompt = new TextPrompt(title, text, placeholder);

        // With a visible owner the prompt is modal over it; otherwise it centres
        // the screen, staying topmost unless focus is being held elsewhere.
        if (owner is not null && owner.IsVisible)
        {
            await prompt.ShowDialog(owner);
        }
        else
        {
            // Show does not wait, so this task stands in for the wait that ShowDialog gives.
            var closed = new TaskCompletionSource();
            // TrySetResult tolerates the event firing more than once.
            prompt.Closed += (_, _) => closed.TrySetResult();
            prompt.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            prompt.Topmost = !FocusGate.IsHolding;
            prompt.Show();
            await closed.Task;
        }

        // Null unless Done was pressed; a null field text becomes "".
        return prompt._done ? prompt._field.Text ?? "" : null;
    }

    private TextPrompt(string title, string text, string? placeholder)
    {
        DialogKit.Prepare(this, title, 400);

        _field = new TextBox { Text = text, PlaceholderText = placeholder, Margin = new Thickness(24, 22) };
        AutomationProperties.SetName(_field, title);

        var cancel = DialogKit.Plain(Strings.Get("common.cancel"), Close);
        // Escape closes without setting _done, so the answer is null.
        cancel.IsCancel = true;
        var done = DialogKit.Accent(Strings.Get("common.done"), () => { _done = true; Close(); });
        // Enter acts as Done.
        done.IsDefault = true;

        var bar = DialogKit.Footer(out var footerRow);
        DialogKit.FillFooter(footerRow, null, cancel, done);

        Content = DialogKit.Layout(_field, bar);

        // Focusing and selecting all on open lets typing replace the given text at once.
        Opened += (_, _) =>
        {
            _field.Focus();
            _field.SelectAll();
        };
    }
}
