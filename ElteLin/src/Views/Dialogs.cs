/*
 * Static helpers that open modal windows and native file pickers over an owner window. Confirm and
 * Info each build a small non-resizable window centred on the owner, pass it to Lang.Walk, close
 * it on certain keys, and await ShowDialog until it closes. The picker methods wrap the owner's
 * StorageProvider and return a local file system path, or null when nothing usable was chosen.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using ElteLin.Core;
using System.Threading.Tasks;

namespace ElteLin.Views;

/// <summary>Modal windows and file pickers.</summary>
public static class Dialogs
{
    /// <summary>Confirmation. Esc cancels.</summary>
    public static async Task<bool> Confirm(Window owner, string text, string yes, bool danger = false)
    {
        // Only the confirm button sets this. Cancel, Esc and the window's own close button all
        // leave it false.
        var result = false;
        var win = new Window
        {
            Title = "ElteLin", SizeToContent = SizeToContent.WidthAndHeight, MinWidth = 420,
            MaxWidth = 640, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
        };

        var msg = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 580 };
        Lang.Follow(msg);

        // The danger flag only switches the button's style class; the dialog behaves the same
        // either way.
        var ok = Ui.Btn(yes, () => { result = true; win.Close(); }, danger ? "danger" : "run");
        var no = Ui.Btn("ОТМЕНА", () => win.Close());

        win.Content = new StackPanel
        {
            Margin = new Thickness(20, 18), Spacing = 16,
            Children =
            {
                msg,
                new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { ok, no } },
            },
        };
        Lang.Walk(win);
        win.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) win.Close(); };

        // Completes when the window closes, and only then is the captured result read.
        await win.ShowDialog(owner);
        return result;
    }

    /// <summary>A message in a read-only text box, for captured command output.</summary>
    public static async Task Info(Window owner, string text)
    {
        var win = new Window
        {
            Title = "ElteLin", SizeToContent = SizeToContent.WidthAndHeight, MinWidth = 420,
            MaxWidth = 720, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
        };

        // A read-only TextBox keeps captured output selectable, and MaxHeight keeps long output
        // from growing the window past 420 pixels.
        var tb = new TextBox { Text = text, Classes = { "field" },
            TextWrapping = TextWrapping.Wrap, MaxWidth = 660, MaxHeight = 420, IsReadOnly = true, AcceptsReturn = true };

        win.Content = new StackPanel
        {
            Margin = new Thickness(20, 18), Spacing = 16,
            Children =
            {
                tb,
                new StackPanel { HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { Ui.Btn("ПОНЯТНО", () => win.Close(), "run") } },
            },
        };
        Lang.Walk(win);
        // Either key dismisses the window, matching the single acknowledgement button.
        win.KeyDown += (_, e) => { if (e.Key is Avalonia.Input.Key.Enter or Avalonia.Input.Key.Escape) win.Close(); };
        await win.ShowDialog(owner);
    }

    public static async Task<string?> PickFolder(Window owner, string title)
    {
        var folders = await owner.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title, AllowMultiple = false,
        });
        // A cancelled picker returns an empty list. TryGetLocalPath can also yield null when the
        // chosen item has no local path.
        return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
    }

    public static async Task<string?> PickFile(Window owner, string title, string filterName, params string[] patterns)
    {
        var files = await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title, AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType(Lang.T(filterName)) { Patterns = patterns },
                FilePickerFileTypes.All,
            },
        });
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }

    public static async Task<string?> SaveFile(Window owner, string title, string suggestedName, string extension, string filterName)
    {
        var file = await owner.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title, SuggestedFileName = suggestedName, DefaultExtension = extension,
            FileTypeChoices = new[] { new FilePickerFileType(Lang.T(filterName)) { Patterns = new[] { "*." + extension } } },
        });
        // Cancelling the save dialog yields a null file, which becomes a null result.
        return file?.TryGetLocalPath();
    }
}
