using Avalonia;
using Avalonia.Controls;

namespace ElteLin;

/// <summary>Hairlines and key words on whole device pixels, so they stay sharp at any scaling.</summary>
public static class PixelGrid
{
    /// <summary>One device pixel at this scaling, as the Hairline and HairlineThickness resources the styles use.</summary>
    public static void Apply(double scaling)
    {
        if (Application.Current is not { } app || scaling <= 0) return;
        app.Resources["Hairline"] = 1 / scaling;
        app.Resources["HairlineThickness"] = new Thickness(1 / scaling);
    }

    /// <summary>Layout rounding keeps the text block's bounds on device pixels.</summary>
    public static void Word(TextBlock text) => text.UseLayoutRounding = true;
}
