using System;
using System.Threading.Tasks;
using BrivaTia.Client.Resources;
using BrivaTia.Foundation;
using Avalonia.Controls;

namespace BrivaTia.Views;
using System.Collections.Generic;

/// <summary>The one place a prompt that is about to take something away gets asked from.</summary>
internal static class Ask {
    /// <summary>
    /// When set, no dialog appears: the heading goes to this function and its answer is returned.
    /// Only then is the body text recorded in AskedTexts.
    /// </summary>
    internal static System.Func<string, bool>? ForTests { get; set; }
    /// <summary>
    /// When set, TellAsync only appends the text here and shows nothing.
    /// </summary>
    internal static System.Collections.Generic.List<string>? Told { get; set; }

    internal static System.Collections.Generic.List<string>? AskedTexts { get; set; }

    public static async Task<bool> ConfirmAsync(Window? owner, string heading, string text, string confirm, string? cancel = null,
        MessageBoxImage image = MessageBoxImage.Warning) {
        if (ForTests is { } forTests) {
            AskedTexts?.Add(text);
            return forTests(heading);
        }
        // The default result is Cancel, so a dialog dismissed without a choice counts as not
        // confirmed. Only OK returns true.
        return await MessageDialog.AskAsync(owner, heading, text, image,
            MessageBoxResult.Cancel,
            (confirm, MessageBoxResult.OK), (cancel ?? Strings.Get("common.cancel"), MessageBoxResult.Cancel)) == MessageBoxResult.OK;
    }

    internal static System.Func<string, MessageBoxResult>? ChoiceForTests { get; set; }

    /// <summary>A question with more than two answers — a destination that exists already is a
    /// decision between three things, not a Yes and a No.</summary>
    public static Task<MessageBoxResult> ChooseAsync(Window? owner, string heading, string text,
        MessageBoxImage image, MessageBoxResult defaultResult,
        params (string Label, MessageBoxResult Result)[] buttons) {
        if (ChoiceForTests is { } forTests)
            return Task.FromResult(forTests(heading));
        return MessageDialog.AskAsync(owner, heading, text, image, defaultResult, buttons);
    }

    public static Task TellAsync(Window? owner, string text, MessageBoxImage image = MessageBoxImage.Warning) {
        if (Told is { } told) {
            told.Add(text);
            return Task.CompletedTask;
        }
        // The title is always "BrivaTia", whatever the message.
        return MessageDialog.ShowAsync(owner, text, "BrivaTia", MessageBoxButton.OK, image);
    }

    /// <summary>Carry out a device command and tell whatever goes wrong with it as a sentence.</summary>
    public static async Task RunAsync(Window? owner, Func<Task> command, string? device = null) {
        try {
            await command();
        } catch (Client.BeamException ex) {
            await TellAsync(owner, ViewModels.ErrorText.For(ex.Error, device));
        }
    }
}
