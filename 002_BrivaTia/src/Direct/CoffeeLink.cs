using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using BrivaTia.Foundation;

namespace BrivaTia.Direct;

/// <summary>The "buy me a coffee" link at the foot of Settings: the Coffee jump on the home page, in the interface language.</summary>
public sealed class CoffeeLink : TextBlock
{
    public CoffeeLink()
    {
        var link = new Hyperlink(new Run(T.Get("menu.coffee"))) { TextDecorations = null };
        link.Click += (_, _) => Website.Open(Website.CoffeeUrl(CultureInfo.CurrentUICulture));
        Inlines.Add(link);
        FontSize = 12;
        TextWrapping = TextWrapping.Wrap;
        AutomationIds.Id(this, "Settings.Coffee");
    }
}

/// <summary>
/// The install-count rows of Settings: whether this copy is counted, and the anonymous id it is
/// counted under (made on first use, shown so a person can quote it).
/// </summary>
public static class InstallationIdSettings
{
    public static IEnumerable<UIElement> Section()
    {
        var preferences = Preferences.Shared;
        var id = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        id.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        void Refresh() => id.Text = preferences.CountInstallation
            ? T.Format("settings.installCount.id", preferences.InstallId ??= Guid.NewGuid().ToString("N"))
            : T.Get("settings.installCount.off");
        Refresh();
        var toggle = Settings.Kit.Toggle(preferences.CountInstallation, on => { preferences.CountInstallation = on; InstallCount.SwitchChanged(); Refresh(); });
        AutomationIds.Id(toggle, "Settings.CountInstallation");
        return
        [
            Settings.SettingsKit.Header(T.Get("settings.installCount")),
            Settings.SettingsKit.Card(Settings.SettingsKit.Row(T.Get("settings.installCount.row"), T.Get("settings.installCount.help"), toggle)),
            id,
        ];
    }
}
