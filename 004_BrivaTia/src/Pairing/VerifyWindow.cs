/*
 * Shows this device's fingerprint and the named device's fingerprint one above the other, under a
 * short explanation, with a single Done button that only closes the window. Open builds it and
 * presents it over the given owner; nothing the window does is saved or sent anywhere.
 */
using BrivaTia.Client.Resources;
using BrivaTia.Views;
using Avalonia;
using Avalonia.Controls;

namespace BrivaTia.Pairing;

/// <summary>
/// Both fingerprints, so a pairing can still be checked by the two of us.
/// Nothing is stored as a decision here; pairing already happened.
/// </summary>
public sealed class VerifyWindow : Window
{
    /// <summary>
    /// The constructor is private, so Open is the only way to get one of these, and it returns the
    /// window already presented.
    /// </summary>
    public static VerifyWindow Open(Window? owner, string thisFingerprint, string deviceName, string deviceFingerprint)
    {
        var window = new VerifyWindow(thisFingerprint, deviceName, deviceFingerprint);
        DialogKit.Present(window, owner);
        return window;
    }

    private VerifyWindow(string thisFingerprint, string deviceName, string deviceFingerprint)
    {
        DialogKit.Prepare(this, Strings.Get("verify.title"), 480);

        var body = DialogKit.Column();
        body.Children.Add(DialogKit.Heading(Strings.Get("verify.title")));
        var text = DialogKit.Line(Strings.Get("verify.text"));
        text.Margin = new Thickness(0, 0, 0, 12);
        body.Children.Add(text);
        body.Children.Add(DialogKit.Fingerprint(Strings.Get("pair.fingerprint.this"), thisFingerprint));
        body.Children.Add(DialogKit.Fingerprint(Strings.Format("pair.fingerprint.other", deviceName), deviceFingerprint));
        body.Children.Add(DialogKit.Quiet(Strings.Get("verify.where"), gap: 8));

        var done = DialogKit.Accent(Strings.Get("common.done"), Close);
        // Done is both default and cancel, so Enter and Escape each just close it.
        done.IsDefault = true;
        done.IsCancel = true;
        var footerBorder = DialogKit.Footer(out var footer);
        DialogKit.FillFooter(footer, null, done);
        Content = DialogKit.Layout(body, footerBorder);
    }
}
