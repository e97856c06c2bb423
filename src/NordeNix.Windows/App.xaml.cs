/*
 * Keeps one running instance through a named mutex that the first process owns from creation. A
 * second launch signals a named auto-reset event and shuts down. The first instance waits on that
 * event on the thread pool and sends each signal to the window's restore method on the UI
 * dispatcher. OnExit releases the mutex and drops the wait.
 */
using System.Threading;
using System.Windows;

namespace NordeNix.Windows;

public partial class App : Application
{
    private const string MutexName = "NordeNix.Windows.SingleInstance";
    private const string ActivateEventName = "NordeNix.Windows.Activate";

    private Mutex? _singleInstanceMutex;
    private EventWaitHandle? _activateEvent;
    private RegisteredWaitHandle? _activateRegistration;

    protected override void OnStartup(StartupEventArgs e)
    {
        // isFirst is false when the named mutex already exists, meaning another instance holds it.
        _singleInstanceMutex = new Mutex(true, MutexName, out var isFirst);
        if (!isFirst)
        {
            try
            {
                using var signal = EventWaitHandle.OpenExisting(ActivateEventName);
                signal.Set();
            }
            catch
            {
                // A másik példány éppen leáll; ilyenkor csendben kilépünk.
            }
            // A mutex nem a miénk, így OnExit nem engedheti el.
            _singleInstanceMutex.Dispose();
            _singleInstanceMutex = null;
            Shutdown();
            return;
        }

        base.OnStartup(e);

        // Until this event exists, a second launch's OpenExisting throws and lands in the silent
        // catch.
        _activateEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ActivateEventName);
        var window = new MainWindow();
        MainWindow = window;
        // executeOnlyOnce false keeps the wait armed, so every later launch restores the window.
        // The callback runs on a pool thread, hence BeginInvoke.
        _activateRegistration = ThreadPool.RegisterWaitForSingleObject(_activateEvent, (_, _) =>
            Dispatcher.BeginInvoke(window.RestoreFromSecondLaunch), null, Timeout.Infinite, executeOnlyOnce: false);

        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Mutex ownership is per thread, so this release must happen on the thread that ran
        // OnStartup.
        _singleInstanceMutex?.ReleaseMutex();
        _singleInstanceMutex?.Dispose();
        _activateRegistration?.Unregister(null);
        _activateEvent?.Dispose();
        base.OnExit(e);
    }
}
