using System;
using System.Windows;
using System.Windows.Media;

namespace BrivaTia.Foundation
{
/// <summary>
/// A page of the settings window.
/// </summary>
public sealed record SettingsPage(string Id, string Title, string Glyph,
    Func<FrameworkElement> Build,
    bool FillsPage = false,
    Func<FrameworkElement>? Tools = null,
    FontFamily? GlyphFont = null);

/// <summary>
/// The settings window's colours, light and dark.
///
/// The colours go into the resources they are given, such as the settings
/// window's own rather than the whole application's, so the window can follow
/// its own appearance.
/// </summary>
public static class SettingsPalette
{
	/// <summary>
	/// Resource keys the colours are stored under in the dictionary given to Apply.
	/// </summary>
	public const string Background = "SetBackground";
	public const string Side = "SetSide";
	public const string Surface = "SetSurface";
	public const string Surface2 = "SetSurface2";
	public const string Text = "SetText";
	public const string Text2 = "SetText2";
	public const string Border = "SetBorder";
	public const string Accent = "SetAccent";
	public const string OnAccent = "SetOnAccent";
	public const string Selected = "SetSelected";
	public const string SwitchOff = "SetSwitchOff";

	static readonly (string Key, uint Light, uint Dark)[] Colours =
	{
		(Background, 0xFFF5F5F7, 0xFF1C1C1E),
		(Side, 0xFFEBEBF0, 0xFF232325),
		(Surface, 0xFFFFFFFF, 0xFF2A2A2C),
		(Surface2, 0xFFECECF0, 0xFF38383A),
		(Text, 0xFF1D1D1F, 0xFFF5F5F7),
		(Text2, 0xFF5B5B62, 0xFFA8A8AE),
		(Border, 0xFFD8D8DE, 0xFF424245),
		(Accent, 0xFF0066D6, 0xFF64B0FF),
		(OnAccent, 0xFFFFFFFF, 0xFF05172B),
		(Selected, 0xFFC5D6EC, 0xFF2D3A48),
		(SwitchOff, 0xFFA5A5A9, 0xFF6F6F73),
	};

	public static Color ColourOf(string key, bool dark)
	{
		// Throws ArgumentException for a key not in the table.
		foreach (var (name, light, darkArgb) in Colours)
			if (name == key) return FromArgb(dark ? darkArgb : light);
		throw new ArgumentException(key);
	}

	static readonly (string Key, string Shared)[] Mapped =
	{
		("TextFillColorPrimaryBrush", Text),
		("TextFillColorSecondaryBrush", Text2),
		("TextFillColorTertiaryBrush", Text2),
		("AccentTextFillColorPrimaryBrush", Accent),
		("AccentFillColorDefaultBrush", Accent),
		("DividerStrokeColorDefaultBrush", Border),
		("CardBackgroundFillColorDefaultBrush", Surface),
		("CardStrokeColorDefaultBrush", Border),
		("ControlStrokeColorDefaultBrush", Border),
	};

	public static void Apply(ResourceDictionary resources, bool dark)
	{
		// Brushes are frozen so they cannot be changed afterwards and can be shared across
		// threads.
		foreach (var (key, light, darkArgb) in Colours)
		{
			var brush = new SolidColorBrush(FromArgb(dark ? darkArgb : light));
			brush.Freeze();
			resources[key] = brush;
		}

		//	The shared template brushes point at these colours, so every
		//	control using those resources follows them.
		foreach (var (key, shared) in Mapped)
			resources[key] = resources[shared];
	}

	/// <summary>
	/// Takes 0xAARRGGBB: alpha in the top byte, then red, green and blue.
	/// </summary>
	static Color FromArgb(uint argb) => Color.FromArgb(
		(byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
}
}
