/*
 * Starts each run with a fresh session log and sends unhandled exceptions to it. Errors on the UI
 * thread are logged, shown to the user as a generic message and marked handled so the launcher
 * keeps running. Errors from other threads are only logged.
 */
using System.Windows;

namespace RPLauncher;

public partial class App : System.Windows.Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        // Runs before base startup so the previous session's log is gone before anything can write
        // to it.
        Log.StartNewSession();
        base.OnStartup(e);

        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception exception)
                Log.Error("Необработанная ошибка приложения.", exception);
        };
    }

    private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Error("Необработанная ошибка интерфейса.", e.Exception);
        MessageBox.Show(
            "Произошла непредвиденная ошибка. Перезапустите лаунчер и попробуйте снова.\n\nЕсли ошибка повторяется, " +
            LauncherConfig.SupportMessage.ToLowerInvariant(),
            AppInfo.Name,
            MessageBoxButton.OK,
            MessageBoxImage.Error);
        e.Handled = true;
    }
}
