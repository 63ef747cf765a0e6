/*
 * Shows one window per guest session, keyed by session id, and rebuilds its body and footer
 * buttons from the session's state each time an update or end arrives. Open reuses a window
 * already shown for the same id, and Follow subscribes to the service's pushed events, hands them
 * to the UI thread and routes them by session id. Once an end is recorded, the window ignores
 * further updates and offers only a Done button. Footer buttons call the service through Command,
 * which turns a BeamException into a logged note and a warning dialog. Closing a live window ends
 * the session unless the app is quitting.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BrivaTia.Client;
using BrivaTia.Foundation;
using BrivaTia.Main;
using BrivaTia.Model;

namespace BrivaTia.Guests;

public sealed class GuestSessionWindow : Window
{
	/// <summary>Every guest window that is open.</summary>
	internal static readonly List<GuestSessionWindow> Shown = [];
	private readonly BeamModel _model;
	private GuestSession _session;
	/// <summary>
	/// Null while the session is live; once set, Update stops applying sessions and Render shows
	/// only the end text and Done.
	/// </summary>
	private GuestEnd? _ended;
	private readonly StackPanel _body;
	private readonly WrapPanel _footer;

	internal GuestSession Session => _session;
	internal GuestEnd? Ended => _ended;
	internal IEnumerable<Button> Buttons => _footer.Children.OfType<Button>();
	internal string Texts => string.Join("\n", _body.Children.OfType<TextBlock>().Select(t => t.Text));

	public static GuestSessionWindow Open(BeamModel model, GuestSession session)
	{
		// Matching on SessionId means a second Open for the same session refreshes and brings
		// forward the existing window instead of stacking another.
		if (Shown.FirstOrDefault(w => w._session.SessionId == session.SessionId) is { } existing)
		{
			existing.Update(session);
			WindowHelpers.Present(existing);
			return existing;
		}
		GuestSessionWindow window = new GuestSessionWindow(model, session);
		// When the main window can serve as owner, the guest window centres over it; otherwise it
		// keeps the centre-screen placement set in the constructor.
		if (WindowClosing.Owner(MainWindow.Current) is { } main)
		{
			window.Owner = main;
			window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
		}
		WindowHelpers.Present(window);
		return window;
	}

	/// <summary>Feeds pushed session updates and ends into the window that shows them; a restored session that has no window opens one.</summary>
	public static void Follow(BeamModel model)
	{
		IBeamService service = model.Service;
		// Events may arrive off the UI thread, so each handler runs through Dispatch before it
		// touches any window.
		service.GuestUpdated += (_, session) => Dispatch(() =>
		{
			if (Shown.FirstOrDefault(w => w._session.SessionId == session.SessionId) is { } window)
			{
				window.Update(session);
			}
			else if (session.Restored)
			{
				// Only a restored session opens a window from a push; other updates for a session
				// with no window are dropped.
				Open(model, session);
			}
		});
		// An end for a session with no open window is ignored.
		service.GuestEnded += (_, end) => Dispatch(() =>
		{
			if (Shown.FirstOrDefault(w => w._session.SessionId == end.SessionId) is { } window)
			{
				window.End(end);
			}
		});
	}

	private static void Dispatch(Action action)
	{
		System.Windows.Threading.Dispatcher? dispatcher = Application.Current?.Dispatcher;
		// With no application dispatcher, or when already on its thread, the action runs inline;
		// otherwise it is queued, so it may not have run yet when Dispatch returns.
		if (dispatcher is not null && !dispatcher.CheckAccess())
		{
			dispatcher.BeginInvoke(action);
			return;
		}
		action();
	}

	private GuestSessionWindow(BeamModel model, GuestSession session)
	{
		_model = model;
		_session = session;
		SetResourceReference(StyleProperty, typeof(Window));
		Width = 460;
		// Width is fixed at 460 while height follows the content, so a render that adds lines
		// grows the window.
		SizeToContent = SizeToContent.Height;
		ResizeMode = ResizeMode.NoResize;
		ShowInTaskbar = true;
		WindowStartupLocation = WindowStartupLocation.CenterScreen;
		_footer = new WrapPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
		// A footer card on the dialog's own surface.
		Border buttons = new() { Child = _footer, Padding = new Thickness(24, 16, 24, 16), Background = new SolidColorBrush(Color.FromArgb(0x12, 0x80, 0x80, 0x80)) };
		_body = new StackPanel { Margin = new Thickness(24, 22, 24, 22) };
		DockPanel content = new();
		// The footer is added first and docked to the bottom, so the scrolling body fills the
		// height left above it.
		DockPanel.SetDock(buttons, Dock.Bottom);
		content.Children.Add(buttons);
		content.Children.Add(Ui.Scrolling(_body));
		Content = content;
		Shown.Add(this);
		Closed += (_, _) => Shown.Remove(this);
		Render();
	}

	internal void Update(GuestSession session)
	{
		// After an end, late updates are discarded so that a stale state does not replace the end
		// text.
		if (_ended is not null) return;
		_session = session;
		Render();
	}

	internal void End(GuestEnd end)
	{
		// End has no guard, so a second end replaces the first and renders again.
		_ended = end;
		Render();
	}

	private bool IsHost => _session.Role == GuestRole.Host;

	private void Render()
	{
		Title = T.Format("guest.session.title", _session.Name);
		// Each render starts from empty panels, so the lines and buttons reflect only the current
		// session and end.
		_body.Children.Clear();
		_footer.Children.Clear();
		// One line of what the session is; the window's own title says it too.
		_body.Children.Add(new TextBlock { Text = T.Format("guest.session.title", _session.Name), FontSize = 20, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) });
		TextBlock note = new TextBlock { Text = T.Get("guest.session.note"), TextWrapping = TextWrapping.Wrap };
		note.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
		_body.Children.Add(note);
		if (_ended is { } end)
		{
			_body.Children.Add(AutomationIds.Id(Line(EndText(end)), "Guest.Ended"));
			Button done = AutomationIds.Id(Accent(T.Get("common.done"), Close), "Guest.Done");
			// Done is both default and cancel, so Enter and Escape each close an ended window.
			done.IsDefault = true;
			done.IsCancel = true;
			_footer.Children.Add(done);
			AutomationIds.Apply(this);
			return;
		}
		_body.Children.Add(AutomationIds.Id(Line(StateText()), "Guest.State"));
		if (_session.State == GuestState.Connecting)
		{
			// The bar animates only when the system allows client-area animation.
			_body.Children.Add(new ProgressBar { IsIndeterminate = SystemParameters.ClientAreaAnimation, Height = 3, Foreground = Palette.Amber, Margin = new Thickness(0, 10, 0, 0) });
		}
		// End is created here but added last, so it sits rightmost in the right-aligned footer,
		// after any send or continue buttons.
		Button endButton = AutomationIds.Id(Plain(T.Get("guest.end"), () => EndSession()), "Guest.End");
		// Send actions appear only for the host and only in the Ready state; a guest, or any other
		// state, gets none.
		if (IsHost && _session.State == GuestState.Ready)
		{
			Add(AutomationIds.Id(Plain(T.Get("send.chooseFiles"), () => Send(false)), "Guest.ChooseFiles"));
			Add(AutomationIds.Id(Plain(T.Get("send.chooseFolder"), () => Send(true)), "Guest.ChooseFolder"));
			Add(AutomationIds.Id(Plain(T.Get("text.send"), () => SendText()), "Guest.SendText"));
		}
		if (_session.State == GuestState.Interrupted)
		{
			Add(AutomationIds.Id(Accent(T.Get("guest.continue"), () => Continue()), "Guest.Continue"));
		}
		Add(endButton);
		AutomationIds.Apply(this);
	}

	private void Add(Button button)
	{
		button.Margin = new Thickness(8, 4, 0, 4);
		_footer.Children.Add(button);
	}

	/// <summary>
	/// Interrupted shows the resume deadline as a clock time, converted from Unix time, when
	/// ResumeUntil is set, and an empty string otherwise; an unlisted state falls back to the
	/// connecting text.
	/// </summary>
	internal string StateText() => _session.State switch
	{
		GuestState.Connecting => T.Get("guest.state.connecting"),
		GuestState.Ready => IsHost ? T.Get("guest.state.ready") : T.Format("guest.state.readyGuest", _session.Name),
		GuestState.Transferring => T.Get("state.transferring"),
		GuestState.Interrupted => T.Format("guest.state.interrupted", _session.ResumeUntil is { } until ? Words.Clock(BeamTime.FromUnix(until)) : ""),
		_ => T.Get("guest.state.connecting"),
	};

	/// <summary>
	/// idle and expired share one message; failed uses the attached error's text only when Error is
	/// set, and otherwise falls through to the generic ended text.
	/// </summary>
	internal static string EndText(GuestEnd end) => end.Reason switch
	{
		"ended_by_peer" => T.Get("guest.ended.byPeer"),
		"idle" or "expired" => T.Get("guest.ended.idle"),
		"resume_window_over" => T.Get("guest.ended.resumeOver"),
		"no_direct_path" => T.Get("guest.noDirect"),
		"failed" when end.Error is { } error => ErrorText.For(error, null),
		_ => T.Get("guest.ended"),
	};

	private async Task Send(bool folder)
	{
		IReadOnlyList<string>? paths = FilePicker.Choose(this, folder);
		// A cancelled picker or an empty selection sends nothing.
		if (paths is null || paths.Count <= 0) return;
		await Command(s => s.GuestSendFilesAsync(_session.SessionId, paths, true));
	}

	private async Task SendText()
	{
		string? text = TextPrompt.Ask(this, T.Get("text.send"), T.Get("text.field.name"));
		// A cancelled or empty prompt sends nothing.
		if (string.IsNullOrEmpty(text)) return;
		await Command(s => s.GuestSendTextAsync(_session.SessionId, text, null, false, true));
	}

	internal Task EndSession() => Command(s => s.EndGuestSessionAsync(_session.SessionId));

	internal Task Continue() => Command(s => s.ResumeGuestSessionAsync(_session.SessionId));

	/// <summary>
	/// Only BeamException is caught: it is logged by its code and shown as a warning naming the
	/// session. Other exceptions are not handled here.
	/// </summary>
	private async Task Command(Func<IBeamService, Task> command)
	{
		try
		{
			await command(_model.Service);
		}
		catch (BeamException exc)
		{
			ErrorLog.Note(exc.Code, "Command");
			MessageDialog.Show(this, ErrorText.For(exc.Error, _session.Name), T.Get("guest.title"), MessageBoxButton.OK, MessageBoxImage.Warning);
		}
	}

	protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
	{
		// Closing the window ends the session, unless the app is quitting.
		if (_ended is null && !WindowClosing.Quitting)
		{
			// The end request is started without awaiting, so the close is not held up by the
			// service call.
			_ = Command(s => s.EndGuestSessionAsync(_session.SessionId));
		}
		base.OnClosing(e);
	}

	private static TextBlock Line(string text) => new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) };

	private static Button Plain(string title, Action click)
	{
		// MinWidth keeps short labels such as Done from producing narrow buttons.
		Button button = new Button { Content = title, MinWidth = 96 };
		button.Click += (_, _) => click();
		return button;
	}

	private static Button Accent(string title, Action click)
	{
		Button button = Plain(title, click);
		// The accent style is looked up as a dynamic resource, so the button follows theme
		// changes.
		button.SetResourceReference(StyleProperty, "AccentButtonStyle");
		return button;
	}
}
