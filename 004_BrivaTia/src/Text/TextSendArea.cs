/*
 * Builds a vertical panel with a multi-line field and two buttons that send to the device id given
 * at construction. Send text opens a TextSendPreview for the field's contents and passes it a
 * callback that empties the field. The preview runs that callback only after a successful send, so
 * cancelling leaves the text in place. Send clipboard passes the work and the click event to
 * TextFeature. The Send text button follows each change to the field's Text property and stays
 * disabled while the text is empty or whitespace.
 */
using Avalonia.Controls;
using BrivaTia.Client;
using BrivaTia.Client.Resources;
using BrivaTia.Platform;
using BrivaTia.ViewModels;
using BrivaTia.Views;

namespace BrivaTia.Text;

/// <summary>
/// The text area should be self-describing.
/// </summary>
public sealed class TextSendArea : StackPanel
{
    readonly MainViewModel _model;
    readonly string _deviceId;

    public TextBox Field { get; }
    public Button SendTextButton { get; }
    public Button SendClipboardButton { get; }

    public TextSendArea(MainViewModel model, string deviceId)
    {
        _model = model; _deviceId = deviceId; Spacing = 8.0;

        Field = new TextBox { AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MinHeight = 64.0, MaxHeight = 160.0, PlaceholderText = Strings.Get("text.field.placeholder") };
        Avalonia.Automation.AutomationProperties.SetName(Field, Strings.Get("text.field.name"));
        Avalonia.Automation.AutomationProperties.SetAutomationId(Field, "textField");
        // Starts disabled because the field starts empty; the handler on the field enables it once
        // non-whitespace text appears.
        SendTextButton = Ui.Button(Strings.Get("text.send"), () => SendText()); SendTextButton.IsEnabled = false;
        SendClipboardButton = new Button { Content = Strings.Get("text.sendClipboard"), MinWidth = 80.0, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        Avalonia.Automation.AutomationProperties.SetName(SendClipboardButton, Strings.Get("text.sendClipboard"));
        Avalonia.Controls.ToolTip.SetTip(SendClipboardButton, Strings.Get("text.clipboard.read"));
        // The returned task is discarded so the click handler does not wait on it.
        SendClipboardButton.Click += (_, e) => _ = SendClipboard(e);

        // Only Text changes are acted on; other property changes on the field are ignored.
        Field.PropertyChanged += (_, e) => { if (e.Property == TextBox.TextProperty) SendTextButton.IsEnabled = !string.IsNullOrWhiteSpace(Field.Text); };
        Children.Add(Field);
        Children.Add(Ui.Buttons(SendTextButton, SendClipboardButton));
        Children.Add(Ui.Secondary(Strings.Get("text.clipboard.read")));
    }

    /// <summary>Returns null when there is nothing to send.</summary>
    public TextSendPreview? SendText()
    {
        // Repeats the button's rule because SendText is public and can be called while the button
        // is disabled.
        if (string.IsNullOrWhiteSpace(Field.Text)) return null;
        // Clearing the field is left to the preview's sent callback, not done here.
        return TextSendPreview.Open(_model, SendItem.Of(Field.Text), _deviceId, Ui.WindowOf(this), () => Field.Text = "");
    }

    public Task<TextSendPreview?> SendClipboard(Avalonia.Interactivity.RoutedEventArgs? click)
        => TextFeature.SendClipboardAsync(_model, Ui.WindowOf(this), click, _deviceId);
}
