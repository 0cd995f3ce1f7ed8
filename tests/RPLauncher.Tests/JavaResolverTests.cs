/*
 * Tests of JavaResolver: turning user input into a Java path, reading the major version, choosing
 * Java for the installer and choosing Java for the game. Download tests use a fake HttpClient that
 * answers only the two Adoptium addresses below. The SHA-256 of the zip either matches the
 * advertised checksum or doesn't. Every test uses fresh folders, so the runtime and cache paths
 * start empty.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using Xunit;

namespace RPLauncher.Tests;

public class JavaResolverTests
{
    /// <summary>
    /// Matched against the request's AbsoluteUri as an exact string, so any other query order or
    /// parameter gets a 404.
    /// </summary>
    private const string MetadataUrl = "https://api.adoptium.net/v3/assets/latest/17/hotspot?architecture=x64&image_type=jre&os=windows&vendor=eclipse";
    private const string BinaryUrl = "https://api.adoptium.net/v3/binary/latest/17/ga/windows/x64/jre/hotspot/normal/eclipse";

    /// <summary>
    /// Progress callback that discards every report.
    /// </summary>
    private static readonly Action<double?, string> Ignore = (_, _) => { };

    [Fact]
    public void NormalizeJavaPath_AcceptsJreFolderAndPrefersConsoleJava()
    {
        var jre = TestSupport.NewDirectory();
        var java = TestSupport.FakeJava(Path.Combine(jre, "bin"));
        var javaw = TestSupport.FakeJava(Path.Combine(jre, "bin"), name: "javaw.exe");

        // A quoted JRE folder with spaces around it is expected to resolve to the java file under
        // its bin folder.
        Assert.Equal(java, JavaResolver.NormalizeJavaPath($" \"{jre}\" "));
        // A javaw.exe path maps to the console java beside it.
        Assert.Equal(java, JavaResolver.NormalizeJavaPath(javaw));
        Assert.Null(JavaResolver.NormalizeJavaPath(Path.Combine(jre, "missing.exe")));
    }

    [Fact]
    public async Task GetMajorVersion_ParsesModernAndLegacyOutput()
    {
        var directory = TestSupport.NewDirectory();
        // Modern output "21.0.1" gives 21; legacy "1.8.0_391" gives 8, the number after the
        // leading "1.".
        Assert.Equal(21, await JavaResolver.GetMajorVersionAsync(TestSupport.FakeJava(Path.Combine(directory, "a"), "21.0.1"), default));
        Assert.Equal(8, await JavaResolver.GetMajorVersionAsync(TestSupport.FakeJava(Path.Combine(directory, "b"), "1.8.0_391"), default));
    }

    [Fact]
    public async Task ResolveForInstaller_TakesJavaFromSettings()
    {
        var java = TestSupport.FakeJava(TestSupport.NewDirectory());
        var settings = new LauncherSettings { JavaPath = java };

        Assert.Equal(java, await JavaResolver.ResolveForInstallerAsync(settings, TestSupport.NewDirectory(), new HttpClient(), Ignore, default));
    }

    [Fact]
    public async Task ResolveForInstaller_SkipsOldJava_AndDownloadsVerifiedJava17()
    {
        var gameDirectory = TestSupport.NewDirectory();
        // The Java in settings reports version 8, so the resolver is expected to pass it over and
        // download instead.
        var settings = new LauncherSettings { JavaPath = TestSupport.FakeJava(TestSupport.NewDirectory(), "1.8.0_391") };
        var zip = JavaZip();

        // Convert.ToHexString gives uppercase hex, so the advertised checksum is uppercase.
        var java = await JavaResolver.ResolveForInstallerAsync(settings, gameDirectory, Adoptium(zip, Convert.ToHexString(SHA256.HashData(zip))), Ignore, default);

        // The archive's top folder jdk-17 is kept under runtime/java17, and the zip cached under
        // launcher-data is expected to be gone afterwards.
        Assert.Equal(Path.Combine(gameDirectory, "runtime", "java17", "jdk-17", "bin", "java.exe"), java);
        Assert.True(File.Exists(java));
        Assert.False(File.Exists(Path.Combine(gameDirectory, "launcher-data", "cache", "java17.zip")));
    }

    [Fact]
    public async Task ResolveForInstaller_RejectsDownloadWithWrongChecksum()
    {
        var gameDirectory = TestSupport.NewDirectory();

        await Assert.ThrowsAsync<LauncherException>(() =>
            JavaResolver.ResolveForInstallerAsync(new LauncherSettings(), gameDirectory, Adoptium(JavaZip(), new string('0', 64)), Ignore, default));
        Assert.False(Directory.Exists(Path.Combine(gameDirectory, "runtime", "java17")));
    }

    [Fact]
    public async Task PickGameJava_PrefersBundledRuntime_AndWindowlessJava()
    {
        var gameDirectory = TestSupport.NewDirectory();
        var bin = Path.Combine(gameDirectory, "runtime", "java17", "bin");
        var bundled = TestSupport.FakeJava(bin);
        // The Java already chosen in the start info; the bundled runtime is expected to win over
        // it.
        var cmlLibChoice = TestSupport.FakeJava(TestSupport.NewDirectory());

        var picked = await JavaResolver.PickGameJavaAsync(new LauncherSettings(), gameDirectory, cmlLibChoice, default);

        Assert.Equal(bundled, picked);
        // With no javaw.exe beside it, the same path comes back. Once javaw.exe exists, it is
        // returned instead.
        Assert.Equal(picked, JavaResolver.ToWindowlessJava(picked!));
        var javaw = TestSupport.FakeJava(bin, name: "javaw.exe");
        Assert.Equal(javaw, JavaResolver.ToWindowlessJava(picked!));
    }

    private static byte[] JavaZip()
    {
        using var buffer = new MemoryStream();
        // The archive holds a single entry, jdk-17/bin/java.exe.
        using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(archive.CreateEntry("jdk-17/bin/java.exe").Open()))
            writer.Write("#!/bin/sh\n");
        // The archive's using block ends before ToArray, so the zip's closing records are already
        // in the buffer.
        return buffer.ToArray();
    }

    /// <summary>Answers Adoptium's metadata address with a package that links to its binary address.</summary>
    private static HttpClient Adoptium(byte[] zip, string checksum) => new(new Handler(request => request.RequestUri!.AbsoluteUri switch
    {
        MetadataUrl => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent($"[{{\"binary\":{{\"package\":{{\"link\":\"{BinaryUrl}\",\"checksum\":\"{checksum}\"}}}}}}]")
        },
        BinaryUrl => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(zip) },
        _ => new HttpResponseMessage(HttpStatusCode.NotFound)
    }));
}
