/*
 * Handles text moving between this device and a peer: a prompt that accepts or declines an
 * incoming text offer, and a panel that sends typed text or clipboard content. Offer prompts are
 * tracked in a static list keyed by transfer id, so a repeated offer brings back the same window.
 * Each prompt answers once through the service, and it closes itself when the service reports that
 * its transfer ended some other way. The send panel wraps its input in a SendItem and passes it to
 * TextSendPreview. SendItem marks text as a link or as plain text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using BrivaTia.Client;
using BrivaTia.Foundation;
using BrivaTia.Main;
using BrivaTia.Model;
using BrivaTia.Pairing;

namespace BrivaTia.Text;

/// <summary>
/// A small owned prompt for an incoming text that can be accepted or declined; closing it declines.
/// </summary>
public sealed class TextOfferWindow : Window {
  /// <summary>
  /// Filled in the constructor and emptied in the Closed handler, so it holds only windows that
  /// have not closed yet; ShowFor searches it by transfer id.
  /// </summary>
  internal static readonly List<TextOfferWindow> Open = new();

  private readonly BeamModel _model;
  private readonly Button _accept;
  private readonly Button _decline;
  /// <summary>
  /// Guards against answering twice, since Accept, Decline, the Closing handler and Ended can all
  /// fire for one offer; it is set before the await so a second click during the call does nothing.
  /// </summary>
  private bool _answered;

  internal TransferOffer Offer => _offer;
  internal Button AcceptButton => _accept;
  internal Button DeclineButton => _decline;

  internal static TextOfferWindow? ShowFor(BeamModel model, TransferOffer offer) {
    var existing = Open.FirstOrDefault(w => w._offer.Transfer.TransferId == offer.Transfer.TransferId);
    if (existing != null) return existing;
    // Notifies only when the preference is on and the main window is missing or not active.
    if (Preferences.Shared.NotifyRequests && MainWindow.Current is not { IsActive: true }) {
      ReceiveWindow.Notify?.Invoke(T.Format("text.offer.title", offer.Transfer.DeviceName));
    }
    var window = new TextOfferWindow(model, offer);
    // Without an owner the window keeps the CenterScreen placement set in the constructor.
    var owner = WindowClosing.Owner(MainWindow.Current);
    if (owner is not null) {
      window.Owner = owner;
      window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
    }
    // Shows the window without taking focus from whatever the user is doing.
    window.ShowActivated = false;
    // A registered Presenting hook replaces the plain Show call.
    if (WindowHelpers.Presenting is { } present) present(window); else window.Show();
    return window;
  }

  private TextOfferWindow(BeamModel model, TransferOffer offer) {
    _model = model;
    _offer = offer;
    SetResourceReference(FrameworkElement.StyleProperty, typeof(Window));
    var info = offer.Transfer;
    var title = T.Format("text.offer.title", info.DeviceName);
    Title = title;
    Width = 440;
    SizeToContent = SizeToContent.Height;
    ResizeMode = ResizeMode.NoResize;
    WindowStartupLocation = WindowStartupLocation.CenterScreen;
    // Stays on top only when there is no main window to sit in front of.
    Topmost = MainWindow.Current == null;
    var panel = new StackPanel { Margin = new Thickness(24, 22, 24, 22) };
    panel.Children.Add(new TextBlock { Text = title, FontSize = 20, FontWeight = FontWeights.SemiBold,
      TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
    panel.Children.Add(AutomationIds.Id(new TextBlock {
      Text = T.Format("text.offer.size", Words.Size(info.TotalBytes)), TextWrapping = TextWrapping.Wrap
    }, "Text.Offer.Size"));
    var note = new TextBlock { Text = T.Get("text.offer.note"), TextWrapping = TextWrapping.Wrap,
      FontSize = 12, Margin = new Thickness(0, 6, 0, 0) };
    note.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
    panel.Children.Add(note);
    _decline = AutomationIds.Id(new Button { Content = T.Get("receive.decline"), MinWidth = 96, IsCancel = true },
      "Text.Offer.Decline");
    _decline.Click += (_, _) => Answer(false);
    _accept = AutomationIds.Id(new Button { Content = T.Get("receive.accept"), MinWidth = 96, Margin = new Thickness(8, 0, 0, 0) },
      "Text.Offer.Accept");
    _accept.SetResourceReference(FrameworkElement.StyleProperty, "AccentButtonStyle");
    _accept.Click += (_, _) => Answer(true);
    var footer = new Border { Padding = new Thickness(24, 16, 24, 16),
      Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(18, 128, 128, 128)),
      Child = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
        Children = { _decline, _accept } } };
    var root = new DockPanel();
    DockPanel.SetDock(footer, Dock.Bottom);
    root.Children.Add(footer);
    root.Children.Add(panel);
    Content = AutomationIds.Apply(root);
    // Unsubscribed in the Closed handler, so the service's event does not keep the window alive
    // after it closes.
    model.Service.TransferUpdated += Ended;
    Open.Add(this);
    // Closing the window any other way than Accept or Decline sends a decline.
    Closing += (_, _) => { if (!_answered) Answer(false, true); };
    Closed += (_, _) => {
      model.Service.TransferUpdated -= Ended;
      Open.Remove(this);
    };
  }

  private void Ended(object? sender, TransferInfo t) {
    // Reacts only to updates for this transfer that are not Completed, and only if no answer has
    // been given yet. For example, a cancelled offer closes the prompt without sending a response.
    if (t.TransferId != _offer.Transfer.TransferId || t.State == TransferState.Completed || _answered) return;
    _answered = true;
    // The close is queued on the window's dispatcher and does not run inside the event handler.
    Dispatcher.BeginInvoke(new Action(() => WindowClosing.CloseSafely(this)));
  }

  private TransferOffer _offer;

  /// <summary>
  /// Disables both buttons, sends the response, and then updates the stored offer from the
  /// service's transfer list. The window closes on success and after a BeamException alike. Any
  /// other exception skips the close.
  /// </summary>
  internal async Task Answer(bool accept, bool closing = false) {
    if (_answered) return;
    _answered = true;
    _accept.IsEnabled = false;
    _decline.IsEnabled = false;
    try {
      var id = _offer.Transfer.TransferId;
      await _model.Service.RespondOfferAsync(id, accept);
      // Falls back to the old transfer info when the id is no longer listed; the with-expression
      // keeps the offer's other fields.
      _offer = _offer with { Transfer = _model.Service.Transfers.FirstOrDefault(t => t.TransferId == id) ?? _offer.Transfer };
    } catch (BeamException error) {
      // Clears the answered flag, so a later answer or close can try again.
      _answered = false;
      MessageDialog.Show(MainWindow.Current, TextFeature.ErrorFor(error.Error, _offer.Transfer.DeviceName),
        "BrivaTia", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None);
    }
    WindowClosing.CloseSafely(this);
  }
}

/// <summary>The panel for typing or pasting text to send to a peer.</summary>
public sealed class TextSendPanel : Border {
  private readonly BeamModel _model;
  private readonly string _deviceId;
  private readonly TextBox _field;
  private readonly Button _sendText;
  private readonly Button _sendClipboard;

  internal TextBox Field => _field;
  internal Button SendTextButton => _sendText;
  internal Button SendClipboardButton => _sendClipboard;

  internal TextSendPanel(BeamModel model, string deviceId) {
    _model = model;
    _deviceId = deviceId;
    Margin = new Thickness(0, 12, 0, 0);
    _field = AutomationIds.Id(new TextBox { AcceptsReturn = true, AcceptsTab = false, TextWrapping = TextWrapping.Wrap,
      MinHeight = 64, MaxHeight = 160, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, "Text.Field");
    AutomationProperties.SetName(_field, T.Get("text.field.name"));
    var placeholder = new TextBlock { Text = T.Get("text.field.placeholder"), IsHitTestVisible = false,
      TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12, 7, 12, 0), VerticalAlignment = VerticalAlignment.Top };
    placeholder.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorTertiaryBrush");
    var fieldGrid = new Grid();
    fieldGrid.Children.Add(_field);
    fieldGrid.Children.Add(placeholder);
    _sendText = AutomationIds.Id(new Button { Content = T.Get("text.send"), IsEnabled = false }, "Text.Send");
    _sendText.Click += (_, _) => SendText();
    _sendClipboard = AutomationIds.Id(new Button { Content = T.Get("text.sendClipboard"), Margin = new Thickness(8, 0, 0, 0) },
      "Text.SendClipboard");
    _sendClipboard.Click += (_, _) => SendClipboard();
    ToolTipService.SetToolTip(_sendClipboard, T.Get("text.clipboard.read"));
    // The placeholder hides as soon as any character is present, but Send stays disabled for
    // whitespace alone. For example, "   " hides the placeholder and leaves Send off.
    _field.TextChanged += (_, _) => {
      var empty = _field.Text.Length == 0;
      placeholder.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
      _sendText.IsEnabled = !string.IsNullOrWhiteSpace(_field.Text);
    };
    var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0),
      Children = { _sendText, _sendClipboard } };
    Child = new StackPanel { Children = { fieldGrid, buttons } };
  }

  /// <summary>
  /// Looked up when used; it is null while the panel is not inside a window.
  /// </summary>
  private Window? Owner => Window.GetWindow(this);

  internal TextSendPreview? SendText() {
    if (string.IsNullOrWhiteSpace(_field.Text)) return null;
    // Only typed text passes the clear callback, so the field empties only through the preview.
    // Clipboard sends pass null.
    return TextSendPreview.Open(_model, SendItem.Of(_field.Text), _deviceId, Owner, () => _field.Clear());
  }

  internal TextSendPreview? SendClipboard() {
    ClipboardContent content;
    // These four exception types are treated as an empty clipboard. Any other exception propagates
    // to the caller.
    try { content = TextFeature.Clipboard.Read(); } catch (Exception error) when (error is System.Runtime.InteropServices.COMException or InvalidOperationException or NotSupportedException or System.IO.IOException) { content = ClipboardContent.Empty; }
    var text = content.Text;
    // Text wins over an image. Whitespace-only text falls through to the PNG check.
    if (text is { Length: > 0 } && !string.IsNullOrWhiteSpace(text))
      return TextSendPreview.Open(_model, SendItem.Of(text, fromClipboard: true), _deviceId, Owner, null);
    var png = content.Png;
    if (png is { Length: > 0 })
      return TextSendPreview.Open(_model, SendItem.Image(png), _deviceId, Owner, null);
    // With neither usable text nor image, the user is told the clipboard is empty and no preview
    // opens.
    MessageDialog.Show(Owner, T.Get("text.clipboard.empty"), "BrivaTia", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None);
    return null;
  }
}

/// <summary>An item to send: plain text, a link, or an image from the clipboard.</summary>
internal sealed record SendItem(string? Text, TextKind Kind, byte[]? Png, bool FromClipboard) {
  /// <summary>
  /// When WebLink finds a link, the item keeps the trimmed text as a Link. Otherwise the text is
  /// stored untrimmed as plain Text.
  /// </summary>
  internal static SendItem Of(string text, bool fromClipboard = false) =>
    TextContent.WebLink(text) is not null
      ? new(text.Trim(), TextKind.Link, null, fromClipboard)
      : new(text, TextKind.Text, null, fromClipboard);
  /// <summary>
  /// Images only come from the clipboard here, so FromClipboard is always true, and Kind is Unknown
  /// because there is no text.
  /// </summary>
  internal static SendItem Image(byte[] png) => new(null, TextKind.Unknown, png, true);
  /// <summary>
  /// Whether an item is an image depends only on whether Png is set, not on Kind.
  /// </summary>
  internal bool IsImage => Png is not null;
}
