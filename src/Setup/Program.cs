/*
 * Runs a WPF setup or uninstall window and returns a process exit code. An uninstaller that is not
 * in QA verification mode and lacks "--relocated" copies itself and its sibling files to a fresh
 * temp folder, relaunches that copy and exits with 0. Otherwise a named mutex allows one instance,
 * and QA flags run checks whose failures map to exit codes 3, 4 or 5.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;

namespace BraneVia;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        var verificationMode = Config.IsQa && (args.Contains("--verify-ui") || args.Contains("--verify-install") || args.Contains("--verify-uninstall"));
        // The relaunched copy receives "--relocated", so it skips this block instead of relocating
        // again.
        if (Config.IsUninstaller && !verificationMode && !args.Contains("--relocated"))
        {
            try
            {
                var temp = Path.Combine(Path.GetTempPath(), $"MBNUninstall-{Guid.NewGuid():N}");
                Directory.CreateDirectory(temp);
                var copy = Path.Combine(temp, "MBNUninstall.exe");
                File.Copy(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName, copy);
                // The exe itself was already copied above, so it is filtered out here; copying it
                // again would make File.Copy fail on an existing file.
                foreach (var part in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "MBNUninstall.*").Where(part => !part.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)))
                    File.Copy(part, Path.Combine(temp, Path.GetFileName(part)));
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(copy, "--relocated") { UseShellExecute = false });
                return 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"حذف‌کننده اجرا نشد: {ex.Message}", "QuasaRen");
                return 1;
            }
        }

        // Verification and normal runs use different mutex names, so a verification run is not
        // blocked by an open maintenance window.
        using var mutex = new Mutex(true, "Local\\QuasaRen.Windows" + (verificationMode ? ".Verify" : ".Maintenance"), out var created);
        if (!created)
        {
            MessageBox.Show("یک پنجرهٔ نصب یا حذف دیگر باز است.", "QuasaRen");
            return 2;
        }

        try
        {
            var application = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            var shell = new SetupWindow(args);
            if (Config.IsQa && args.Contains("--verify-ui"))
            {
                // UI verification returns before application.Run, so no message loop ever starts.
                return shell.VerifyUi() ? 0 : 3;
            }

            if (Config.IsQa && args.Contains("--verify-install"))
            {
                // The check starts once the window has loaded, and Shutdown's 0 or 4 becomes the
                // value returned by application.Run.
                shell.Window.Loaded += async (_, _) => application.Shutdown(await shell.VerifyInstall() ? 0 : 4);
            }

            if (Config.IsQa && Config.IsUninstaller && args.Contains("--verify-uninstall"))
            {
                shell.Window.Loaded += async (_, _) => application.Shutdown(await shell.VerifyUninstall() ? 0 : 5);
            }

            return application.Run(shell.Window);
        }
        catch (Exception ex)
        {
            // Verification mode must never open modal dialogs.
            if (verificationMode)
            {
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "verification-error.txt"), ex.ToString());
                return 1;
            }

            MessageBox.Show((Config.IsUninstaller ? "حذف‌کننده اجرا نشد.\n" : "ستاپ اجرا نشد. فایل را دوباره دریافت کن.\n") + ex.Message, "QuasaRen");
            return 1;
        }
    }
}
