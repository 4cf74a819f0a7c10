using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;

namespace ElteLin;

/// <summary>The application: the Fluent theme, the inks and styles of App.axaml, theme and font size.</summary>
public partial class App : Application
{
    private const double BaseFontSize = 13;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    /// <summary>The resources are in: the main window can be built.</summary>
    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop) desktop.MainWindow = new MainWindow();
        base.OnFrameworkInitializationCompleted();
    }

    public static void SetTheme(string id)
    {
        if (Current is { } app) app.RequestedThemeVariant = id == "light" ? ThemeVariant.Light : ThemeVariant.Dark;
    }

    /// <summary>-1, 0 or 1: a step smaller or larger than the base font size.</summary>
    public static void SetFontStep(int step)
    {
        if (Current is not { } app) return;
        app.Resources["AppFontSize"] = BaseFontSize + step * 1.5;
        app.Resources["ControlContentThemeFontSize"] = BaseFontSize + step * 1.5;
    }

    /// <summary>How strong the cards' rim lines are, 0..1.</summary>
    public static void ApplyRims(double rim)
    {
        if (Current is not { } app) return;
        foreach (var theme in app.Resources.ThemeDictionaries.Values)
            if (theme.TryGetResource("CardRim", null, out var brush) && brush is SolidColorBrush rimBrush)
                rimBrush.Opacity = rim;
    }
}
