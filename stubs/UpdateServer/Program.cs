// A stand-in for the game's update server, not the real one: it serves FOLDER/release.json, a manifest made from
// FOLDER/files and those files gzipped, so that the launcher can be tried and tested.
// Start: dotnet run --project stubs/UpdateServer -- FOLDER [PREFIX]
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace UpdateServer;

public static class Program
{
    private const string UpdatesPath = "/updates/1v1/";

    public static void Main(string[] args)
    {
        var prefix = args.Length > 1 ? args[1] : "http://127.0.0.1:8080/";
        Start(args[0], prefix);
        Console.WriteLine($"Serving {args[0]} at {prefix}");
        Thread.Sleep(Timeout.Infinite);
    }

    public static HttpListener Start(string folder, string prefix)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                Serve(await listener.GetContextAsync(), folder, prefix);
            }
        });
        return listener;
    }

    private static void Serve(HttpListenerContext context, string folder, string prefix)
    {
        var path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath);
        var release = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "release.json")))!;
        var filesFolder = Path.Combine(folder, "files");
        var file = path.StartsWith(UpdatesPath) && path.EndsWith(".gz") ? Path.Combine(filesFolder, path[UpdatesPath.Length..^3]) : "";
        byte[]? body = null;

        if (path == "/api/version.php")
        {
            release["download_base_url"] ??= prefix + UpdatesPath[1..];
            body = Encoding.UTF8.GetBytes(release.ToJsonString());
        }
        else if (path == UpdatesPath + "version.json")
        {
            body = JsonSerializer.SerializeToUtf8Bytes(new
            {
                version = release["latest_version"],
                build_number = release["latest_build"],
                generated_at = DateTime.UtcNow.ToString("o"),
                files = Directory.GetFiles(filesFolder, "*", SearchOption.AllDirectories).Select(f => new
                {
                    path = Path.GetRelativePath(filesFolder, f).Replace('\\', '/'),
                    hash = Convert.ToHexStringLower(MD5.HashData(File.ReadAllBytes(f))),
                    size = new FileInfo(f).Length
                })
            });
        }
        else if (File.Exists(file))
        {
            using var gzipped = new MemoryStream();
            using (var gzip = new GZipStream(gzipped, CompressionLevel.Optimal))
            {
                gzip.Write(File.ReadAllBytes(file));
            }
            body = gzipped.ToArray();
        }

        context.Response.StatusCode = body == null ? 404 : 200;
        context.Response.OutputStream.Write(body ?? []);
        context.Response.Close();
    }
}
