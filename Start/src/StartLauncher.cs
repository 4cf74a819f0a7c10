/*
 * Finds App\ElteLin.exe under the launcher's own folder and starts it through the shell, showing a
 * message box when it is missing or cannot be started.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

static class StartLauncher {
    [STAThread]
    static int Main(string[] args) {
        string basePath = AppDomain.CurrentDomain.BaseDirectory;
        // BaseDirectory can end with a separator; trimming it gives a root used both to build the
        // path and as the child's working directory.
        string root = basePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string app = Path.Combine(Path.Combine(root, "App"), "ElteLin.exe");

        // The self-test only checks that the executable exists and returns 0 or 1, without
        // starting anything or showing a window.
        if (args.Length == 1 && string.Equals(args[0], "--self-test", StringComparison.OrdinalIgnoreCase)) {
            return File.Exists(app) ? 0 : 1;
        }

        if (!File.Exists(app)) {
            ShowError("App\\ElteLin.exe was not found next to Start.exe.\r\n" +
                      "Build it with builder_main.cmd, step [01] BUILD APP.\r\n\r\n" +
                      "Рядом со Start.exe нет App\\ElteLin.exe.\r\n" +
                      "Соберите программу: builder_main.cmd, шаг [01] BUILD APP.");
            // Exit code 2 marks a missing executable, apart from a launch failure, which returns
            // 1.
            return 2;
        }

        try {
            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = app;
            info.WorkingDirectory = root;
            info.UseShellExecute = true;
            // The Process handle is disposed at once, so the launcher does not wait for the app to
            // exit.
            using (Process.Start(info)) { }
            return 0;
        } catch (Exception ex) {
            Win32Exception win32 = ex as Win32Exception;
            // A Win32 error with native code 1223 still returns 1 but shows no message box.
            if (win32 == null || win32.NativeErrorCode != 1223) {
                ShowError("Could not start ElteLin.\r\n\r\n" +
                          "Не удалось запустить ElteLin.\r\n\r\n" + ex.Message);
            }
            return 1;
        }
    }

    static void ShowError(string message) {
        MessageBox.Show(message, "ElteLin", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
}
