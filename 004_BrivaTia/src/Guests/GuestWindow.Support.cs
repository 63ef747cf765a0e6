using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Threading;
using BrivaTia.Client;
using BrivaTia.Foundation;

namespace BrivaTia.Guests;

public sealed partial class GuestWindow
{
    /// On a request, Enter and Escape both reject.
    private void OnKey(object? sender, KeyEventArgs e)
    {
        // Marked handled, so the key is not also taken as a press of a footer button.
        if (Step == GuestStep.Request && e.Key is Key.Enter or Key.Escape)
        {
            e.Handled = true;
            _ = Answer(approve: false);
        }
    }

    private static async Task Quietly(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (BeamException)
        {
            // The far end may already be gone, which is what was asked for anyway.
        }
    }

    private void OnTick(object? sender, System.EventArgs e) => _tick?.Invoke();

    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        _clock.Stop();
        _delay?.Stop();
        if (_onClose is { } onClose)
        {
            // Whatever the step left open is withdrawn at the far end.
            _onClose = null;
            _ = Quietly(onClose);
        }
    }

    private void OnClosed(object? sender, System.EventArgs e)
    {
        // Set only once the window has closed; code resuming after an await checks it before
        // showing a step.
        IsClosed = true;
    }
}
