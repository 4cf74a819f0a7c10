using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using ElteLin.Core;

namespace ElteLin;

/// <summary>
/// Building blocks of the pages: buttons, chips, fields, cards and stacks, and inks (brushes of
/// App.axaml by name) that follow the theme. Labels may carry an icon: "icon:NAME|TEXT" or
/// "brand:NAME|TEXT".
/// </summary>
public static class Ui
{
    public static Button Btn(string text, Action onClick, string cls = "", string? tip = null, string? icon = null)
    {
        var button = new Button { Content = Label(icon is null ? text : "icon:" + icon + "|" + text, 13) };
        button.Click += (_, _) => onClick();
        AddClasses(button, cls);
        if (tip is not null) ToolTip.SetTip(button, tip);
        return button;
    }

    /// <summary>A toggle chip; on — a setting switch, drawn as one.</summary>
    public static ToggleButton Chip(string label, string? tip = null, bool on = false)
    {
        var chip = new ToggleButton { Content = Label(label, 12) }.Classed("chip");
        if (on) chip.Classes.Add("switch");
        if (tip is not null) ToolTip.SetTip(chip, tip);
        return chip;
    }

    public static TextBlock Text(string text, string? cls = null)
    {
        var block = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
        AddClasses(block, cls);
        return block;
    }

    public static TextBlock Note(string text = "") => Text(text, "note");

    /// <summary>A text field; mono — several lines of monospaced text; height 0 — as tall as its text.</summary>
    public static TextBox Field(bool mono = false, double height = 0, double marginRight = 8)
    {
        var box = new TextBox { Margin = new Thickness(0, 0, marginRight, 0), AcceptsReturn = mono, TextWrapping = mono ? TextWrapping.Wrap : TextWrapping.NoWrap }.Classed("field");
        if (mono) box.Classes.Add("mono");
        if (height > 0) box.Height = height;
        return box;
    }

    /// <summary>A bordered card: the title (its tooltip is tip), extra at the title's right, then the content.</summary>
    public static Border Card(string title, Control content, string? tip = null, Control? extra = null)
    {
        var head = new DockPanel();
        if (extra is not null)
        {
            DockPanel.SetDock(extra, Dock.Right);
            head.Children.Add(extra);
        }
        var caption = Text(title, "cardtitle");
        if (tip is not null) ToolTip.SetTip(caption, tip);
        head.Children.Add(caption);
        return new Border { Child = VStack(10, head, content) }.Classed("card");
    }

    public static StackPanel VStack(double spacing, params Control[] children) => Stack(Orientation.Vertical, spacing, children);

    public static StackPanel HStack(double spacing, params Control[] children)
    {
        foreach (var child in children) child.VerticalAlignment = VerticalAlignment.Center;
        return Stack(Orientation.Horizontal, spacing, children);
    }

