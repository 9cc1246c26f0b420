using System.Net;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Text.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValdaBex.Tests;

// PatcherEngine works beside the running assembly (Game/, Backup/, version.json): each test starts with those
// cleared, its own stand-in update server on a free loopback port, and the engine driven as MainWindow drives it.
public sealed class PatcherEngineTests : IDisposable
{
    private static readonly string AppDir = AppContext.BaseDirectory;
    private static readonly string GameDir = Path.Combine(AppDir, "Game");
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temporary server folder
    /// and port.
    /// </summary>
    private readonly string _serverFolder = Directory.CreateTempSubdirectory().FullName;
    private readonly string _prefix = $"http://127.0.0.1:{FreePort()}/";
    private readonly HttpListener _server;
    private readonly List<string> _statuses = new();
    private readonly List<PatchProgressEventArgs> _progress = new();
    private readonly PatcherEngine _engine;

    public PatcherEngineTests()
    {
        // Removing Game, Backup and the recorded version.json means every test starts as a machine
        // with nothing installed.
        foreach (var folder in new[] { GameDir, Path.Combine(AppDir, "Backup") })
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }
        File.Delete(Path.Combine(AppDir, "version.json"));

        Directory.CreateDirectory(Path.Combine(_serverFolder, "files", "Data"));
        WriteRelease("");
        // The second file sits in a subfolder, so the tests also cover nested paths, which the
        // manifest writes with '/'.
        File.WriteAllText(ServerFile("1v1Client.exe"), "client 1");
        File.WriteAllText(ServerFile("Data/levels.txt"), "levels 1");
        _server = UpdateServer.Program.Start(_serverFolder, _prefix);
        // The variable is set only after the listener is running, so the engine's first request
        // already has a server to answer it.
        Environment.SetEnvironmentVariable("LAUNCHER_UPDATE_SERVER", _prefix);

