using System.Windows;

namespace NordeNix.Windows;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        Loaded += async (_, _) => await UpdateIfRequestedAsync();
    }

    // Második indításkor a futó ablakot hozzuk vissza.
    public void RestoreFromSecondLaunch()
    {
        Show();
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
    }

    // NordeNix.exe /update <fájllista URI> <verzió>: letöltés, majd kilépés, hogy a csere-szkript
    // bemásolhassa a fájlokat. Portable példány a kapcsolót figyelmen kívül hagyja.
    private async Task UpdateIfRequestedAsync()
    {
        var args = Environment.GetCommandLineArgs();
        var index = Array.FindIndex(args, a => string.Equals(a, "/update", StringComparison.OrdinalIgnoreCase));
        if (index < 0 || index + 2 >= args.Length || !DeltaUpdater.CanUpdateInPlace)
            return;
        try
        {
            await DeltaUpdater.DownloadAndScheduleAsync(new Uri(args[index + 1]), args[index + 2],
                new Progress<string>(text => Status.Text = text));
            Application.Current.Shutdown();
        }
        catch (Exception exception)
        {
            Status.Text = exception.Message;
        }
    }
}
