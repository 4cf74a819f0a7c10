using ElteLin.Core;
using ElteLin.Views;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;

namespace ElteLin.Tests;

/// <summary>The pages as the program builds them, clicked through with the stand-ins running.</summary>
public class PageTests
{
    [AvaloniaFact]
    public void AboutStopOnExitChipSavesTheSetting()
    {
        using var root = new TempRoot();
        using var page = new PageHost(new AboutView());
        var chip = page.Find<ToggleButton>("СТОП ПРИ ВЫХОДЕ");
        var was = Session.Settings.StopOnExit;
        PageHost.Click(chip);
        Assert.Equal(!was, Settings.Load().StopOnExit);
    }
}
