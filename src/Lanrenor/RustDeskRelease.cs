using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Lanrenor;



/// <summary>
/// The Windows x86_64 client of one RustDesk release, with what download and verify need.
/// </summary>
public sealed record RustDeskAsset(string name, string version, string downloadUrl, long size, string sha256);



public sealed class RustDeskReleaseException : Exception
{
    public RustDeskReleaseFailure failure { get; }

    public RustDeskReleaseException(RustDeskReleaseFailure failure, string message, Exception? inner = null) : base(message, inner)
    {
        this.failure = failure;
    }
}



/// <summary>
/// Finds the latest stable RustDesk release through the public GitHub releases API, downloads its
/// Windows x86_64 client and checks it. The release document is read for tag_name, prerelease
/// and assets[] with name, size, browser_download_url and digest ("sha256:hex").
/// </summary>
public static class RustDeskRelease
{
    const string latestUrl = "https://api.github.com/repos/rustdesk/rustdesk/releases/latest";

    /// <summary>
    /// The release API refuses requests without a User-Agent.
    /// </summary>
    public static HttpClient createHttpClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("ZensaTor");
        return client;
    }

    /// <summary>
    /// An HTTP or parse failure throws Network; a prerelease, or a release without
    /// rustdesk-&lt;version&gt;-x86_64.exe and its SHA-256, throws NoStableAsset.
    /// </summary>
    public static async Task<RustDeskAsset> getLatestAsync(HttpClient http, CancellationToken token)
    {
        JsonElement release;
        try
        {
            using var response = await http.GetAsync(latestUrl, token);
            response.EnsureSuccessStatusCode();
            release = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token)).RootElement;
        }
        catch (Exception e) when (e is HttpRequestException or JsonException or TaskCanceledException && !token.IsCancellationRequested)
        {
            throw new RustDeskReleaseException(RustDeskReleaseFailure.Network, "Failed to read the latest release.", e);
        }

        try
        {
            var version = release.GetProperty("tag_name").GetString()!;
            if (release.TryGetProperty("prerelease", out var prerelease) && prerelease.GetBoolean())
                throw new RustDeskReleaseException(RustDeskReleaseFailure.NoStableAsset, "The latest release is a prerelease.");

            var name = $"rustdesk-{version}-x86_64.exe";
            foreach (var asset in release.GetProperty("assets").EnumerateArray())
            {
                if (asset.GetProperty("name").GetString() != name)
                    continue;
                var digest = asset.TryGetProperty("digest", out var d) ? d.GetString() : null;
                if (digest == null || !digest.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase))
                    break;
                return new RustDeskAsset(name, version, asset.GetProperty("browser_download_url").GetString()!,
                    asset.GetProperty("size").GetInt64(), digest.Substring("sha256:".Length));
            }
        }
        catch (Exception e) when (e is not RustDeskReleaseException)
        {
            throw new RustDeskReleaseException(RustDeskReleaseFailure.Network, "Failed to parse the latest release.", e);
        }
        throw new RustDeskReleaseException(RustDeskReleaseFailure.NoStableAsset, "The latest release has no Windows x86_64 client.");
    }

    /// <summary>
    /// Downloads into a temporary file beside file and moves it into place only when its size and
    /// SHA-256 match; otherwise InvalidDownload and nothing is left behind.
    /// </summary>
    public static async Task downloadAsync(HttpClient http, RustDeskAsset asset, string file, IProgress<(long done, long total)>? progress, CancellationToken token)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        var temp = file + ".download";
        try
        {
            using (var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                long done = 0;
                try
                {
                    using var response = await http.GetAsync(asset.downloadUrl, HttpCompletionOption.ResponseHeadersRead, token);
                    response.EnsureSuccessStatusCode();
                    long total = response.Content.Headers.ContentLength ?? asset.size;
                    await using var input = await response.Content.ReadAsStreamAsync(token);
                    await using var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None);
                    var buffer = new byte[81920];
                    int read;
                    while ((read = await input.ReadAsync(buffer, token)) > 0)
                    {
                        await output.WriteAsync(buffer.AsMemory(0, read), token);
                        sha.AppendData(buffer, 0, read);
                        done += read;
                        progress?.Report((done, total));
                    }
                }
                catch (Exception e) when (e is HttpRequestException or IOException or TaskCanceledException && !token.IsCancellationRequested)
                {
                    throw new RustDeskReleaseException(RustDeskReleaseFailure.Network, "Failed to download RustDesk.", e);
                }

                if (done != asset.size || !Convert.ToHexString(sha.GetHashAndReset()).Equals(asset.sha256, StringComparison.OrdinalIgnoreCase))
                    throw new RustDeskReleaseException(RustDeskReleaseFailure.InvalidDownload, "The downloaded RustDesk does not match the release.");
            }
            File.Move(temp, file, true);
        }
        finally
        {
            if (File.Exists(temp))
                File.Delete(temp);
        }
    }

    /// <summary>
    /// The file exists and has the asset's size and SHA-256.
    /// </summary>
    public static async Task<bool> verifyFileAsync(string file, RustDeskAsset asset, CancellationToken token)
    {
        var info = new FileInfo(file);
        if (!info.Exists || info.Length != asset.size)
            return false;
        await using var stream = info.OpenRead();
        var hash = await SHA256.HashDataAsync(stream, token);
        return Convert.ToHexString(hash).Equals(asset.sha256, StringComparison.OrdinalIgnoreCase);
    }
}
