/*
 * Tests the Lanrenor side in memory. A secret is sealed the way the counter seals it and must open
 * only with the ticket and manager key it was sealed for. The release lookup must pick the stable
 * Windows executable, download it and check its hash, and report each failure as a typed
 * exception. Client state names must go through the translator when one is set. The HTTP tests use
 * their own message handler, so no request leaves the process.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Lanrenor;
using Xunit;

namespace ZensaTor.Tests;

public class LanrenorTests
{
    /// <summary>
    /// Seals a secret as the counter does, to the layout in RemoteSupport's summary.
    /// </summary>
    static byte[] seal(byte[] ticketBytes, ECDiffieHellman manager, string id, string password, bool borrowed)
    {
        // A fresh key pair for each seal. Its public half travels in the output, so the opener can
        // derive the same agreement with the manager's private key.
        using var ephemeral = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        // The AES key comes from the raw ECDH agreement, salted with the ticket's SHA-256. A
        // different ticket or a different manager key gives a different key, and the tag check
        // fails.
        var key = HKDF.DeriveKey(HashAlgorithmName.SHA256, ephemeral.DeriveRawSecretAgreement(manager.PublicKey), 32, SHA256.HashData(ticketBytes), []);
        var plain = new MemoryStream();
        foreach (var text in new[] { id, password })
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            // Each text is a two-byte length in host byte order, then its UTF-8 bytes. For
            // example, "pässword" is 9 bytes, because ä takes two.
            plain.Write(BitConverter.GetBytes((ushort)bytes.Length));
            plain.Write(bytes);
        }
        // One trailing byte holds the borrowed flag, so the plain text here is 2+9+2+9+1 = 23
        // bytes.
        plain.WriteByte(borrowed ? (byte)1 : (byte)0);

        var nonce = RandomNumberGenerator.GetBytes(12);
        var cipher = new byte[plain.Length];
        var tag = new byte[16];
        // The ticket is also the associated data, so it is bound both through the key and through
        // the tag.
        using (var aes = new AesGcm(key, 16))
            aes.Encrypt(nonce, plain.ToArray(), cipher, tag, ticketBytes);

        var publicKey = ephemeral.ExportSubjectPublicKeyInfo();
        // Output layout: a ushort key length, the SubjectPublicKeyInfo, the 12-byte nonce, the
        // cipher text the same length as the plain text, then the 16-byte tag.
        return [.. BitConverter.GetBytes((ushort)publicKey.Length), .. publicKey, .. nonce, .. cipher, .. tag];
    }

    [Fact]
    public void remoteSupport_opensTheSealedSecretOnlyForItsTicketAndKey()
    {
        using var manager = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var ticket = Encoding.UTF8.GetBytes("ticket for counter 1");
        var sealedBytes = seal(ticket, manager, "123456789", "pässword", true);

        // The whole record comes back equal, including the non-ASCII password and the flag.
        Assert.Equal(new RemoteSupportSecret("123456789", "pässword", true), RemoteSupport.open(ticket, manager, sealedBytes));

        // A different ticket changes both the salt and the associated data, so open returns null.
        Assert.Null(RemoteSupport.open(Encoding.UTF8.GetBytes("ticket for counter 2"), manager, sealedBytes));
        using var otherKey = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        Assert.Null(RemoteSupport.open(ticket, otherKey, sealedBytes));
        var changed = (byte[])sealedBytes.Clone();
        // The tag is the last 16 bytes, and the 23 cipher bytes sit just before it. Index ^20
        // therefore flips a cipher bit, and authentication must refuse it.
        changed[^20] ^= 1;
        Assert.Null(RemoteSupport.open(ticket, manager, changed));
        // 40 bytes is shorter than a P-256 SubjectPublicKeyInfo alone, so a truncated record gives
        // null.
        Assert.Null(RemoteSupport.open(ticket, manager, sealedBytes[..40]));
        // A null record also gives null, not an exception.
        Assert.Null(RemoteSupport.open(ticket, manager, null));
    }

    /// <summary>
    /// Answers the release document and the download from the test's own bytes; no network.
    /// </summary>
    sealed class ReleaseHandler(string release, byte[] download) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Routes by host and path. The API host gets the release JSON, a path ending in
            // /missing.exe gets 404, and every other URL gets the download bytes.
            var response = request.RequestUri!.Host == "api.github.com"
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(release) }
                : request.RequestUri.AbsolutePath.EndsWith("/missing.exe")
                    ? new HttpResponseMessage(HttpStatusCode.NotFound)
                    : new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(download) };
            return Task.FromResult(response);
        }
    }

    /// <summary>
    /// The document holds an Android asset that must be passed over, then the asset under test. Its
    /// size and lowercase sha256 digest are computed from exe, so the download can be verified
    /// against them.
    /// </summary>
    static string releaseDocument(bool prerelease, string assetName, byte[] exe) => $$"""
        {"tag_name":"1.4.2","prerelease":{{(prerelease ? "true" : "false")}},"assets":[
          {"name":"rustdesk-1.4.2-aarch64.apk","size":5,"browser_download_url":"https://example.invalid/a.apk","digest":"sha256:00"},
          {"name":"{{assetName}}","size":{{exe.Length}},"browser_download_url":"https://example.invalid/d/{{assetName}}","digest":"sha256:{{Convert.ToHexString(SHA256.HashData(exe)).ToLowerInvariant()}}"}]}
        """;

    [Fact]
    public async Task rustDeskRelease_picksTheWindowsClientDownloadsAndVerifiesIt()
    {
        // Random bytes make the hash check meaningful, since no other content can match the
        // digest.
        var exe = RandomNumberGenerator.GetBytes(200_000);
        using var http = new HttpClient(new ReleaseHandler(releaseDocument(false, "rustdesk-1.4.2-x86_64.exe", exe), exe));

        var asset = await RustDeskRelease.getLatestAsync(http, CancellationToken.None);
        // The name, the version from tag_name, the URL and the size all come from the second
        // asset, not the APK.
        Assert.Equal(("rustdesk-1.4.2-x86_64.exe", "1.4.2", "https://example.invalid/d/rustdesk-1.4.2-x86_64.exe", 200_000L),
            (asset.name, asset.version, asset.downloadUrl, asset.size));

        // The target directory is not created here, so it exists afterwards only because the
        // download put the file there.
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "RustDesk", asset.name);
        var reports = new System.Collections.Generic.List<(long done, long total)>();
        await RustDeskRelease.downloadAsync(http, asset, file, new SynchronousProgress(reports.Add), CancellationToken.None);

        Assert.Equal(exe, File.ReadAllBytes(file));
        // The last progress report is (size, size), with the total taken from the asset.
        Assert.Equal((200_000L, 200_000L), reports[^1]);
        Assert.True(await RustDeskRelease.verifyFileAsync(file, asset, CancellationToken.None));
        // The with-copy changes only the digest to all zeros, and verification must then fail on
        // the same file.
        Assert.False(await RustDeskRelease.verifyFileAsync(file, asset with { sha256 = new string('0', 64) }, CancellationToken.None));
        // Exactly one file remains after download and both checks.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(file)!));
    }

    [Fact]
    public async Task rustDeskRelease_refusesPrereleasesMissingAssetsAndBadDownloads()
    {
        var exe = RandomNumberGenerator.GetBytes(1000);
        // Unwraps the failure kind, so each case below checks which failure was raised, not just
        // that one was.
        async Task<RustDeskReleaseFailure> failure(Func<Task> action) => (await Assert.ThrowsAsync<RustDeskReleaseException>(action)).failure;

        using var prerelease = new HttpClient(new ReleaseHandler(releaseDocument(true, "rustdesk-1.4.2-x86_64.exe", exe), exe));
        // A prerelease is refused even though it carries a matching executable.
        Assert.Equal(RustDeskReleaseFailure.NoStableAsset, await failure(() => RustDeskRelease.getLatestAsync(prerelease, CancellationToken.None)));
        using var noWindowsClient = new HttpClient(new ReleaseHandler(releaseDocument(false, "rustdesk-1.4.2-x86_64.msi", exe), exe));
        // An .msi alone does not count as the Windows client.
        Assert.Equal(RustDeskReleaseFailure.NoStableAsset, await failure(() => RustDeskRelease.getLatestAsync(noWindowsClient, CancellationToken.None)));
        // Unparsable release JSON is reported as Network, the same kind as a failed request.
        using var broken = new HttpClient(new ReleaseHandler("{not json", exe));
        Assert.Equal(RustDeskReleaseFailure.Network, await failure(() => RustDeskRelease.getLatestAsync(broken, CancellationToken.None)));

        var directory = Directory.CreateTempSubdirectory().FullName;
        var file = Path.Combine(directory, "rustdesk.exe");
        // This handler serves 1000 random bytes that cannot match the asset's hash. Its release
        // text is never requested in this part.
        using var wrongBytes = new HttpClient(new ReleaseHandler("", RandomNumberGenerator.GetBytes(1000)));
        var asset = new RustDeskAsset("rustdesk.exe", "1.4.2", "https://example.invalid/d/rustdesk.exe", exe.Length, Convert.ToHexString(SHA256.HashData(exe)));
        // The bytes arrive but fail the hash, so the failure is InvalidDownload.
        Assert.Equal(RustDeskReleaseFailure.InvalidDownload, await failure(() => RustDeskRelease.downloadAsync(wrongBytes, asset, file, null, CancellationToken.None)));
        // The 404 path fails as Network.
        Assert.Equal(RustDeskReleaseFailure.Network, await failure(() => RustDeskRelease.downloadAsync(wrongBytes, asset with { downloadUrl = "https://example.invalid/missing.exe" }, file, null, CancellationToken.None)));
        // Neither failed download leaves any file in the directory.
        Assert.Empty(Directory.GetFiles(directory));
    }

    /// <summary>
    /// Calls the callback at once on the reporting thread. Progress&lt;T&gt; would post to a
    /// captured context instead, so reports[^1] is complete once the await returns.
    /// </summary>
    sealed class SynchronousProgress(Action<(long, long)> report) : IProgress<(long done, long total)>
    {
        public void Report((long done, long total) value) => report(value);
    }

    [Fact]
    public void clientStates_nameThroughTheTranslatorOrByTheirOwnName()
    {
        Assert.Equal("SeatMovePending", ClientStates.getName(ClientState.SeatMovePending));
        // The translator wraps whatever key it gets, which shows the key is "ClientState_"
        // followed by the state's name.
        Localize.translator = (key, args) => "<" + key + ">";
        try
        {
            Assert.Equal("<ClientState_SeatMovePending>", ClientStates.getName(ClientState.SeatMovePending));
        }
        finally
        {
            // Localize.translator is static, so it is cleared in finally and later tests see no
            // translator.
            Localize.translator = null;
        }
    }
}
