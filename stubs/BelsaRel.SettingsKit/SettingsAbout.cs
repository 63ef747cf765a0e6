// A stand-in for the maker's settings library BelsaRel.SettingsKit, which is not in this repo: the
// About section, built from the app info and texts the settings were opened with.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Styling;

namespace BelsaRel.SettingsKit;

public static class SettingsAbout
{
    public static SettingsSection Section(string title, SettingsIcon icon, string id) => new(id, title, icon, Page);

    static Control Page(SettingsView view)
    {
        var app = view.Config.App;
        var texts = view.Config.Texts;
        var dark = Application.Current?.ActualThemeVariant == ThemeVariant.Dark;
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16, Margin = new Thickness(0, 0, 0, 8) };
        if ((dark ? app.IconDark ?? app.Icon : app.Icon) is { } icon) head.Children.Add(new Image { Source = icon, Width = 64, Height = 64 });
        var name = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        name.Children.Add(Kit.Text(app.Name, 20, null, 600, false, 1.3));
        name.Children.Add(Kit.Text(string.Format(texts.VersionFormat, app.Version), 13, Kit.Text2, 400, false, 1.5));
        name.Children.Add(Kit.Text(app.Description, 13, null, 400, true, 1.5));
        if (app.CoffeeUrl is { } coffee)
        {
            var button = new Button { Content = texts.Coffee, Margin = new Thickness(0, 6, 0, 0) };
            button.Click += (_, _) => SettingsView.Open(button, coffee);
            name.Children.Add(button);
        }
        head.Children.Add(name);
        Control? Link(SettingsLink? link) => link is null ? null : SettingsUi.LinkRow(link);
        return SettingsUi.Page(
            head,
            app.Links.Count > 0 ? SettingsUi.Group(texts.Links, app.Links.Select(Link).ToArray()) : null,
            SettingsUi.Group(texts.Privacy, [SettingsUi.Row(texts.PrivacyLabel, texts.PrivacyText), Link(app.PrivacyPolicy)]));
    }
}
