using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls.Primitives;

namespace BrivaTia.Foundation;

/// <summary>
/// Gives screen readers a name for icon-only buttons that have a text tooltip.
/// </summary>
public static class AccessibleNames
{
	public static void Start()
	{
		// A class handler on Loaded covers every ButtonBase in the app, including ones created
		// later. Start is meant to be called once, since each call registers another handler.
		EventManager.RegisterClassHandler(typeof(ButtonBase), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) => Name((ButtonBase)sender)));
	}

	private static void Name(ButtonBase button)
	{
		// A name already given stays; an icon-only button with a tooltip takes the tooltip as its name.
		if (!string.IsNullOrEmpty(AutomationProperties.GetName(button)))
		{
			return;
		}
		if (button.ToolTip is not string tip || tip.Length == 0)
		{
			return;
		}
		string? content = (button.Content as string) ?? (button.Content as System.Windows.Controls.TextBlock)?.Text;
		// Content counts as icon-only when it is empty after trimming or is made up only of
		// Private Use Area characters (U+E000 to U+F8FF), which is where icon-font glyphs sit.
		// Non-text content gives null and also takes the tooltip.
		if (content is null || content.Trim().All(c => c >= '\uE000' && c <= '\uF8FF'))
		{
			AutomationProperties.SetName(button, tip);
		}
	}
}
