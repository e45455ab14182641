/*
 * Keeps one running instance per session: the first launch owns a named mutex and waits on a named
 * auto-reset event, and a later launch sets that event so the first instance shows its window from
 * the tray. The wait fires on the thread pool, so the window call goes through the UI dispatcher.
 * OnExit undoes what OnStartup set up.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;

namespace MineRex;

public partial class App : Application
{
    private Mutex? _instance;
    private const string ActivationEvent = @"Local\MineRex.ShowWindow";
    private EventWaitHandle? _showWindow;
    private RegisteredWaitHandle? _showWindowWait;

    protected override void OnStartup(StartupEventArgs e)
    {
        var autostart = e.Args.Contains("--autostart", StringComparer.OrdinalIgnoreCase);
        _instance = new Mutex(true, @"Local\MineRex.MainWindow", out var created);
        if (!created)
        {
            // An autostart launch that finds a running instance exits quietly without bringing the
            // window forward.
            if (!autostart)
                SignalExistingWindow();
            _instance.Dispose();
            _instance = null;
            Shutdown();
            return;
        }

        _showWindow = new EventWaitHandle(false, EventResetMode.AutoReset, ActivationEvent);
        // Infinite timeout with executeOnlyOnce false keeps the wait registered, firing once per
        // Set because the event resets itself.
        _showWindowWait = ThreadPool.RegisterWaitForSingleObject(_showWindow, (_, _) =>
        {
            Dispatcher.InvokeAsync(() => (MainWindow as MainWindow)?.ShowFromTray());
        }, null, Timeout.Infinite, false);

        AppDomain.CurrentDomain.UnhandledException += (s, args) =>
        {
            try
            {
                System.IO.File.WriteAllText(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "crash.txt"), args.ExceptionObject.ToString());
            }
            catch { }
        };
        DispatcherUnhandledException += (s, args) =>
        {
            try
            {
              System.IO.File.WriteAllText(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "crash_dispatcher.txt"), args.Exception.ToString());

            }
            catch { }
        };

        base.OnStartup(e);

        var window = new MainWindow();
        MainWindow = window;
        window.PrepareStartup(autostart);
        window.Show();
    }

    private static void SignalExistingWindow()
    {
        // The first instance creates the mutex before the event, so ten tries 30 ms apart give the
        // event about 300 ms to appear.
        for (var attempt = 0; attempt < 10; attempt++)
        {
            if (EventWaitHandle.TryOpenExisting(ActivationEvent, out var ev))
            {
                using (ev) ev.Set();
                return;
            }
            Thread.Sleep(30);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Unregistering before disposing the event stops the pool wait from using a closed handle.
        _showWindowWait?.Unregister(null);
        _showWindow?.Dispose();
        _instance?.ReleaseMutex();
        _instance?.Dispose();
        base.OnExit(e);
    }
}
