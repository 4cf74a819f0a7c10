using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;

namespace ElteLin;

/// <summary>
/// For --pixel-audit DIR: walks the window kept off screen through every page and writes DIR/&lt;page&gt;.txt
/// listing each border and text block that is not on whole device pixels (its bounds at the
/// RenderScaling), then closes the window, as DevShots does for pictures.
/// </summary>
public static class DevAudit
{
    public static string? Dir { get; set; }

    public static async Task RunAsync(MainWindow window)
    {
        Directory.CreateDirectory(Dir!);
        // Layout and rendering settle first, as for the shots.
        await Task.Delay(1500);
        foreach (var page in window.PageIds)
        {
            window.Go(page);
            await Task.Delay(900);
            var scaling = window.RenderScaling;
            var off = new List<string>();
            foreach (var control in window.GetVisualDescendants().OfType<Control>())
            {
                if (control is not (Border or TextBlock) || !control.IsEffectivelyVisible
                    || control.TranslatePoint(default, window) is not { } at) continue;
                var box = new Rect(at, control.Bounds.Size) * scaling;
                if (!Whole(box.X) || !Whole(box.Y) || !Whole(box.Width) || !Whole(box.Height))
                    off.Add($"{control.GetType().Name} [{string.Join(",", control.Classes)}] {box}");
            }
            File.WriteAllLines(Path.Combine(Dir!, page + ".txt"), off);
        }
        window.Close();
    }

    private static bool Whole(double value) => Math.Abs(value - Math.Round(value)) < 0.01;
}
