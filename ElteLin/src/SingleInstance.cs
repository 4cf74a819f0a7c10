using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using ElteLin.Core;

namespace ElteLin;

/// <summary>
/// Один экземпляр на каталог программы; второй запуск показывает окно первого.
/// </summary>
internal static class SingleInstance
{
    private static Mutex? _mutex;
    private static EventWaitHandle? _show;

    // Разрешает первому экземпляру вывести своё окно на передний план.
    [DllImport("user32.dll", EntryPoint = "AllowSetForegroundWindow")]
    private static extern bool AllowSetForegroundWindow(int processId);

    private static string Name()
    {
        // Пути в верхнем и нижнем регистре мьютекс счёл бы разными приложениями.
        var root = Path.GetFullPath(Paths.Root)
            .TrimEnd('\\', '/').ToLowerInvariant();
        // The name uses the first 16 hex characters of the SHA-256 of the normalised path, and the
        // Local prefix limits it to the current session.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(root)));
        return @"Local\ElteLin-" + hash[..16];
    }

    public static bool Claim()
    {
        try
        {
            var name = Name();
            // Ownership is requested at creation; owned is false when another process already
            // created the mutex.
            _mutex = new Mutex(true, name, out bool owned);
            if (owned)
            {
                // An auto-reset event releases one wait per Set, so each second start produces one
                // show call.
                _show = new EventWaitHandle(false, EventResetMode.AutoReset, name + "-show");
                return true;
            }
            // Первый экземпляр уже работает: просим его показать окно.
            _mutex.Dispose(); _mutex = null;
            // -1 lets any process take the foreground, so the first instance can raise its window.
            AllowSetForegroundWindow(-1);
            if (EventWaitHandle.TryOpenExisting(name + "-show", out var showEvent))
                using (showEvent) showEvent.Set();
            return false;
        }
        catch
        {
            // Без мьютекса запуск продолжается как есть.
            return true;
        }
    }

    /// <summary>
    /// Показывает окно по сигналу второго запуска.
    /// </summary>
    public static void Listen(Action show)
    {
        var handle = _show;
        if (handle == null) return;
        // The thread lives as long as the process, and show runs on this background thread, not on
        // the interface thread.
        new Thread(() => { while (handle.WaitOne()) show(); })
        {
            IsBackground = true,
            Name = "a second start",
        }.Start();
    }
}
