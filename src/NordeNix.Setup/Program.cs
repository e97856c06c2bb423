/*
 * Installs, updates or removes a per-user copy of the radio app under the local application data
 * Programs folder. Main reads the command-line switches. /uninstall runs a windowless removal and
 * returns; otherwise a dialog opens, and with /update it first stops running copies of the app.
 * Once the dialog is shown, InstallAsync unpacks the embedded zip payload, creates desktop and
 * Start menu shortcuts, copies the running setup executable into the install folder, registers
 * that copy under the current user's Uninstall key, and starts the app. Uninstall reverses these
 * steps using the same shortcut names, registry key and folder, so those values must match in both
 * paths.
 */
using System.Reflection;
using Microsoft.Win32;

internal static class Program
{
    private const string AppName = "Szigetség Rádió";
    /// <summary>
    /// Shared by install and uninstall. This folder and the HKCU Uninstall key are both per-user
    /// locations.
    /// </summary>
    private static readonly string InstallDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "NordeNix");

    /// <summary>
    /// Windows Forms and the WScript.Shell COM object created in InstallAsync both need a
    /// single-threaded apartment.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        // Checked before any UI setup, so uninstalling opens no window. The match ignores case,
        // and if both switches are given, /uninstall wins.
        if (Array.Exists(args, a => string.Equals(a, "/uninstall", StringComparison.OrdinalIgnoreCase)))
        {
            Uninstall();
            return;
        }

        bool updateMode = Array.Exists(args, a =>
            string.Equals(a, "/update", StringComparison.OrdinalIgnoreCase));

        // Must run before the form is constructed, because SetCompatibleTextRenderingDefault is
        // only allowed before the first window is created.
        ApplicationConfiguration.Initialize();
        using var form = new InstallerForm(updateMode);
        Application.Run(form);
    }

    /// <summary>
    /// Every step sits inside one outer try with an empty catch. An exception in any step quietly
    /// skips the steps after it, and the user sees no message.
    /// </summary>
    private static void Uninstall()
    {
        try
        {
            // Running copies of the app are asked to close first so they do not hold files in the
            // folder being deleted. Each process has its own try, so a failure on one does not
            // stop the others from being handled.
            foreach (var process in System.Diagnostics.Process.GetProcessesByName("NordeNix"))
            {
                try
                {
                    if (!process.HasExited)
                    {
                        process.CloseMainWindow();
                    }

                    // A false result from WaitForExit means the process is still running after 3
                    // seconds. Checking HasExited again avoids killing a process that exited just
                    // at that moment.
                    if (!process.WaitForExit(3000) && !process.HasExited)
                    {
                        process.Kill();
                    }
                }
                catch
                {
                }
                finally
                {
                    process.Dispose();
                }
            }

            string desktopShortcut = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Desktop), AppName + ".lnk");
            string startMenuShortcut = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", AppName + ".lnk");
            foreach (var shortcut in new[] { desktopShortcut, startMenuShortcut })
            {
                // File.Delete does not throw for a missing file, so a shortcut the user already
                // removed does not break the uninstall.
                File.Delete(shortcut);
            }

            // With throwOnMissingSubKey set to false, running the uninstall a second time does not
            // throw here.
            Registry.CurrentUser.DeleteSubKeyTree(
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall\NordeNix", throwOnMissingSubKey: false);

            if (Directory.Exists(InstallDir))
            {
                // The install folder holds NordeNix-Setup.exe, the copy that is running this
                // uninstall, so it cannot be removed from here. A detached cmd waits two seconds
                // for this process to exit and then deletes the folder.
                string command = "timeout /t 2 /nobreak >nul & rmdir /s /q \"" + InstallDir + "\"";
                // The window is hidden and the shell is not used. Main then returns, which frees
                // the running executable so rmdir can delete it after the delay.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe", "/c " + command)
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
                });
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Runs the install as soon as the window appears and refuses to close until the install
    /// finishes or fails.
    /// </summary>
    private sealed class InstallerForm : Form
    {
        private readonly Label _status;
        private readonly Label _detail;
        private readonly ProgressBar _progress;
        private readonly Button _close;
        private readonly bool _updateMode;
        /// <summary>
        /// Starts as true, so closing is refused from construction until the finally block in
        /// InstallAsync clears it.
        /// </summary>
        private bool _installing = true;

        public InstallerForm(bool updateMode)
        {
            _updateMode = updateMode;
            Text = AppName + " telepítő";
            Icon = SystemIcons.Application;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(520, 230);

            _status = new Label
            {
                AutoSize = false,
                Left = 30,
                Top = 28,
                Width = 460,
                Height = 32,
                Font = new Font("Segoe UI", 14F, FontStyle.Bold),
                Text = updateMode ? "Frissítés folyamatban…" : "Telepítés folyamatban…"
            };
            _detail = new Label
            {
                AutoSize = false,
                Left = 30,
                Top = 72,
                Width = 460,
                Height = 34,
                ForeColor = Color.DimGray,
                Text = "A csomag előkészítése…"
            };
            _progress = new ProgressBar
            {
                Left = 30,
                Top = 122,
                Width = 460,
                Height = 24,
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 25
            };
            _close = new Button
            {
                Left = 370,
                Top = 174,
                Width = 120,
                Height = 32,
                Text = "Befejezés",
                Enabled = false
            };
            _close.Click += (_, _) => Close();

            Controls.AddRange(new Control[] { _status, _detail, _progress, _close });
            // InstallAsync catches every exception itself, so nothing escapes this async event
            // handler.
            Shown += async (_, _) => await InstallAsync();
            // Cancelling here blocks the title-bar close button and Alt+F4 while files are being
            // written.
            FormClosing += (_, e) => { if (_installing) e.Cancel = true; };
        }

        private async Task InstallAsync()
        {
            try
            {
                // In update mode, running copies are stopped before extraction overwrites their
                // files.
                if (_updateMode)
                {
                    SetDetail("A futó rádió leállítása…");
                    StopRunningRadio();
                }

                Directory.CreateDirectory(InstallDir);
                SetDetail("A rádió fájljainak kibontása…");

                // The resource name must match the embedded payload. If the resource is missing,
                // the exception message reaches the detail label through the catch block.
                using var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("NordeNix.Setup.payload.zip")
                    ?? throw new InvalidOperationException("A telepítőcsomag hiányzik.");
                // ExtractToDirectory takes a file path, so the stream is written to a temporary
                // file first. The GUID in the name keeps separate runs from colliding.
                string tempZip = Path.Combine(Path.GetTempPath(), $"galtavio-{Guid.NewGuid():N}.zip");
                using (var file = File.Create(tempZip))
                {
                    await resource.CopyToAsync(file);
                }

                // Extraction runs on the thread pool. The await then returns to the UI thread, so
                // the control updates after it are safe. overwriteFiles lets an update replace
                // existing files.
                await Task.Run(() => System.IO.Compression.ZipFile.ExtractToDirectory(tempZip, InstallDir, overwriteFiles: true));
                File.Delete(tempZip);

                SetDetail("Parancsikonok létrehozása…");
                string appExe = Path.Combine(InstallDir, "NordeNix.exe");
                // WScript.Shell is reached through late-bound dynamic calls to create .lnk files.
                dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
                string desktopShortcut = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Desktop), AppName + ".lnk");
                string startMenuShortcut = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", AppName + ".lnk");
                foreach (var shortcutPath in new[] { desktopShortcut, startMenuShortcut })
                {
                    // The Start menu Programs folder may not exist yet. CreateDirectory does
                    // nothing when it already exists.
                    Directory.CreateDirectory(Path.GetDirectoryName(shortcutPath)!);
                    dynamic shortcut = shell.CreateShortcut(shortcutPath);
                    shortcut.TargetPath = appExe;
                    shortcut.WorkingDirectory = InstallDir;
                    shortcut.IconLocation = appExe;
                    shortcut.Save();
                }

                SetDetail("Regisztráció a telepített programok között…");
                string uninstallerPath = Path.Combine(InstallDir, "NordeNix-Setup.exe");
                // The setup executable copies itself into the install folder, so the Uninstall
                // entry points to a copy that stays put. That is also why Uninstall has to delete
                // the folder from a separate process.
                File.Copy(Environment.ProcessPath!, uninstallerPath, overwrite: true);
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Uninstall\NordeNix")!)
                {
                    key.SetValue("DisplayName", AppName);
                    key.SetValue("DisplayVersion", Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0");
                    key.SetValue("Publisher", AppName);
                    key.SetValue("InstallLocation", InstallDir);
                    key.SetValue("DisplayIcon", appExe);
                    key.SetValue("UninstallString", "\"" + uninstallerPath + "\" /uninstall");
                    // Setting NoModify and NoRepair to 1 hides the modify and repair options for
                    // this entry in the installed programs list.
                    key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    key.SetValue("QuietUninstallString", "\"" + uninstallerPath + "\" /uninstall");
                }

                SetDetail("A Szigetség Rádió indítása…");
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(appExe) { UseShellExecute = true });
                // The bar is switched to Continuous before Value is set, because Marquee style
                // does not show Value.
                _progress.Style = ProgressBarStyle.Continuous;
                _progress.Value = 100;
                _status.Text = _updateMode ? "Frissítés kész" : "Telepítés kész";
                SetDetail("A Szigetség Rádió elindult. A telepítő bezárható.");
            }
            catch (Exception exception)
            {
                // On failure, the bar is reset to empty and the exception message is shown in
                // place of the step text.
                _progress.Style = ProgressBarStyle.Continuous;
                _progress.Value = 0;
                _status.Text = "A telepítés nem sikerült";
                SetDetail(exception.Message);
            }
            finally
            {
                // Runs after both success and failure, which allows the dialog to close and
                // enables the finish button.
                _installing = false;
                _close.Enabled = true;
            }
        }

        /// <summary>
        /// Refresh repaints the label immediately. Steps such as stopping processes and creating
        /// shortcuts block the UI thread, and without the repaint the old text would stay on
        /// screen. Updates are ignored once the form is disposed.
        /// </summary>
        private void SetDetail(string text)
        {
            if (IsDisposed)
            {
                return;
            }

            _detail.Text = text;
            _detail.Refresh();
        }

        /// <summary>
        /// Gives each process 5 seconds to close before it is killed. It then waits up to 3 more
        /// seconds, because Kill returns before the process has actually ended. This runs on the UI
        /// thread, so the dialog can freeze for up to 8 seconds per process.
        /// </summary>
        private static void StopRunningRadio()
        {
            foreach (var process in System.Diagnostics.Process.GetProcessesByName("NordeNix"))
            {
                try
                {
                    if (!process.HasExited)
                    {
                        process.CloseMainWindow();
                    }

                    if (!process.WaitForExit(5000) && !process.HasExited)
                    {
                        process.Kill();
                    }

                    process.WaitForExit(3000);
                }
                catch
                {
                }
                finally
                {
                    process.Dispose();
                }
            }
        }
    }
}

/// <summary>
/// Turns on visual styles, makes controls use GDI text rendering by default, and applies
/// system-aware DPI scaling, all before any window exists.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}
