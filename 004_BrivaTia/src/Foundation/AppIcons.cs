using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using BrivaTia.Platform;

namespace BrivaTia.Foundation;

/// <summary>The app marks, in a light and a dark variant, each in a full and a small size.</summary>
public static class AppIcons
{
    /// <summary>
    /// These URIs resolve only to assets embedded in the BrivaTia assembly.
    /// </summary>
    private const string Assets = "avares://BrivaTia/Assets/";

    /// <summary>The light-theme mark.</summary>
    private static readonly Lazy<Bitmap> s_light = new(() => Load("AppIcon.png"));

    /// <summary>The dark-theme mark.</summary>
    private static readonly Lazy<Bitmap> s_dark = new(() => Load("AppIcon-dark.png"));

    /// <summary>
    /// Small variants are picked for sizes of 40 or less; see ForSize in LogoImage.
    /// </summary>
    private static readonly Lazy<Bitmap> s_smallLight = new(() => Load("AppIconSmall.png"));
    private static readonly Lazy<Bitmap> s_smallDark = new(() => Load("AppIconSmall-dark.png"));

    /// <summary>
    /// Built from the cached bitmaps, so each mark is decoded once whether it is used as a bitmap
    /// or as a window icon.
    /// </summary>
    private static readonly Lazy<WindowIcon> s_lightIcon = new(() => new WindowIcon(s_light.Value));
    private static readonly Lazy<WindowIcon> s_darkIcon = new(() => new WindowIcon(s_dark.Value));

    public static Bitmap For(bool dark) => dark ? s_dark.Value : s_light.Value;
    public static Bitmap Small(bool dark) => dark ? s_smallDark.Value : s_smallLight.Value;

    /// <summary>The mark following <em>Avalonia's</em> resolved theme variant, not the OS.</summary>
    public static Bitmap Logo => For(Application.Current?.ActualThemeVariant == ThemeVariant.Dark);
    /// <summary>
    /// With no Application the comparison is false, so the light marks are returned.
    /// </summary>
    public static Bitmap SmallLogo => Small(Application.Current?.ActualThemeVariant == ThemeVariant.Dark);

    /// <summary>The window's own taskbar icon, following the OS colour scheme.</summary>
    public static WindowIcon WindowIcon => SystemAppearance.IsDark ? s_darkIcon.Value : s_lightIcon.Value;

    /// <summary>The mark as an <see cref="Image"/>, following the resolved variant and switching with it.</summary>
    public static Image LogoImage(double size)
    {
        var image = new Image { Width = size, Height = size, Source = ForSize(size) };

        // Subscribing on attach and unsubscribing on detach keeps the app-wide event from holding
        // a detached image. The source is refreshed on attach because the theme may have changed
        // while the image was detached.
        image.AttachedToVisualTree += (_, _) =>
        {
            image.Source = ForSize(size);
            if (Application.Current is { } app)
                app.ActualThemeVariantChanged += Follow;
        };
        image.DetachedFromVisualTree += (_, _) =>
        {
            if (Application.Current is { } app)
                app.ActualThemeVariantChanged -= Follow;
        };
        return image;

        // At 40 or less the small mark is used: size 32 gives SmallLogo, size 48 gives Logo.
        static Bitmap ForSize(double size) => size <= 40 ? SmallLogo : Logo;
        void Follow(object? sender, EventArgs e) => image.Source = ForSize(size);
    }

    /// <summary>Gives an open window the taskbar icon, per the OS colour scheme.</summary>
    public static void Apply(Window window)
    {
        // Only an asset load failure is absorbed. Other exceptions propagate.
        try { window.Icon = WindowIcon; }
        catch (IOException) { /* the window stays iconless; it still works */ }
    }

    /// <summary>
    /// Keeps Start from registering its handlers twice. Nothing resets it.
    /// </summary>
    private static bool s_started;

    /// <summary>Gives every window that shows in the taskbar, or already has an icon, the mark that
    /// matches the OS colour scheme — as each window opens, and again whenever the scheme changes.</summary>
    public static void Start()
    {
        if (s_started) return;
        s_started = true;

        Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) =>
        {
            // A window hidden from the taskbar that has no icon is left alone.
            if (window.ShowInTaskbar || window.Icon is not null) Apply(window);
        });

        SystemAppearance.Changed += () =>
        {
            // Without a classic desktop lifetime there is no window list to walk.
            if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lifetime)
                return;
            foreach (var window in lifetime.Windows)
                if (window.ShowInTaskbar || window.Icon is not null) Apply(window);
        };
    }

    /// <summary>
    /// Each call opens and decodes the asset. The Lazy fields ensure this happens once per variant.
    /// </summary>
    private static Bitmap Load(string name) => new(AssetLoader.Open(new Uri(Assets + name)));
}
