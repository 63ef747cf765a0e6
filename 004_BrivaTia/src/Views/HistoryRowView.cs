/*
 * Builds one history card for a HistoryEntry: the title, detail, optional location and status come
 * from HistoryRules, and the row lays them out between a picture slot on the left and action
 * buttons on the right. The constructor fixes the texts first and reuses them for the visible
 * lines, the tooltips and one accessible name. It then puts a symbol in the picture slot, adds the
 * buttons and starts loading a thumbnail, which replaces the symbol only if an image comes back.
 * The action buttons hand the entry to the owning HistoryView, which also decides whether a retry
 * is offered.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using BrivaTia.Client;
using BrivaTia.Client.Resources;
using BrivaTia.Foundation;
using BrivaTia.History;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;

namespace BrivaTia.Views;

// One history card. Everything shown is derived (folder and state rules) in
// the shared model; the row only renders it.
//
// The thumbnail is loaded here rather than in the model because it needs an
// image; where there is none, the symbol stays.
sealed class HistoryRowView : Border
{
	/// <summary>
	/// Owning page: open, show in folder, retry and remove all delegate to it with this row's
	/// entry.
	/// </summary>
	readonly HistoryView _page;
	readonly StackPanel _buttons = new()
	{
		Orientation = Orientation.Horizontal,
		Spacing = 8,
		VerticalAlignment = VerticalAlignment.Center,
		Margin = new Thickness(12, 0, 0, 0),
	};
	/// <summary>
	/// Fixed 40 by 40 slot holding either the symbol or the thumbnail; ClipToBounds with the
	/// image's UniformToFill crops the picture to the rounded square.
	/// </summary>
	readonly Border _picture = new()
	{
		Width = 40,
		Height = 40,
		CornerRadius = new CornerRadius(4),
		ClipToBounds = true,
		VerticalAlignment = VerticalAlignment.Top,
		Margin = new Thickness(0, 0, 14, 0),
	};

	public HistoryEntry Entry { get; }
	/// <summary>
	/// Set just before the thumbnail request is awaited, so it stays true even when no image comes
	/// back.
	/// </summary>
	public bool AskedForPicture { get; private set; }

	public HistoryRowView(HistoryEntry entry, HistoryView page)
	{
		Entry = entry;
		_page = page;

		CornerRadius = new CornerRadius(6);
		BorderThickness = new Thickness(1);
		Padding = new Thickness(12, 10, 16, 10);
		Palette.Brush(this, BackgroundProperty, "CardBackgroundFillColorDefaultBrush");
		Palette.Brush(this, BorderBrushProperty, "CardStrokeColorDefaultBrush");

		// Computed once before any child is built, because each is used again for tooltips and the
		// automation name.
		TitleText = HistoryRules.Title(entry);
		DetailText = HistoryRules.Detail(entry);
		StatusText = HistoryRules.Status(entry);

		var text = new StackPanel { Spacing = 1 };
		text.Children.Add(new TextBlock
		{
			Text = TitleText,
			FontWeight = FontWeight.SemiBold,
			TextTrimming = TextTrimming.CharacterEllipsis,
		});
		var detail = Ui.Secondary(DetailText);
		detail.TextWrapping = TextWrapping.NoWrap;
		detail.TextTrimming = TextTrimming.CharacterEllipsis;
		ToolTip.SetTip(detail, DetailText);
		text.Children.Add(detail);

		// Files mode: where and when it moved. This line is clipped, the
		// tooltip is not.
		var where = HistoryRules.Where(entry);
		if (where is not null)
		{
			var line = Ui.Secondary(where);
			line.TextWrapping = TextWrapping.NoWrap;
			line.TextTrimming = TextTrimming.CharacterEllipsis;
			ToolTip.SetTip(line, where);
			text.Children.Add(line);
		}

		var status = Ui.Secondary(StatusText);
		// Only the Failed state gets the critical brush; every other state keeps the secondary
		// text colour.
		if (entry.State == TransferState.Failed)
		{
			Palette.Brush(status, TextBlock.ForegroundProperty, "SystemFillColorCriticalBrush");
		}
		text.Children.Add(status);

		ShowSymbol();
		FillButtons();

		// The text panel is added last so the DockPanel lets it fill the width left between the
		// picture and the buttons.
		var layout = new DockPanel();
		DockPanel.SetDock(_picture, Dock.Left);
		layout.Children.Add(_picture);
		DockPanel.SetDock(_buttons, Dock.Right);
		layout.Children.Add(_buttons);
		layout.Children.Add(text);
		Child = layout;

		// One name for screen readers.
		AutomationProperties.SetName(this, $"{TitleText}, {DetailText}, {StatusText}");

		// Not awaited, so the constructor returns with the symbol showing until an image arrives.
		LoadPictureAsync();
	}

	public string TitleText { get; }
	public string DetailText { get; }
	public string StatusText { get; }

	public IEnumerable<Button> Buttons => _buttons.Children.OfType<Button>();

	// Until the image arrives (and where there is none).
	void ShowSymbol()
	{
		// Text and Link kinds each have their own glyph; any other kind picks the folder glyph
		// when the category is Folders, otherwise a glyph chosen by direction, so a received file
		// outside Folders gets the Receive one.
		var glyph = Entry.Kind switch
		{
			HistoryKind.Text => "\uE558",
			HistoryKind.Link => "\uF4E5",
			_ => Entry.Category == HistoryCategory.Folders ? "\uF419"
				: Entry.Direction == TransferDirection.Receive ? "\uF151"
				: "\uF1A5",
		};
		var symbol = Ui.Icon(glyph, 20);
		symbol.HorizontalAlignment = HorizontalAlignment.Center;
		symbol.TextAlignment = TextAlignment.Center;
		// This fill belongs to the symbol; a loaded image sets the slot back to transparent.
		Palette.Brush(_picture, BackgroundProperty, "SubtleFillColorSecondaryBrush");
		_picture.Child = symbol;
	}

	async Task LoadPictureAsync()
	{
		// No thumbnail path means no request and AskedForPicture stays false.
		var path = HistoryRules.ThumbnailPath(Entry);
		if (path is null)
		{
			return;
		}
		AskedForPicture = true;

		var loaded = await HistoryView.Thumbnails.GetAsync(path, true);
		if (loaded.Image is { } image)
		{
			_picture.Background = Brushes.Transparent;
			_picture.Child = new Image { Source = image, Stretch = Stretch.UniformToFill };
		}
	}

	void FillButtons()
	{
		// Computed once: it gates the Open button and decides whether Show in folder carries the
		// explanatory tooltip.
		var opens = HistoryRules.OpensSafely(Entry);

		// The most useful action comes first: open the file.
		if (opens && HistoryRules.OpenTarget(Entry) is not null)
		{
			var open = Ui.Button(Strings.Get("history.open"), () => _page.OpenAsync(Entry));
			AutomationProperties.SetAutomationId(open, "historyOpen");
			_buttons.Children.Add(open);
		}

		if (HistoryRules.Showable(Entry) is not null)
		{
			var show = Ui.Button(Strings.Get("history.showInFolder"),
				() => _page.ShowInFolderAsync(Entry));
			AutomationProperties.SetAutomationId(show, "historyShow");
			if (!opens)
			{
				// Why it is here rather than "Open".
				ToolTip.SetTip(show, Strings.Get("history.open.reveal.help"));
			}
			_buttons.Children.Add(show);
		}

		if (_page.CanRetry(Entry))
		{
			var retry = Ui.Button(Strings.Get("history.retry"), () => _page.RetryAsync(Entry));
			AutomationProperties.SetAutomationId(retry, "historyRetry");
			_buttons.Children.Add(retry);
		}

		// The click action is empty; the menu comes from the flyout attached below.
		var more = Ui.GlyphButton("\uE825", Strings.Get("TitleBar_More"), () => { });
		AutomationProperties.SetAutomationId(more, "historyMore");

		var remove = new MenuItem { Header = Strings.Get("history.remove") };
		ToolTip.SetTip(remove, Strings.Get("history.remove.help"));
		AutomationProperties.SetName(remove, Strings.Get("history.remove"));
		remove.Click += (_, _) => _page.RemoveAsync(Entry);
		// Kept so code outside the row can reach the Remove item, which lives in the flyout rather
		// than among the buttons.
		RemoveItem = remove;

		var flyout = new MenuFlyout();
		flyout.Items.Add(remove);
		more.Flyout = MenuPlacement.DropDown(flyout, more);
		_buttons.Children.Add(more);
	}

	public MenuItem RemoveItem { get; private set; }
}
