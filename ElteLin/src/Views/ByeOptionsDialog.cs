/*
 * Builds a modal window that lists ciadpi command-line options, grouped and filtered by a search
 * box, and lets the user append a chosen option to a caller-supplied TextBox. Create wires
 * everything up and returns the window; Show opens it as a dialog over an owner and waits until it
 * closes. The local Fill rebuilds the list on every search change, using Row to render each
 * option. Options marked LinuxOnly are shown dimmed, with no insert button.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ElteLin.Core;

namespace ElteLin.Views;

public static class ByeOptionsDialog
{
    public static async Task Show(Window owner, TextBox target)
    {
        await Create(target).ShowDialog(owner);
    }

    public static Window Create(TextBox target)
    {
        var window = new Window
        {
            Title = Lang.T("Параметры ciadpi"),
            Width = 960,
            Height = 680,
            MinWidth = 720,
            MinHeight = 420,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
        };

        var search = Ui.Field();
        search.PlaceholderText = Lang.T("поиск: -s, disorder, TTL, SNI…");
        var list = new StackPanel { Spacing = 0 };

        // Clears and rebuilds the whole list each time. Matches come from ByeDpiOptions.Find for
        // the current text, but headings follow the order of ByeDpiOptions.Groups, and a group
        // with no matches gets no heading. If nothing was added, a single note fills the list.
        void Fill()
        {
            list.Children.Clear();
            var found = ByeDpiOptions.Find(search.Text).ToList();
            foreach (var group in ByeDpiOptions.Groups)
            {
                var items = found.Where(o => o.Group == group).ToList();
                if (items.Count == 0) continue;
                var title = Ui.Text(group, "cardtitle");
                title.Margin = new Thickness(0, 12, 0, 6);
                list.Children.Add(title);
                foreach (var option in items)
                    list.Children.Add(Row(option));
            }
            if (list.Children.Count == 0)
                list.Children.Add(Ui.Note("Ничего не найдено."));
            // Walks the list again because the rows have just been recreated, so the window-level
            // walk at the end of Create never saw them.
            Lang.Walk(list);
        }

        Control Row(ByeOption option)
        {
            var usage = new TextBlock { Text = option.Usage, FontWeight = FontWeight.SemiBold };
            var note = Ui.Note(option.Text);
            note.TextWrapping = TextWrapping.Wrap;

            Control action;
            // A LinuxOnly option gets a hint in place of a button, and its text is drawn at 0.6
            // opacity further down.
            if (option.LinuxOnly)
            {
                action = Ui.Text("не действует на Windows", "hint");
            }
            else
            {
                action = Ui.Btn("ВСТАВИТЬ", () =>
                {
                    // A null field counts as empty, and the whole field text is replaced by what
                    // Insert returns.
                    target.Text = ByeDpiOptions.Insert(target.Text ?? "", option);
                }, "small run", "Ставит в конец поля параметров: " + option.Template);
            }
            action.VerticalAlignment = VerticalAlignment.Top;

            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12,
                Margin = new Thickness(0, 6) };
            var left = new StackPanel { Spacing = 2 };
            left.Children.Add(usage);
            left.Children.Add(note);
            left.Opacity = option.LinuxOnly ? 0.6 : 1;
            Grid.SetColumn(left, 0);
            Grid.SetColumn(action, 1);
            grid.Children.Add(left);
            grid.Children.Add(action);

            var row = new Border { Child = grid };
            row.Classes.Add("row");
            return row;
        }

        search.TextChanged += (_, _) => Fill();
        var close = Ui.Btn("ЗАКРЫТЬ", () => window.Close());

        var content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
            Margin = new Thickness(16, 14),
            RowSpacing = 8,
        };

        var help = Ui.Text("Параметры ciadpi.exe: что они делают. Ключи, которые есть только в Linux, программа сама убирает из командной строки.", "note");
        help.TextWrapping = TextWrapping.Wrap;
        // With horizontal scrolling disabled, the list is held to the window width, so the
        // wrapping notes wrap instead of stretching.
        var scroll = new ScrollViewer { Content = list, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };

        Grid.SetRow(help, 0);
        Grid.SetRow(search, 1);
        Grid.SetRow(scroll, 2);
        var bottom = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        bottom.Children.Add(close);
        Grid.SetRow(bottom, 3);
        content.Children.Add(help);
        content.Children.Add(search);
        content.Children.Add(scroll);
        content.Children.Add(bottom);

        window.Content = content;
        // Builds the first list here because TextChanged only fires once the search text changes.
        Fill();
        Lang.Walk(window);
        // Escape closes the window just like the close button.
        window.KeyDown += (_, e) => { if (e.Key == Key.Escape) window.Close(); };
        return window;
    }
}
