namespace ElteLin.Core;

/// <summary>
/// What the window shows of one DPI-инструмент: installed and latest version, Newer (null — unknown),
/// whether it runs, and What it starts (a strategy or preset name).
/// </summary>
public sealed record EngineState(string Id, string Name, bool Installed, string Version, string Latest, bool? Newer, bool Running, string What);
