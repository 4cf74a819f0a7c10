global using Path = System.IO.Path;
global using Avalonia.Input.Platform;
