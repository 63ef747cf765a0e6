/*
 * Builds the History card in Settings: a retention picker, a text-excerpt switch and a clear
 * button, each of which changes settings through the model. The picker and the switch stay in step
 * with the model through Follow. Follow fills a control at once, refills it on each
 * SettingsChanged while the control is loaded, and detaches on unload. Choosing to turn history
 * off first asks for confirmation. If the user declines, the picker returns to the saved value.
 */
using System.Windows;
using System.Windows.Controls;
using BrivaTia.Client;
using BrivaTia.Foundation;
using BrivaTia.Model;
using BrivaTia.Settings;
using static BrivaTia.Settings.SettingsKit;

namespace BrivaTia.History;

/// <summary>The History card in Settings > Privacy: how long finished transfers are kept, whether text shows in History, and clearing it.</summary>
public static class HistorySettings
{
	public static StackPanel Group(BeamModel model, Func<Window?> owner)
	{
		StackPanel panel = new();
		panel.Children.Add(Header(T.Get("settings.privacy.historyGroup")));
		// The clear button resolves its owner window when clicked, not when the card is built.
		panel.Children.Add(Card(
			Row(T.Get("settings.privacy.history"), null, Retention(model, owner)),
			Row(T.Get("settings.privacy.history.excerpt"), T.Get("settings.privacy.history.excerpt.help"), Excerpt(model, owner)),
			Row(T.Get("settings.privacy.clearHistory"), null, AutomationIds.Id(SettingsKit.Button(T.Get("settings.privacy.clearHistory"), () => HistoryActions.ClearAsync(model.Service, owner())), "Settings.ClearHistory"))));
		panel.Children.Add(Footer(T.Get("settings.privacy.history.help") + " " + T.Get("history.footer")));
		panel.Children.Add(Footer(T.Get("settings.privacy.history.sourcePaths.help")));
		return panel;
	}

	public static ComboBox Retention(BeamModel model, Func<Window?> owner)
	{
		ComboBox box = AutomationIds.Id(new ComboBox { MinWidth = 180 }, "Settings.HistoryRetention");
		// Each item keeps the raw retention value in Tag and the localized title as its content,
		// so selections are compared by tag, not by text.
		foreach (string value in HistoryRetention.All)
		{
			box.Items.Add(new ComboBoxItem { Content = Title(value), Tag = value });
		}
		// Set while code changes SelectedItem, so SelectionChanged skips those changes instead of
		// saving them as new choices.
		bool filling = false;
		Follow(box, model, () =>
		{
			filling = true;
			// With no settings loaded, the picker shows 30d; a saved value that matches no item
			// leaves the selection empty.
			string chosen = model.Settings?.HistoryRetention ?? "30d";
			box.SelectedItem = box.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string?)i.Tag == chosen);
			filling = false;
		});
		box.SelectionChanged += (_, _) =>
		{
			// A change made while filling, or choosing the value already saved, sends nothing.
			if (filling || box.SelectedItem is not ComboBoxItem item || item.Tag is not string value || value == model.Settings?.HistoryRetention) return;
			if (value == "off")
			{
				// Declining restores the saved value, or 30d when there is none, under filling so
				// the revert is not taken as a new choice.
				if (!ConfirmOff(owner()!))
				{
					filling = true;
					box.SelectedItem = box.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string?)i.Tag == (model.Settings?.HistoryRetention ?? "30d"));
					filling = false;
					return;
				}
				// Turning history off also sends HistoryClearConfirmed, because the dialog has
				// just been accepted.
				model.ChangeSettingsAsync(new SettingsChange { HistoryRetention = value, HistoryClearConfirmed = true }, owner());
			}
			else
			{
				model.ChangeSettingsAsync(new SettingsChange { HistoryRetention = value }, owner());
			}
		};
		return box;
	}

	/// <summary>The "Show text in History" switch.</summary>
	public static CheckBox Excerpt(BeamModel model, Func<Window?> owner)
	{
		// Declared before assignment so the Follow callback can refer to the box that is being
		// created.
		CheckBox? box = null;
		box = AutomationIds.Id(Kit.Toggle(model.Settings?.HistoryTextExcerpt == true, on =>
			model.ChangeSettingsAsync(new SettingsChange { HistoryTextExcerpt = on }, owner())), "Settings.HistoryExcerpt");
		Follow(box, model, () => box!.IsChecked = model.Settings?.HistoryTextExcerpt == true);
		return box;
	}

	public static bool ConfirmOff(Window owner)
	{
		MessageBoxResult answer = MessageDialog.Ask(owner, T.Get("settings.privacy.history.off.title"), T.Get("settings.privacy.history.off.text"), MessageBoxImage.Question, MessageBoxResult.Cancel, (T.Get("settings.privacy.history.off.confirm"), MessageBoxResult.OK), (T.Get("common.cancel"), MessageBoxResult.Cancel));
		// Only the confirm button counts as yes; Cancel, which is also the default result, returns
		// false.
		return answer == MessageBoxResult.OK;
	}

	/// <summary>
	/// For example, "7d" gives the day-count text for 7; any value other than the four listed is
	/// titled as forever.
	/// </summary>
	public static string Title(string value) => value switch
	{
		"off" => T.Get("settings.privacy.history.off"),
		"7d" => T.Count("settings.privacy.history.days", 7),
		"30d" => T.Count("settings.privacy.history.days", 30),
		"90d" => T.Count("settings.privacy.history.days", 90),
		_ => T.Get("settings.privacy.history.forever"),
	};

	/// <summary>
	/// fill runs at once for the initial state. Unloaded detaches the handler so a removed control
	/// is not updated. Loaded removes and re-adds the handler, so repeated loads never subscribe
	/// twice, then refills to catch any changes made while the control was unloaded.
	/// </summary>
	private static void Follow(FrameworkElement control, BeamModel model, Action fill)
	{
		fill();
		model.SettingsChanged += fill;
		control.Unloaded += (_, _) => model.SettingsChanged -= fill;
		control.Loaded += (_, _) =>
		{
			model.SettingsChanged -= fill;
			model.SettingsChanged += fill;
			fill();
		};
	}
}