    public static WrapPanel Wrap(params Control[] children)
    {
        var panel = new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 6, LineSpacing = 6 };
        panel.Children.AddRange(children);
        return panel;
    }

    public static Border Rule() => new Border().Classed("rule");

    public static void Tip(Control target, string tip) => ToolTip.SetTip(target, tip);

    /// <summary>How long ago, in words.</summary>
    public static string Ago(DateTime time)
    {
        var span = DateTime.Now - time;
        return span.TotalMinutes < 1 ? Lang.T("только что")
            : span.TotalHours < 1 ? Lang.F("{0} мин назад", (int)span.TotalMinutes)
            : span.TotalDays < 1 ? Lang.F("{0} ч назад", (int)span.TotalHours)
            : Lang.F("{0} дн назад", (int)span.TotalDays);
    }

    /// <summary>A button with only an icon; on — the pinned look.</summary>
    public static Button IconBtn(string icon, Action onClick, string? cls = null, string? tip = null, bool on = false, double size = 14)
    {
        var button = new Button { Content = Icon(icon, size, false) }.Classed("icon");
        button.Click += (_, _) => onClick();
        AddClasses(button, cls);
        if (on) button.Classes.Add("on");
        if (tip is not null) ToolTip.SetTip(button, tip);
        return button;
    }

    public static Ellipse Dot(string ink, double size)
    {
        var dot = new Ellipse { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };
        SetDot(dot, ink);
        return dot;
    }

    public static void SetDot(Ellipse dot, string ink) => Paint(dot, Shape.FillProperty, ink);

    public static void Ink(TextBlock text, string ink) => Paint(text, TextBlock.ForegroundProperty, ink);

    public static string LevelInk(Level level) => level switch
    {
        Level.Ok => "Run",
        Level.Warn => "AmberInk",
        Level.Bad => "BurnInk",
        _ => "TextMuted",
    };

    /// <summary>Binds a brush property to an ink of the theme, so it changes with the theme.</summary>
    public static void Paint(AvaloniaObject target, AvaloniaProperty property, string ink)
    {
        if ((target as IResourceHost ?? Application.Current) is { } host)
            target.Bind(property, host.GetResourceObservable(ink));
    }

    public static void SetClass(StyledElement target, string cls, bool on) => target.Classes.Set(cls, on);

    /// <summary>Changes a Btn's text, keeping its icon.</summary>
    public static void SetLabel(Button button, string text)
    {
        if (button.Content is Panel panel && panel.Children.OfType<TextBlock>().FirstOrDefault() is { } label) label.Text = text;
        else button.Content = text;
    }

    /// <summary>
    /// The program ships no icon art, so an icon is a blank placeholder of its size; filled and ink
    /// say how a drawn one would look.
    /// </summary>
    public static Control Icon(string name, double size, bool filled, string? ink = null)
    {
        var icon = new Border { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center, Tag = name }.Classed("icon");
        if (filled) icon.Classes.Add("filled");
        return icon;
    }

    /// <summary>A blank picture of the asked size for a menu row (no icon art ships); null where no renderer is there.</summary>
    public static Bitmap? IconBitmap(string icon, string ink, int size = 16)
    {
        try { return new WriteableBitmap(new PixelSize(size, size), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul); }
        catch { return null; }
    }

    public static void PixelWord(TextBlock text) => PixelGrid.Word(text);

    /// <summary>The label of a navigation button.</summary>
    public static Control Label(string text) => new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center }.Classed("label");

    public static T Classed<T>(this T target, string cls) where T : StyledElement
    {
        target.Classes.Add(cls);
        return target;
    }

    /// <summary>A label as button or chip content: plain text, or an icon and its text.</summary>
    private static object Label(string label, double iconSize)
    {
        var prefix = label.StartsWith("icon:") ? 5 : label.StartsWith("brand:") ? 6 : 0;
        if (prefix == 0) return label;
        var bar = label.IndexOf('|');
        var name = bar < 0 ? label[prefix..] : label[prefix..bar];
        var text = bar < 0 ? "" : label[(bar + 1)..];
        var row = HStack(6, Icon(name, iconSize, false));
        if (text.Length > 0) row.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return row;
    }

    private static void AddClasses(StyledElement target, string? cls)
    {
        foreach (var one in (cls ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)) target.Classes.Add(one);
    }

    private static StackPanel Stack(Orientation orientation, double spacing, Control[] children)
    {
        var panel = new StackPanel { Orientation = orientation, Spacing = spacing };
        panel.Children.AddRange(children);
        return panel;
    }

    /// <summary>A row of chips of which one is selected.</summary>
    public sealed class ChipGroup
    {
        private readonly List<(string Id, ToggleButton Chip)> _chips = [];

        /// <summary>keys — the arrow keys move the selection; wrap — the row wraps.</summary>
        public ChipGroup(IEnumerable<(string Id, string Label, string Tip)> items, string selected, bool keys = false, bool wrap = false)
        {
            Panel = wrap ? new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 4, LineSpacing = 4 }
                : new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            Panel.Classes.Add("chips");
            foreach (var (id, label, tip) in items)
            {
                var chip = Chip(label, tip);
                chip.Click += (_, _) => Select(id);
                _chips.Add((id, chip));
                Panel.Children.Add(chip);
            }
            Select(selected, false);
            if (keys) Panel.KeyDown += OnKey;
        }

        public Panel Panel { get; }
        public string Selected { get; private set; } = "";
        /// <summary>The user picked another chip.</summary>
        public event Action<string>? Changed;

        /// <summary>Selects a chip; persist — also tells Changed.</summary>
        public void Select(string id, bool persist = true)
        {
            var changed = id != Selected;
            Selected = id;
            foreach (var (key, chip) in _chips) chip.IsChecked = key == id;
            if (persist && changed) Changed?.Invoke(id);
        }

        private void OnKey(object? sender, KeyEventArgs e)
        {
            if (e.Key is not (Key.Left or Key.Right) || _chips.Count == 0) return;
            var at = _chips.FindIndex(c => c.Id == Selected);
            var next = _chips[((at < 0 ? 0 : at) + (e.Key == Key.Right ? 1 : -1) + _chips.Count) % _chips.Count];
            Select(next.Id);
            next.Chip.Focus();
            e.Handled = true;
        }
    }
}
