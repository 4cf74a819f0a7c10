using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.LogicalTree;

namespace ElteLin.Core;

/// <summary>
/// Перевод интерфейса. Исходные строки — русские; английские берутся из словаря lang.en.json рядом с программой,
/// а строка без записи остаётся русской.
/// </summary>
public static class Lang
{
    private static readonly Lazy<Dictionary<string, string>> English = new(LoadEnglish);

    /// <summary>Для каждого переведённого свойства — исходный текст и то, что показано сейчас.</summary>
    private static readonly ConditionalWeakTable<AvaloniaObject, Dictionary<AvaloniaProperty, (string Source, string Shown)>> Sources = new();

    private static readonly List<WeakReference<TextBlock>> Followed = new();

    private static readonly AvaloniaProperty[] TextProperties =
    [
        TextBlock.TextProperty, ContentControl.ContentProperty, HeaderedContentControl.HeaderProperty,
        HeaderedItemsControl.HeaderProperty, TextBox.PlaceholderTextProperty, ToolTip.TipProperty, Window.TitleProperty,
    ];

    /// <summary>Текущий язык: "ru" или "en".</summary>
    public static string Code { get; private set; } = "ru";

    public static event Action? Changed;

    public static void Set(string code)
    {
        Code = code == "en" ? "en" : "ru";
        lock (Followed)
        {
            Followed.RemoveAll(w => !w.TryGetTarget(out _));
            foreach (var weak in Followed)
                if (weak.TryGetTarget(out var text)) Translate(text, TextBlock.TextProperty);
        }
        Changed?.Invoke();
    }

    /// <summary>Текст из нескольких строк без записи целиком переводится по строкам.</summary>
    public static string T(string text) =>
        Code != "en" || text.Length == 0 ? text
        : English.Value.TryGetValue(text, out var english) ? english
        : text.Contains('\n') ? string.Join("\n", text.Split('\n').Select(T)) : text;

    public static string F(string format, params object?[] args) =>
        string.Format(CultureInfo.CurrentCulture, T(format), args);

    /// <summary>Этот TextBlock переводится и при следующих сменах языка, и всякий раз, когда код меняет его текст.</summary>
    public static void Follow(TextBlock text)
    {
        lock (Followed) Followed.Add(new WeakReference<TextBlock>(text));
        Translate(text, TextBlock.TextProperty);
        // The code sets such a text again later (page hints, dialog messages): each new text is translated too.
        text.PropertyChanged += (_, e) => { if (e.Property == TextBlock.TextProperty) Translate(text, TextBlock.TextProperty); };
    }

    /// <summary>Переводит все тексты дерева: надписи, кнопки, подсказки, заголовки.</summary>
    public static void Walk(Control root)
    {
        foreach (var property in TextProperties)
            if (property.OwnerType.IsInstanceOfType(root) || property == ToolTip.TipProperty)
                Translate(root, property);
        foreach (var child in root.GetLogicalChildren().OfType<Control>().ToList())
            Walk(child);
        if (ToolTip.GetTip(root) is Control tip) Walk(tip);
    }

    /// <summary>
    /// Текст, который код сменил после прошлого перевода, становится новым исходным, поэтому
    /// возврат к русскому всегда даёт то, что написано в коде.
    /// </summary>
    private static void Translate(AvaloniaObject target, AvaloniaProperty property)
    {
        if (target.GetValue(property) is not string current || current.Length == 0) return;
        var known = Sources.GetOrCreateValue(target);
        var source = known.TryGetValue(property, out var was) && was.Shown == current ? was.Source : current;
        var shown = T(source);
        known[property] = (source, shown);
        if (shown != current) target.SetValue(property, shown);
    }

    private static Dictionary<string, string> LoadEnglish()
    {
        try
        {
            var file = Path.Combine(AppContext.BaseDirectory, "lang.en.json");
            if (File.Exists(file)) return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) ?? new();
        }
        catch (Exception e) { Log.Warn("lang.en.json: " + e.Message); }
        return new();
    }
}
