/*
 * One window holds the whole guest flow, and each step swaps the body and the footer buttons
 * through Show, which also stops any countdown and the comparison delay. A single one-second
 * DispatcherTimer drives every countdown: Countdown prepares a tick in _pendingTick, StartClock
 * promotes it to _tick once the step is shown, and OnTick runs it. Clock can be replaced, and
 * Advance moves it forward and runs one tick, so a countdown can expire without real seconds
 * passing. Closing runs _onClose once, so the step that was open is withdrawn at the far end.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using BrivaTia.Client;
using BrivaTia.Client.Resources;
using BrivaTia.Text;
using BrivaTia.Views;
using BrivaTia.Foundation;
using BrivaTia.Shell;
using BrivaTia.ViewModels;
using BrivaTia.Pairing;

namespace BrivaTia.Guests;

/// The guest flow in one window: a body and a footer, whose contents each step replaces.
public sealed partial class GuestWindow : Avalonia.Controls.Window
{
    private readonly GuestFlow _flow;
    private readonly ContentControl _body;
    private readonly DockPanel _footer;
    private readonly Border _footerBand;
    private readonly DispatcherTimer _clock;
    private DispatcherTimer? _delay;
    private Action? _tick;
    private string? _pairingId;
    private string? _peerName;
    private GuestSession? _session;
    private Button[] _buttons = [];
    private TextBlock? _sessionState;
    /// <summary>
    /// This is what closing should withdraw at the far end; each step sets it or clears it.
    /// </summary>
    private Func<Task>? _onClose;
    /// <summary>
    /// The tick waits here between Countdown and StartClock, because Show clears _tick in between.
    /// </summary>
    private Action? _pendingTick;

    /// Set once the window has closed.
    public bool IsClosed { get; private set; }

    public GuestWindow(GuestFlow flow)
    {
        _flow = flow;
        DialogKit.Prepare(this, Strings.Get("guest.title"));
        _body = new ContentControl { Focusable = false };
        _footerBand = DialogKit.Footer(out _footer);
        Content = DialogKit.Layout(_body, _footerBand);
        // The timer is created stopped and starts only through StartClock.
        _clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _clock.Tick += OnTick;
        // Tunnel, so a request's Enter or Escape is answered once, before the default button sees it.
        AddHandler(KeyDownEvent, OnKey, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        Closing += OnClosing;
        Closed += OnClosed;
    }

    public GuestStep Step { get; private set; }

    public string? PairingId => _pairingId;

    public GuestSession? Session => _session;

    public Control? Body => _body.Content as Control;

    /// <summary>
    /// Every countdown measures its remaining time against this clock, which defaults to UTC now.
    /// </summary>
    internal Func<DateTimeOffset> Clock { get; set; } = () => DateTimeOffset.UtcNow;

    public IReadOnlyList<Button> FooterButtons => _buttons;

    /// Something is in flight, so the footer must not be trusted to present its own answer.
    public bool IsBusy => _body.Content is not null &&
        Step is not (GuestStep.Intro or GuestStep.Expired or GuestStep.Join or GuestStep.Ended or GuestStep.Failed);

    private IBeamService Service => _flow.Service;
    private MainViewModel Model => _flow.Model;

    /// Something else may move the flow (a disconnect, the request timing out), so the
    /// window is matched to the session it shows.
    internal bool Follows(GuestSession session) => _session?.SessionId == session.SessionId;

    // MARK: Steps

    private void Show(GuestStep step, StackPanel body, Control? left, params Button[] buttons)
    {
        Step = step;
        _tick = null;
        _clock.Stop();
        _delay?.Stop();
        _body.Content = body;
        DialogKit.FillFooter(_footer, left, buttons);
        // The left control is listed first when it is a Button, followed by the main buttons in
        // the order given.
        _buttons = left is Button back ? [back, .. buttons] : buttons;
        // The footer band is hidden when a step has neither a left control nor buttons.
        _footerBand.IsVisible = left is not null || buttons.Length > 0;
    }

    private Button CancelButton(string? title = null)
    {
        // Cancel just closes the window; OnClosing then runs whatever _onClose holds.
        var cancel = DialogKit.Plain(title ?? Strings.Get("common.cancel"), Close);
        cancel.IsCancel = true;
        return cancel;
    }

    private Button DoneButton()
    {
        // Done is both the default and the cancel button, so Enter and Escape both close a
        // finished step.
        var done = DialogKit.Accent(Strings.Get("common.done"), Close);
        done.IsDefault = true;
        done.IsCancel = true;
        return done;
    }

    /// Moves `Clock` forward and runs the countdown once.
    internal void Advance(int seconds)
    {
        // The clock is pinned at the moved instant. For example, if it reads 10:00:00, Advance(5)
        // fixes it at 10:00:05, and the tick sees five fewer seconds left.
        var moved = Clock() + TimeSpan.FromSeconds(seconds);
        Clock = () => moved;
        _tick?.Invoke();
    }

    /// The visible line follows every tick; its accessible name only a few moments, so a
    /// screen reader is not told every second.
    private void Countdown(StackPanel body, DateTimeOffset end, Func<int, string> text,
        Action expired)
    {
        var words = DialogKit.Quiet(text(Left()), 8);
        AutomationProperties.SetAutomationId(words, "countdown");
        body.Children.Add(words);
        Action tick = () =>
        {
            int left = Left();
            words.Text = text(left);
            // The accessible name changes only at 30, 10 and 5 seconds left.
            if (left is 5 or 10 or 30)
            {
                AutomationProperties.SetName(words, words.Text);
            }

            if (left > 0)
            {
                return;
            }

            // At zero, the clock stops and the tick is cleared before expired runs, so the expiry
            // action runs only once.
            _clock.Stop();
            _tick = null;
            expired();
        };
        _pendingTick = tick;
        // Remaining time rounds up and never goes below zero: 4.2 s left reads 5, and an end
        // already past reads 0.
        int Left() => Math.Max(0, (int)Math.Ceiling((end - Clock()).TotalSeconds));
    }

    private void StartClock()
    {
        _tick = _pendingTick;
        _pendingTick = null;
        if (_tick is not null)
        {
            _clock.Start();
        }
    }

    private static Control Fact(string text)
    {
        var row = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        var glyph = Ui.Icon(Icons.Checkmark, 14);
        glyph.VerticalAlignment = VerticalAlignment.Top;
        glyph.Margin = new Thickness(0, 1, 8, 0);
        DockPanel.SetDock(glyph, Dock.Left);
        row.Children.Add(glyph);
        row.Children.Add(DialogKit.Line(text));
        return row;
    }

    private static Control Callout(string text)
    {
        var callout = Ui.Callout(Ui.CalloutStyle.Info, text);
        callout.Margin = new Thickness(0, 10, 0, 0);
        AutomationProperties.SetAutomationId(callout, "serviceOff");
        return callout;
    }

    private static Control Value(string text, bool monospace = false)
    {
        // The text is right-aligned and wraps at 240 pixels, so long names or fingerprints stay in
        // the card's value column.
        var value = new SelectableTextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 240, TextAlignment = TextAlignment.Right };
        if (monospace)
        {
            value.FontFamily = Ui.Monospace;
        }

        Palette.Brush(value, TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        return value;
    }
}
