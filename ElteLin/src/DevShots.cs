/*
 * Captures PNG screenshots of the main window for each combination of language, theme, journal
 * visibility and rim value, across the window's pages, into the folder held in Dir. RunAsync reads
 * optional size and filter variables, switches state on the window, waits fixed delays so layout
 * and rendering settle, and then calls Save for each page. When the filter names traymenu or
 * byeoptions, it also renders a standalone tray menu and an options dialog, and writes the menu's
 * visual tree to a text file. The main window is closed at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Diagnostics;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using ElteLin.Views;

namespace ElteLin;

/// <summary>For screenshots to the agent: walks the window through languages/themes/rims and all the pages. Runs on
/// BRITEREL_SHOT_DIR. Optionally: BRITEREL_SHOT_ONLY=page1,page2 (page names from PageIds) and BRITEREL_SHOT_SIZE=WxH.</summary>
public static class DevShots
{
    /// <summary>
    /// Output folder for every image and the text dump; RunAsync creates it first, so it must be
    /// assigned before the run.
    /// </summary>
    public static string Dir { get; set; }

    public static async Task RunAsync(MainWindow window)
    {
        Directory.CreateDirectory(Dir);
        var size = Environment.GetEnvironmentVariable("BRITEREL_SHOT_SIZE");
        if (size != null)
        {
            // Only the form "1280x800" resizes the window; "1280X800", "1280" or non-numeric parts
            // leave the size unchanged.
            var parts = size.Split('x');
            if (parts.Length == 2 && double.TryParse(parts[0], out var w) && double.TryParse(parts[1], out var h))
            {
                window.Width = w; window.Height = h;
            }
        }
        // Entries are matched exactly as written, with no trimming, so "zapret, byedpi" would not
        // match byedpi.
        var only = Environment.GetEnvironmentVariable("BRITEREL_SHOT_ONLY")?.Split(',');
        await Task.Delay(1500);
        // Theme and rim overrides are read only together with BRITEREL_SHOT_ONLY; a full run always
        // uses the fixed four combinations.
        var themes = only != null && Environment.GetEnvironmentVariable("BRITEREL_SHOT_THEME") is { Length: > 0 } themeShots
            ? themeShots.Split(',')
            : ["dark"];
        // Unparsable rim entries are dropped silently, and parsing uses the invariant culture, so
        // "0.35" works in any locale.
        var rims = new List<double?>();
        if (only != null && Environment.GetEnvironmentVariable("BRITEREL_SHOT_RIMS") is { Length: > 0 } rs)
            foreach (var t in rs.Split(','))
                if (double.TryParse(t, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var rv)) rims.Add(rv);
        // A single null entry means the current rims are left as they are and file names get no
        // rim suffix.
        if (rims.Count == 0) rims.Add(null);
        // In filtered mode there is one combination per theme, always with Russian and no journal.
        var combos = only != null
            ? themes.Select(t => (lang: "ru", theme: t, journal: false)).ToArray()
            : [("ru", "dark", false), ("en", "dark", false), ("ru", "light", false), ("ru", "dark", true)];
        foreach (var (lang, theme, journal) in combos)
        {
            window.ApplyLanguage(lang);
            window.ApplyTheme(theme);
            window.ShowJournal(journal);
            foreach (var rim in rims)
            {
                if (rim.HasValue) App.ApplyRims(rim.Value);
                await Task.Delay(500);
                foreach (var page in window.PageIds)
                {
                    if (only != null && !only.Contains(page)) continue;
                    // Pages other than the three app pages are opened from an app page, taken from
                    // BRITEREL_SHOT_APP or else "zapret", so they show that app's context.
                    if (page is not ("zapret" or "zapret2" or "byedpi"))
                        window.Go(Environment.GetEnvironmentVariable("BRITEREL_SHOT_APP") is { Length: > 0 } app ? app : "zapret");
                    window.Go(page);
                    await Task.Delay(900);
                    // Example: rim 0.35 rounds to 35, giving "-rim035" and a file such as
                    // "zapret-ru-dark-rim035.png".
                    var suffix = rim == null ? "" : $"-rim{(int)Math.Round(rim.Value * 100):000}";
                    Save(window, Path.Combine(Dir, $"{page}-{lang}-{theme}{suffix}{(journal ? "-journal" : "")}.png"));
                }
            }
        }
        // Rims are set to 0.5 after the page loop, before the tray menu and dialog shots.
        App.ApplyRims(0.5);
        // tray menu and columns of options
        if (only?.Contains("traymenu") == true)
        {
            var menu = new MenuFlyoutPresenter { ItemsSource = window.TrayMenuItemsForShot() };
            var holder = new Window { Width = 360, Height = 320, Content = menu };
            holder.Show();
            await Task.Delay(900);
            Save(holder, Path.Combine(Dir, "traymenu-ru-dark.png"));
            var tree = new System.Text.StringBuilder();
            foreach (var v in menu.GetVisualDescendants())
            {
                // Counts the ancestors strictly between v and the menu: a direct child of the menu
                // gets depth 0 and its child gets depth 1, two spaces of indent per level.
                int depth = 0; for (var p = v.GetVisualParent(); p != null && p != menu; p = p.GetVisualParent()) depth++;
                // For shapes, the dump also records the value priority and diagnostic of
                // FillProperty and the logical parent's type.
                var extra = v is Avalonia.Controls.Shapes.Shape sh
                    ? $" fill={sh.Fill} stroke={sh.Stroke} [{sh.GetDiagnostic(Avalonia.Controls.Shapes.Shape.FillProperty).Priority} {sh.GetDiagnostic(Avalonia.Controls.Shapes.Shape.FillProperty).Diagnostic}] logical parent {((ILogical)sh).LogicalParent?.GetType().Name}"
                    : v is Border bd ? $" bg={bd.Background} border={bd.BorderBrush}" : "";
                tree.AppendLine($"{new string(' ', depth * 2)}{v.GetType().Name} #{v.Name} [{string.Join(",", v.Classes)}] {v.Bounds}{extra}");
            }
            File.WriteAllText(Path.Combine(Dir, "traymenu-tree.txt"), tree.ToString());
            foreach (var icon in new[] { "square", "power" })
            {
                var bmp = Ui.IconBitmap(icon, "TextMain", 16);
                if (bmp != null)
                {
                    bmp.Save(Path.Combine(Dir, $"icon-{icon}.png"));
                    // Appended after the tree has been written, so these lines come at the end of
                    // the same text file.
                    File.AppendAllText(Path.Combine(Dir, "traymenu-tree.txt"), $"icon {icon}: {bmp.PixelSize} dpi {bmp.Dpi} size {bmp.Size}{Environment.NewLine}");
                }
            }
            holder.Close();
        }
        if (only?.Contains("byeoptions") == true)
        {
            // The dialog is built around a new TextBox that is not placed in any window.
            var dlg = ElteLin.Views.ByeOptionsDialog.Create(new TextBox());
            dlg.Show();
            await Task.Delay(900);
            Save(dlg, Path.Combine(Dir, "byeoptions-ru-dark.png"));
            dlg.Close();
        }
        window.Close();
    }

    /// <summary>
    /// Example: an 800x600 window at scaling 1.5 renders to 1200x900 pixels at 144 DPI; Math.Max
    /// keeps a zero-sized window at 1x1.
    /// </summary>
    private static void Save(Window window, string path)
    {
        // the screen picture is scaled — size the offscreen target in physical pixels
        var renderScaling = window.RenderScaling;
        using var bmp = new RenderTargetBitmap(new PixelSize(
            Math.Max(1, (int)(window.Bounds.Width * renderScaling)), Math.Max(1, (int)(window.Bounds.Height * renderScaling))),
            new Vector(96 * renderScaling, 96 * renderScaling));
        bmp.Render(window);
        using var fs = File.Create(path);
        bmp.Save(fs);
    }
}
