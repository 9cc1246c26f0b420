/*
 * Fetches version info from an update server, brings the local Game folder in line with a server
 * manifest of paths, MD5 hashes and sizes, and starts the game executable. StartPatchAsync checks
 * each manifest entry against the disk, using the locally saved manifest to skip hashing files
 * whose recorded hash already matches. It downloads each changed file as gzip, streams it through
 * MD5 into a temp file, and replaces the original only when the hash matches. The saved manifest
 * is rewritten only after every file succeeded. Callers learn about status and progress only
 * through the three events.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Diagnostics;

namespace ValdaBex;

/// <summary>
/// Payload for progress events. BytesDownloaded counts decompressed bytes written, measured against
/// the sum of the manifest sizes.
/// </summary>
public class PatchProgressEventArgs : EventArgs
{
    public double ProgressPercentage { get; set; }
    public long BytesDownloaded { get; set; }
    public long TotalBytesToDownload { get; set; }
    public string StatusMessage { get; set; } = "";
    public string SpeedText { get; set; } = "";
}

/// <summary>
/// The lower-case property names mirror the JSON keys, which are read with case-insensitive
/// matching. The initialisers apply when a key is absent, so a response without server_online still
/// counts as online.
/// </summary>
public class VersionCheckResponse
{
    public bool has_update { get; set; }
    public string latest_version { get; set; } = "1.0.0";
    public int latest_build { get; set; } = 100;
    public string manifest_url { get; set; } = "";
    public string download_base_url { get; set; } = "";
    /// <summary>
    /// When set, the saved local manifest is ignored and every listed file is queued for download.
    /// </summary>
    public bool force_full_reinstall { get; set; }
    public bool is_mandatory { get; set; }
    public string release_notes { get; set; } = "";
    public string message { get; set; } = "";
    public string background_url { get; set; } = "";
    public bool server_online { get; set; } = true;
}

/// <summary>
/// hash is compared as an ordinal string against the lowercase hex MD5 of the file content, so
/// manifests must list lowercase hex. size is added to the progress total.
/// </summary>
public class FileInfoData
{
    public string path { get; set; } = "";
    public string hash { get; set; } = "";
    public long size { get; set; }
}

public class ManifestData
{
    public string version { get; set; } = "1.0.0";
    public int build_number { get; set; } = 100;
    public string generated_at { get; set; } = "";
    public List<FileInfoData> files { get; set; } = new();
}

public class PatcherEngine
{
    /// <summary>
    /// Read on every access, so changing the variable affects later calls. The root is joined to
    /// paths by plain concatenation and therefore needs a trailing slash.
    /// </summary>
    private static string UpdateServerRoot => Environment.GetEnvironmentVariable("LAUNCHER_UPDATE_SERVER") ?? "https://updates.example/";
    private static string VersionCheckUrl => UpdateServerRoot + "api/version.php";
    private static string FallbackDownloadBaseUrl => UpdateServerRoot + "updates/1v1/";
    private const string MainExecutableName = "1v1Client.exe";

    private readonly string _gameDirectory;
    private readonly string _backupDirectory;
    private readonly string _localManifestPath;
    /// <summary>
    /// One client serves every request and carries the User-Agent header set in the constructor.
    /// </summary>
    private readonly HttpClient _httpClient;

    public event EventHandler<string>? StatusChanged;
    public event EventHandler<PatchProgressEventArgs>? ProgressChanged;
    public event EventHandler<VersionCheckResponse>? VersionCheckCompleted;

    public PatcherEngine()
    {
        var appDir = AppDomain.CurrentDomain.BaseDirectory;
        if (string.IsNullOrEmpty(appDir))
        {
            appDir = Directory.GetCurrentDirectory();
        }

        // All three paths sit under the application base directory. The game folder is created
        // here, but the backup folder only when a download is about to happen.
        _gameDirectory = Path.Combine(appDir, "Game");
        _backupDirectory = Path.Combine(appDir, "Backup");
        _localManifestPath = Path.Combine(appDir, "version.json");

        if (!Directory.Exists(_gameDirectory))
        {
            Directory.CreateDirectory(_gameDirectory);
        }

        _httpClient = new HttpClient();
        _httpClient.DefaultRequestHeaders.Add("User-Agent", "BelsarioArcadeLauncher/1.0 (Windows NT 10.0; Win64; x64)");
    }

    /// <summary>
    /// Returns null, after posting an offline status, when the request throws (including on
    /// cancellation), returns a non-success status, or yields JSON null. On success it posts a
    /// status line and raises VersionCheckCompleted before returning.
    /// </summary>
    public async Task<VersionCheckResponse?> CheckVersionAsync(CancellationToken cancellationToken = default)
    {
        OnStatusChanged("Güncelleme sunucusu kontrol ediliyor...");
        try
        {
            var response = await _httpClient.GetAsync(VersionCheckUrl, cancellationToken);
            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadAsStringAsync(cancellationToken);
                var info = JsonSerializer.Deserialize<VersionCheckResponse>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

                if (info != null)
                {
                    OnStatusChanged($"Oyun Sürümü: {info.latest_version} (Build #{info.latest_build})");
                    OnVersionCheckCompleted(info);
                    return info;
                }
            }
        }
        catch (Exception)
        {
            // If the server is unreachable, start in offline mode
        }

        OnStatusChanged("Güncelleme sunucusuna bağlanılamadı! Çevrimdışı modda devam ediliyor.");
        return null;
    }

    public async Task<bool> StartPatchAsync(VersionCheckResponse versionInfo, CancellationToken cancellationToken = default)
    {
        try
        {
            // Empty response fields fall back in order: the base URL to the server root plus a
            // fixed folder, then the manifest URL to the base URL plus version.json.
            var baseUrl = string.IsNullOrEmpty(versionInfo.download_base_url) ? FallbackDownloadBaseUrl : versionInfo.download_base_url;
            var manifestUrl = string.IsNullOrEmpty(versionInfo.manifest_url) ? baseUrl + "version.json" : versionInfo.manifest_url;

            OnStatusChanged("Güncelleme Manifesti indiriliyor...");
            var manifestResponse = await _httpClient.GetAsync(manifestUrl, cancellationToken);
            if (!manifestResponse.IsSuccessStatusCode)
            {
                OnStatusChanged($"Manifest alınamadı (Hata kodu: {(int)manifestResponse.StatusCode}). Çevrimdışı oyuna geçiliyor.");
                return false;
            }

            var manifestJson = await manifestResponse.Content.ReadAsStringAsync(cancellationToken);
            var serverManifest = JsonSerializer.Deserialize<ManifestData>(manifestJson, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            // A null files list counts as invalid, but an empty list passes and leads to the
            // nothing-to-download branch.
            if (serverManifest == null || serverManifest.files == null)
            {
                OnStatusChanged("Geçersiz sunucu manifesti alındı.");
                return false;
            }

            ManifestData localManifest = new ManifestData();
            // A missing, unreadable or unparsable local manifest falls back to an empty one. That
            // forces every existing file to be hashed rather than trusted.
            if (File.Exists(_localManifestPath) && !versionInfo.force_full_reinstall)
            {
                try
                {
                    var localJson = await File.ReadAllTextAsync(_localManifestPath, cancellationToken);
                    var loaded = JsonSerializer.Deserialize<ManifestData>(localJson, new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });
                    if (loaded != null)
                    {
                        localManifest = loaded;
                    }
                }
                catch
                {
                    localManifest = new ManifestData();
                }
            }

            var filesToDownload = new List<FileInfoData>();
            long totalBytes = 0;

            foreach (var serverFile in serverManifest.files)
            {
                // Throws for a path that escapes the game folder, which aborts the whole patch
                // through the outer catch.
                var localPath = ResolvePathInside(_gameDirectory, serverFile.path);
                // Paths are matched by exact, case-sensitive string equality, and the first local
                // entry wins if there are duplicates.
                var localFile = localManifest.files.FirstOrDefault(f => f.path == serverFile.path);

                bool isMissing = !File.Exists(localPath);
                bool isModified = false;

                if (!isMissing)
                {
                    var recordedHash = localFile?.hash ?? "";
                    // A file whose recorded hash already equals the server hash is trusted without
                    // being read. Otherwise its MD5 is computed, and a mismatch or a read failure
                    // marks it for download.
                    if (string.IsNullOrEmpty(recordedHash) || recordedHash != serverFile.hash)
                    {
                        // Check physical MD5
                        try
                        {
                            var currentHash = await CalculateMD5Async(localPath, cancellationToken);
                            if (currentHash != serverFile.hash)
                            {
                                isModified = true;
                            }
                        }
                        catch
                        {
                            isModified = true;
                        }
                    }
                }

                // Force-reinstall queues the file even when it is present and matching.
                if (isMissing || isModified || versionInfo.force_full_reinstall)
                {
                    filesToDownload.Add(serverFile);
                    totalBytes += serverFile.size;
                }
            }

            if (filesToDownload.Count == 0)
            {
                // Saves the server manifest text as received, so the next run can skip hashing
                // these files. totalBytes is 0 in the event that follows.
                await File.WriteAllTextAsync(_localManifestPath, manifestJson, cancellationToken);
                OnStatusChanged("Oyun dosyaları günceldir.");
                OnProgressChanged(new PatchProgressEventArgs
                {
                    ProgressPercentage = 100,
                    BytesDownloaded = totalBytes,
                    TotalBytesToDownload = totalBytes,
                    StatusMessage = "Oyun Güncel",
                    SpeedText = "Dosyalar Doğrulandı"
                });

                return true;
            }

            if (!Directory.Exists(_backupDirectory))
            {
                Directory.CreateDirectory(_backupDirectory);
            }

            long globalDownloaded = 0;
            int fileIndex = 0;
            // The stopwatch and the last-report counters span all files, so speed and percentage
            // describe the whole batch rather than one file.
            var stopwatch = Stopwatch.StartNew();
            long lastReportedBytes = 0;
            long lastReportedMs = 0;

            foreach (var fileMeta in filesToDownload)
            {
                fileIndex++;
                var targetPath = ResolvePathInside(_gameDirectory, fileMeta.path);
                var backupPath = ResolvePathInside(_backupDirectory, fileMeta.path);

                // Create directory for target and backup
                var targetFolder = Path.GetDirectoryName(targetPath);
                if (!string.IsNullOrEmpty(targetFolder) && !Directory.Exists(targetFolder))
                {
                    Directory.CreateDirectory(targetFolder);
                }

                var backupFolder = Path.GetDirectoryName(backupPath);
                if (!string.IsNullOrEmpty(backupFolder) && !Directory.Exists(backupFolder))
                {
                    Directory.CreateDirectory(backupFolder);
                }

                if (File.Exists(targetPath))
                {
                    try
                    {
                        // Overwrites any earlier backup of the same path, so only the copy taken
                        // just before this update is kept. Copy failures are ignored.
                        File.Copy(targetPath, backupPath, true);
                    }
                    catch
                    {
                        // Ignore backup errors, as they shouldn't block updates
                    }
                }

                // Each file's download address is the base URL plus its manifest path plus .gz,
                // appended without escaping.
                var compressedUrl = baseUrl + fileMeta.path + ".gz";
                var tempCompressedPath = targetPath + ".gz.tmp";
                var tempTargetPath = targetPath + ".tmp";

                OnStatusChanged($"Dosya güncelleniyor ({fileIndex}/{filesToDownload.Count}): {Path.GetFileName(fileMeta.path)}");

                // ResponseHeadersRead lets the body be streamed instead of buffered whole. A
                // non-success status throws and ends the patch through the outer catch.
                using (var response = await _httpClient.GetAsync(compressedUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
                {
                    response.EnsureSuccessStatusCode();

                    await using var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken);
                    await using var tempCompressedStream = new FileStream(tempCompressedPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, true);
                    await using var decompressedStream = new FileStream(tempTargetPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, true);
                    await using var gzipStream = new GZipStream(contentStream, CompressionMode.Decompress);
                    using var md5 = MD5.Create();
                    // Writing through CryptoStream hashes the decompressed bytes as they reach the
                    // temp file, so no second pass over the file is needed.
                    await using var cryptoStream = new CryptoStream(decompressedStream, md5, CryptoStreamMode.Write);

                    var buffer = new byte[32768];
                    int bytesRead;

                    while ((bytesRead = await gzipStream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)) > 0)
                    {
                        await cryptoStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
                        globalDownloaded += bytesRead;

                        var now = stopwatch.ElapsedMilliseconds;
                        // Reports come at most about every 250 ms. Speed is bytes since the last
                        // report divided by elapsed time. For example, 600,000 bytes in 300 ms is
                        // 2,000,000 B/s, which is above 1,048,576 and is shown as 1.91 MB/s.
                        // 100,000 bytes in 400 ms is 250,000 B/s, shown as 244 KB/s.
                        if (now - lastReportedMs > 250)
                        {
                            var deltaBytes = globalDownloaded - lastReportedBytes;
                            var deltaMs = now - lastReportedMs;
                            var speedBps = deltaBytes / (deltaMs / 1000.0);

                            string speedText;
                            if (speedBps > 1024 * 1024)
                            {
                                speedText = $"{speedBps / (1024 * 1024):F2} MB/s";
                            }
                            else
                            {
                                speedText = $"{speedBps / 1024:F0} KB/s";
                            }

                            // A zero total, as when every queued file lists size 0, reports 0%
                            // instead of dividing by zero.
                            double totalPercent = totalBytes > 0 ? (double)globalDownloaded / totalBytes * 100.0 : 0.0;

                            OnProgressChanged(new PatchProgressEventArgs
                            {
                                ProgressPercentage = totalPercent,
                                BytesDownloaded = globalDownloaded,
                                TotalBytesToDownload = totalBytes,
                                StatusMessage = $"İndiriliyor: {fileMeta.path}",
                                SpeedText = speedText
                            });

                            lastReportedBytes = globalDownloaded;
                            lastReportedMs = now;
                        }
                    }

                    // The digest is available only after the final block is flushed, so md5.Hash
                    // must be read after this call.
                    await cryptoStream.FlushFinalBlockAsync(cancellationToken);
                    // A mismatch throws inside the using block, so the target file is never
                    // replaced with content that failed the check.
                    if (Convert.ToHexStringLower(md5.Hash!) != fileMeta.hash)
                    {
                        throw new InvalidDataException($"Geçersiz dosya özeti: {fileMeta.path}");
                    }
                }

                // The move runs only after the using block has closed the temp file's stream and
                // the hash has matched.
                File.Move(tempTargetPath, targetPath, true);

                if (File.Exists(tempCompressedPath))
                {
                    File.Delete(tempCompressedPath);
                }
            }

            stopwatch.Stop();
            // Written only after every file passed. An interrupted run leaves the old manifest in
            // place, and the next run rechecks the files by hash.
            await File.WriteAllTextAsync(_localManifestPath, manifestJson, cancellationToken);

            OnStatusChanged("Tüm dosyalar doğrulandı ve kurulum tamamlandı.");
            OnProgressChanged(new PatchProgressEventArgs
            {
                ProgressPercentage = 100,
                BytesDownloaded = totalBytes,
                TotalBytesToDownload = totalBytes,
                StatusMessage = "Oyun Güncel",
                SpeedText = "Kurulum Tamamlandı"
            });

            return true;
        }
        catch (OperationCanceledException)
        {
            OnStatusChanged("Güncelleme işlemi iptal edildi.");
            return false;
        }
        catch (Exception ex)
        {
            OnStatusChanged($"Güncelleme Hatası: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Starts the main executable through the shell, with the game folder as its working directory.
    /// Returns false with a status message if the file is missing or the start throws.
    /// </summary>
    public bool LaunchGame()
    {
        var exePath = Path.Combine(_gameDirectory, MainExecutableName);
        if (File.Exists(exePath))
        {
            try
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = exePath,
                    WorkingDirectory = _gameDirectory,
                    UseShellExecute = true
                };

                Process.Start(startInfo);
                return true;
            }
            catch (Exception ex)
            {
                OnStatusChanged($"Oyun başlatılamadı: {ex.Message}");
                return false;
            }
        }

        OnStatusChanged($"Oyun başlatıcısı {MainExecutableName} bulunamadı.");
        return false;
    }

    /// <summary>
    /// Resolves a manifest path under a base folder and rejects any result outside it. The trailing
    /// separator makes the prefix check exact: with base C:\app\Game\, the path ..\GameX\a.dll
    /// resolves to C:\app\GameX\a.dll and fails. Without the separator it would pass against
    /// C:\app\Game.
    /// </summary>
    private static string ResolvePathInside(string baseDirectory, string relativePath)
    {
        var basePath = Path.GetFullPath(baseDirectory);
        if (!basePath.EndsWith(Path.DirectorySeparatorChar))
        {
            basePath += Path.DirectorySeparatorChar;
        }

        var fullPath = Path.GetFullPath(Path.Combine(basePath, relativePath));
        // The comparison ignores case, matching how Windows treats paths.
        if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"Geçersiz dosya yolu: {relativePath}");
        }

        return fullPath;
    }

    /// <summary>
    /// Produces a hex digest with dashes removed and lowercased, the same format the download check
    /// uses. FileShare.ReadWrite lets it read a file that another process holds open for writing.
    /// </summary>
    private static async Task<string> CalculateMD5Async(string filePath, CancellationToken cancellationToken = default)
    {
        using var md5 = MD5.Create();
        await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096, true);
        var hash = await md5.ComputeHashAsync(stream, cancellationToken);
        return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Events fire synchronously on the calling thread, so subscribers must move any UI work onto
    /// their own UI thread.
    /// </summary>
    private void OnStatusChanged(string message)
    {
        StatusChanged?.Invoke(this, message);
    }

    private void OnProgressChanged(PatchProgressEventArgs e)
    {
        ProgressChanged?.Invoke(this, e);
    }

    private void OnVersionCheckCompleted(VersionCheckResponse info)
    {
        VersionCheckCompleted?.Invoke(this, info);
    }
}
