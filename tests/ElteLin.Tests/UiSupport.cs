using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using ElteLin.Core;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(ElteLin.Tests.TestApp))]

namespace ElteLin.Tests;

/// <summary>The program's App on Avalonia's headless platform.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>A page shown as MainWindow shows it, and a person's clicks on it.</summary>
public sealed class PageHost : IDisposable
{
    public Window Window { get; }
    public List<(string Text, Level Level)> Notices { get; } = [];

    public PageHost(Control page)
    {
        Window = new Window { Content = page, Width = 1280, Height = 860 };
        Session.Owner = Window;
        Session.Notice += OnNotice;
        Window.Show();
        Dispatcher.UIThread.RunJobs();
    }

    private void OnNotice(string text, Level level) => Notices.Add((text, level));

    public static string Label(ContentControl control) => control.Content as string
        ?? (control.Content as Panel)?.GetLogicalDescendants().OfType<TextBlock>().FirstOrDefault()?.Text ?? "";

    /// <summary>The button (or chip) with this label, in the page or an open dialog.</summary>
    public T Find<T>(string label, Control? within = null) where T : ContentControl =>
        (within ?? Window).GetLogicalDescendants().OfType<T>().First(b => Label(b) == label);

    public void Click(string label, Control? within = null) => Click(Find<Button>(label, within));

    /// <summary>Clicks as a person does: once the button is enabled.</summary>
    public static void Click(Button button)
    {
        for (var i = 0; i < 400 && !button.IsEffectivelyEnabled; i++)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(50);
        }
        if (button is ToggleButton toggle) ((IToggleProvider)ControlAutomationPeer.CreatePeerForElement(toggle)).Toggle();
        else ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(button)).Invoke();
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Lets the program work until the condition holds.</summary>
    public static async Task Until(Func<bool> condition, int timeoutMs = 20000)
    {
        var until = DateTime.Now.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.Now > until) throw new TimeoutException("the page did not get there");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
    }

    /// <summary>Waits for the confirmation dialog and answers it with the button of that label.</summary>
    public async Task Answer(string label)
    {
        await Until(() => Window.OwnedWindows.Count > 0);
        Click(label, Window.OwnedWindows[^1]);
    }

    public void Dispose()
    {
        Session.Notice -= OnNotice;
        Window.Close();
    }
}
