/*
 * The launcher's window: the settings fields, the password, Play and the log folder. Play saves
 * the fields, runs the launch with its progress shown here and, when the settings say so, hides
 * the window while the game runs. Errors are shown in Russian; unexpected ones are logged first.
 */
using System.Net.Http;
using System.Windows;

namespace RPLauncher;

public partial class MainWindow : Window
{
    private readonly HttpClient http = new();
    private LauncherSettings settings = LauncherSettings.Load();

    public MainWindow()
    {
        InitializeComponent();
        Title = $"{AppInfo.Name} {AppInfo.Version}";
        UsernameBox.Text = settings.Username;
        MemoryBox.Text = settings.MemoryMb.ToString();
        GameDirectoryBox.Text = settings.GameDirectory;
        JavaPathBox.Text = settings.JavaPath;
        HideLauncherBox.IsChecked = settings.HideLauncher;
    }

    private void OnOpenLogFolder(object sender, RoutedEventArgs e) => Log.OpenLogFolder();

    private async void OnPlay(object sender, RoutedEventArgs e)
    {
        var updated = settings.Clone();
        updated.Username = UsernameBox.Text;
        // Memory that isn't a number goes in as 0, which Normalize turns into the default.
        updated.MemoryMb = int.TryParse(MemoryBox.Text, out var memory) ? memory : 0;
        updated.GameDirectory = GameDirectoryBox.Text;
        updated.JavaPath = JavaPathBox.Text;
        updated.HideLauncher = HideLauncherBox.IsChecked == true;
        try
        {
            updated.Normalize().Save();
        }
        catch
        {
            ShowError("Не удалось сохранить настройки лаунчера. Проверьте доступ к папке игры.");
            return;
        }

        settings = updated;
        PlayButton.IsEnabled = false;
        var progress = new Progress<LaunchProgress>(report =>
        {
            StatusText.Text = $"{report.Stage}: {report.Detail}";
            LaunchBar.IsIndeterminate = report.Percent is null;
            LaunchBar.Value = report.Percent ?? 0;
        });
        try
        {
            await GameLauncher.RunAsync(settings, PasswordInput.Password, http, progress, () =>
            {
                if (settings.HideLauncher) Hide();
            }, CancellationToken.None);
        }
        catch (LauncherException ex)
        {
            ShowError(ex.RequiresSupport ? ex.Message + "\n\n" + LauncherConfig.SupportMessage : ex.Message);
        }
        catch (ApiException ex)
        {
            ShowError(ex.Message);
        }
        catch (Exception ex)
        {
            Log.Error("Ошибка запуска игры.", ex);
            ShowError("Не удалось запустить игру.\n\n" + LauncherConfig.SupportMessage);
        }
        finally
        {
            Show();
            PlayButton.IsEnabled = true;
            LaunchBar.IsIndeterminate = false;
        }
    }

    private static void ShowError(string message)
        => MessageBox.Show(message, AppInfo.Name, MessageBoxButton.OK, MessageBoxImage.Error);
}
