/*
 * The whole launch behind the Play button: log in, sync the game data, find Java for the installer,
 * install the mod loader, build the game process and pick its Java, enforce the mods' integrity,
 * open the game session through a local proxy, then run the game. The client session and the proxy
 * live only while the game runs. Awaits keep the caller's context, so gameStarted runs on it.
 */
using System.IO;
using System.Net.Http;
using CmlLib.Core;
using CmlLib.Core.Auth;
using CmlLib.Core.Installer.Forge;
using CmlLib.Core.ProcessBuilder;

namespace RPLauncher;

public static class GameLauncher
{
    public static async Task RunAsync(
        LauncherSettings settings,
        string password,
        HttpClient http,
        IProgress<LaunchProgress> progress,
        Action gameStarted,
        CancellationToken cancellationToken)
    {
        Action<double?, string> Stage(string stage) => (percent, detail) => progress.Report(new LaunchProgress(stage, detail, percent));

        var gameDirectory = Path.GetFullPath(settings.GameDirectory);
        var api = new ApiClient(http);

        Stage("Вход")(null, "Проверяем логин и пароль…");
        var accessToken = await api.LoginAsync(settings.Username, password, cancellationToken);

        var manifest = await GameDataSync.SyncAsync(settings, api, accessToken, Stage("Обновление сборки"), cancellationToken);
        var installerJava = await JavaResolver.ResolveForInstallerAsync(settings, gameDirectory, http, Stage("Подготовка Java"), cancellationToken);

        Stage("Установка Forge")(null, "Устанавливаем загрузчик модов…");
        var launcher = new MinecraftLauncher(new MinecraftPath(gameDirectory));
        var forgeVersion = LauncherConfig.LoaderVersion[(LauncherConfig.MinecraftVersion.Length + 1)..];
        var versionName = await new ForgeInstaller(launcher).Install(
            LauncherConfig.MinecraftVersion, forgeVersion, new ForgeInstallOptions { JavaPath = installerJava });

        var start = Stage("Запуск игры");
        start(null, "Готовим игру…");
        var process = await launcher.InstallAndBuildProcessAsync(versionName, new MLaunchOption
        {
            Session = MSession.CreateOfflineSession(settings.Username),
            MaximumRamMb = settings.MemoryMb
        }, cancellationToken);
        var gameJava = await JavaResolver.PickGameJavaAsync(settings, gameDirectory, process.StartInfo.FileName, cancellationToken)
            ?? throw new LauncherException("Не найдена Java 17 для запуска игры. Укажите путь к Java в настройках.");
        process.StartInfo.FileName = JavaResolver.ToWindowlessJava(gameJava);

        start(null, "Проверяем моды…");
        GameIntegrityGuard.Enforce(gameDirectory, manifest);

        start(null, "Подключаемся к серверу…");
        var session = await api.CreateGameSessionAsync(accessToken, cancellationToken);
        using var proxy = GameProxy.Start(session.Host, session.Port);
        try
        {
            GameDataSync.WriteClientSession(gameDirectory, proxy.Port, session.GameToken);
            using (process)
            {
                Log.Info("Запускаем игру.");
                process.Start();
                start(100, "Игра запущена.");
                gameStarted();
                await process.WaitForExitAsync(cancellationToken);
                Log.Info($"Игра завершилась с кодом {process.ExitCode}.");
            }
        }
        finally
        {
            GameDataSync.RemoveClientSession(gameDirectory);
        }
    }
}