        _engine = new PatcherEngine();
        _engine.StatusChanged += (_, status) => _statuses.Add(status);
        _engine.ProgressChanged += (_, progress) => _progress.Add(progress);
    }

    public void Dispose()
    {
        // Stopping the listener first ends its accept loop before its folder is deleted.
        _server.Close();
        Directory.Delete(_serverFolder, true);
    }

    /// <summary>
    /// The test writes a shell script and marks it executable with Unix file modes, so it relies on
    /// a Unix-like system.
    /// </summary>
    [Fact, UnsupportedOSPlatform("windows")]
    public async Task LaunchGameStartsTheClientInTheGameFolder()
    {
        Assert.False(_engine.LaunchGame());
        Assert.Equal("Oyun başlatıcısı 1v1Client.exe bulunamadı.", _statuses.Last());

        var client = Path.Combine(GameDir, "1v1Client.exe");
        // The script writes started.txt in its working directory, so finding that file in Game
        // shows the client was started with Game as its working folder.
        File.WriteAllText(client, "#!/bin/sh\necho started > started.txt\n");
        File.SetUnixFileMode(client, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Assert.True(_engine.LaunchGame());

        var started = Path.Combine(GameDir, "started.txt");
        // The client runs on its own, so the test polls for its output: 50 tries of 100 ms, at
        // most about 5 seconds.
        for (var i = 0; i < 50 && !File.Exists(started); i++)
        {
            await Task.Delay(100);
        }
        Assert.True(File.Exists(started));
    }

    [Fact]
    public async Task CheckVersionReadsTheServersReleaseAndIsNullWhenNoServerAnswers()
    {
        VersionCheckResponse? completed = null;
        _engine.VersionCheckCompleted += (_, info) => completed = info;

        var info = await _engine.CheckVersionAsync();
        Assert.NotNull(info);
        // The event must carry the same object that the call returns, not a copy.
        Assert.Same(info, completed);
        Assert.Equal(("1.2.3", 123, "News", "Notes", false), (info.latest_version, info.latest_build, info.message, info.release_notes, info.server_online));
        Assert.Equal("Oyun Sürümü: 1.2.3 (Build #123)", _statuses.Last());

        // A port that was just freed has no listener, so the connection fails. The engine must
        // then give null and report offline mode.
        Environment.SetEnvironmentVariable("LAUNCHER_UPDATE_SERVER", $"http://127.0.0.1:{FreePort()}/");
        Assert.Null(await _engine.CheckVersionAsync());
        Assert.Equal("Güncelleme sunucusuna bağlanılamadı! Çevrimdışı modda devam ediliyor.", _statuses.Last());
    }

    [Fact]
    public async Task PatchBringsTheGameUpToDateThenDownloadsOnlyWhatChanged()
    {
        var info = (await _engine.CheckVersionAsync())!;
        Assert.True(await _engine.StartPatchAsync(info));
        foreach (var file in new[] { "1v1Client.exe", "Data/levels.txt" })
        {
            Assert.Equal(File.ReadAllBytes(ServerFile(file)), File.ReadAllBytes(Path.Combine(GameDir, file)));
        }
        Assert.Equal(100, _progress.Last().ProgressPercentage);
        var manifest = JsonSerializer.Deserialize<ManifestData>(File.ReadAllText(Path.Combine(AppDir, "version.json")))!;
        Assert.Equal(123, manifest.build_number);
        Assert.Equal(["1v1Client.exe", "Data/levels.txt"], manifest.files.Select(f => f.path).Order());

        // A second run with nothing changed must report that the files are up to date.
        Assert.True(await _engine.StartPatchAsync(info));
        Assert.Equal("Oyun dosyaları günceldir.", _statuses.Last());

        // The stub computes the manifest again on each request, so only this file's hash differs.
        // The engine must fetch just it (1/1) and keep its old content under Backup.
        File.WriteAllText(ServerFile("Data/levels.txt"), "levels 2");
        _statuses.Clear();
        Assert.True(await _engine.StartPatchAsync(info));
        Assert.Equal(["Dosya güncelleniyor (1/1): levels.txt"], _statuses.Where(s => s.StartsWith("Dosya")));
        Assert.Equal("levels 2", File.ReadAllText(Path.Combine(GameDir, "Data/levels.txt")));
        Assert.Equal("levels 1", File.ReadAllText(Path.Combine(AppDir, "Backup/Data/levels.txt")));

        // The server's file changes after its manifest was sent: the download no longer matches the manifest's hash
        File.WriteAllText(ServerFile("Data/levels.txt"), "levels 3");
        // The handler runs once the download step begins, after the manifest with the hash of
        // "levels 3" has been fetched. The bytes served are then "levels 4", and the installed
        // "levels 2" must stay.
        _engine.StatusChanged += (_, status) =>
        {
            if (status.StartsWith("Dosya güncelleniyor"))
            {
                File.WriteAllText(ServerFile("Data/levels.txt"), "levels 4");
            }
        };
        Assert.False(await _engine.StartPatchAsync(info));
        Assert.Equal("Güncelleme Hatası: Geçersiz dosya özeti: Data/levels.txt", _statuses.Last());
        Assert.Equal("levels 2", File.ReadAllText(Path.Combine(GameDir, "Data/levels.txt")));
    }

    [Fact]
    public async Task PatchTrustsRecordedHashesUntilTheyAreGoneOrAFullReinstallIsAsked()
    {
        var info = (await _engine.CheckVersionAsync())!;
        await _engine.StartPatchAsync(info);
        var levels = Path.Combine(GameDir, "Data/levels.txt");

        // The hand edit survives the next run: the engine goes by the hashes recorded in
        // version.json, not by the file on disk.
        File.WriteAllText(levels, "changed by hand");
        await _engine.StartPatchAsync(info);
        Assert.Equal("changed by hand", File.ReadAllText(levels));

        // Without the recorded hashes, the next run restores the server's content.
        File.Delete(Path.Combine(AppDir, "version.json"));
        await _engine.StartPatchAsync(info);
        Assert.Equal("levels 1", File.ReadAllText(levels));

        // Everything already matches, yet a forced reinstall must download both files again.
        info.force_full_reinstall = true;
        _statuses.Clear();
        Assert.True(await _engine.StartPatchAsync(info));
        Assert.Equal(2, _statuses.Count(s => s.StartsWith("Dosya güncelleniyor")));
    }

    [Fact]
    public async Task PatchFailsWhenTheManifestIsMissing()
    {
        // The stub answers 404 for this path, since it is neither version.json nor a .gz file.
        WriteRelease(_prefix + "updates/1v1/missing.json");
        Assert.False(await _engine.StartPatchAsync((await _engine.CheckVersionAsync())!));
        Assert.StartsWith("Manifest alınamadı (Hata kodu: 404).", _statuses.Last());
    }

    private string ServerFile(string path) => Path.Combine(_serverFolder, "files", path);

    /// <summary>
    /// The stub reads release.json on every request, so rewriting it takes effect without
    /// restarting the server.
    /// </summary>
    private void WriteRelease(string manifestUrl) => File.WriteAllText(Path.Combine(_serverFolder, "release.json"), JsonSerializer.Serialize(new
    {
        has_update = true,
        latest_version = "1.2.3",
        latest_build = 123,
        message = "News",
        release_notes = "Notes",
        server_online = false,
        manifest_url = manifestUrl
    }));

    /// <summary>
    /// Binding to port 0 makes the system choose a free port. Stopping the listener frees that port
    /// again for the caller.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
