/*
 * Tests the norveRio helpers against real local resources. The HTTP client runs against loopback
 * HttpListener servers and a refused port. The packet and memory stream readers run against
 * hand-built byte layouts, and the JSON and logger helpers against temporary files. The
 * encryption, timer, formatting and similarity helpers are called directly. Each test builds its
 * own servers, directories and keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using norveRio;
using Xunit;

namespace ZensaTor.Tests;

public class NorveRioTests
{
    /// <summary>
    /// A loopback HTTP server that answers every request with one status and keeps what arrived.
    /// </summary>
    sealed class LoopbackServer : IDisposable
    {
        readonly HttpListener listener = new();
        public readonly List<(string method, string path, string? auth, string? contentType, string body)> requests = new();
        public readonly string domain;

        public LoopbackServer(HttpStatusCode status)
        {
            // Port 0 lets the OS pick a free port, which is read and released so HttpListener can
            // bind it. The port is only assumed still free when the listener starts.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            domain = "127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add("http://" + domain + "/");
            listener.Start();
            // Serves one request at a time until Dispose closes the listener. GetContextAsync then
            // throws, which ends the loop inside the discarded task.
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    var request = context.Request;
                    // The list is written from the server task, and the reader is read to its end
                    // before the reply is sent, so each entry is complete.
                    lock (requests)
                        requests.Add((request.HttpMethod, request.Url!.PathAndQuery, request.Headers["__auth"], request.ContentType,
                            new StreamReader(request.InputStream).ReadToEnd()));
                    context.Response.StatusCode = (int)status;
                    // The body names the server's own domain, so the test can tell which server
                    // answered. False means Close does not block.
                    context.Response.Close(Encoding.UTF8.GetBytes("reply from " + domain), false);
                }
            });
        }

        public void Dispose() => listener.Close();
    }

    /// <summary>
    /// Loopback port 1 is expected to have no listener, giving a domain whose connection fails with
    /// no HTTP reply.
    /// </summary>
    const string refused = "127.0.0.1:1";

    [Fact]
    public async Task httpClient_triesTheDomainsInTurnAndRemembersTheOneThatAnswered()
    {
        using var rejecting = new LoopbackServer(HttpStatusCode.InternalServerError);
        using var answering = new LoopbackServer(HttpStatusCode.OK);
        var domainSet = new wDomainSet(true, refused, rejecting.domain, answering.domain);

        var context = new wHttpClientContext { requestTimeout = 5000 };
        // The refused domain gives no reply, the rejecting server's 500 fails the predicate, and
        // the answering server's 200 passes it. The client reaches the third domain.
        await wHttpClient.request("http", domainSet, "/Manager/Login", s => s == HttpStatusCode.OK, context);

        Assert.True(context.ok);
        Assert.Equal("reply from " + answering.domain, context.responseContentStringUTF8);
        Assert.Equal(new Uri("http://" + answering.domain + "/Manager/Login"), context.requestUri);
        // The rejecting server was asked exactly once.
        Assert.Single(rejecting.requests);

        // The answering domain now goes first, so the rejecting one is not asked again.
        await wHttpClient.request("http", domainSet, "/Manager/Login", s => s == HttpStatusCode.OK, context);
        Assert.Single(rejecting.requests);
        // The answering server received both requests, so the second call started with it.
        Assert.Equal(2, answering.requests.Count);

        // With null successStatus any reply ends the tries, and the context keeps it.
        var any = new wHttpClientContext();
        await wHttpClient.request("http", new wDomainSet(false, rejecting.domain, answering.domain), "/x", null, any);
        Assert.Equal(HttpStatusCode.InternalServerError, any.responseStatusCode);
        // ok stays false for the 500 even though that reply ended the tries.
        Assert.False(any.ok);
    }

    [Fact]
    public async Task httpClient_sendsGetFormAndJsonWithTheHeaders()
    {
        using var server = new LoopbackServer(HttpStatusCode.OK);
        var domainSet = new wDomainSet(false, server.domain);

        var get = new wHttpClientContext();
        // The server records the __auth header, so this checks that added headers are sent.
        get.addRequestHeader("__auth", "token");
        await wHttpClient.request("http", domainSet, "/Manager/CounterGetList?_storeId=a", null, get);

        // A string requestContent is posted as a UTF-8 url-encoded form.
        var form = new wHttpClientContext { requestContent = "_id=a&pw=b" };
        await wHttpClient.request("http", domainSet, "/Manager/Login", null, form);

        var json = new wHttpClientContext();
        // An object argument is posted as JSON. The expected body shows compact output with the
        // property name kept as written.
        await wHttpClient.request("http", domainSet, "/Manager/Delete", null, json, new { _ids = new[] { "a", "b" } });

        // Each request is awaited before the next is sent, and the server records before it
        // replies, so the requests are in sending order.
        Assert.Equal(("GET", "/Manager/CounterGetList?_storeId=a", "token"), (server.requests[0].method, server.requests[0].path, server.requests[0].auth));
        Assert.Equal(("POST", "application/x-www-form-urlencoded; charset=utf-8", "_id=a&pw=b"), (server.requests[1].method, server.requests[1].contentType, server.requests[1].body));
        Assert.Equal(("POST", "application/json; charset=utf-8", "{\"_ids\":[\"a\",\"b\"]}"), (server.requests[2].method, server.requests[2].contentType, server.requests[2].body));
    }

    [Fact]
    public async Task httpClient_leavesStatusZeroWhenNoServerAnswers()
    {
        var context = new wHttpClientContext();
        await wHttpClient.request("http", new wDomainSet(false, refused), "/Manager/Login", null, context);

        // Status 0 marks that no reply came at all, unlike any real HTTP status.
        Assert.Equal((HttpStatusCode)0, context.responseStatusCode);
        Assert.Null(context.responseContentBytes);
        // A header lookup with no response gives null, not an exception.
        Assert.Null(context.tryGetFirstResponseHeader("X-Lanrenor-RemoteSupport"));
    }

    [Fact]
    public void encDec_encryptsTheSameTextTheSameWayAndRefusesWhatItDidNotMake()
    {
        // Both the number and the passphrase feed the key, as the refusal by a key built from a
        // different number shows.
        var encDec = new wEncDec(20260715, "test passphrase");

        var encrypted = encDec.encryptStr("manager1");
        // Encryption is deterministic: the same text gives the same output, and a different text
        // gives a different one.
        Assert.Equal(encrypted, encDec.encryptStr("manager1"));
        Assert.NotEqual(encrypted, encDec.encryptStr("manager2"));
        // The output uses only the URL-safe base64 alphabet, with no padding.
        Assert.Matches("^[A-Za-z0-9_-]+$", encrypted);
        Assert.Equal("manager1", encDec.decryptStr(encrypted));

        // Input it did not produce gives null, not an exception.
        Assert.Null(encDec.decryptStr("garbage"));
        // A changed IV byte still decrypts with valid padding, to another text that the check refuses.
        Assert.Null(encDec.decryptStr(encrypted.Substring(0, 2) + (encrypted[2] == 'A' ? 'B' : 'A') + encrypted.Substring(3)));
        // A key built from a different number gives null on the same text.
        Assert.Null(new wEncDec(20260716, "test passphrase").decryptStr(encrypted));
    }

    [Fact]
    public void encDec_opensAReplyBody()
    {
        var encDec = new wEncDec(7, "test passphrase");
        // The reply layout as the server writes it: [IV][AES-256-CBC of GZip data].
        var key = HKDF.DeriveKey(HashAlgorithmName.SHA256, Encoding.UTF8.GetBytes("test passphrase"), 32, BitConverter.GetBytes(7), Encoding.ASCII.GetBytes("aes"));
        var gzip = new MemoryStream();
        // leaveOpen keeps the MemoryStream readable. Disposing the GZipStream writes the gzip
        // footer before ToArray.
        using (var stream = new GZipStream(gzip, CompressionMode.Compress, true))
            stream.Write(Encoding.UTF8.GetBytes("[{\"_id\":\"c1\"}]"));
        using var aes = Aes.Create();
        aes.Key = key;
        var iv = RandomNumberGenerator.GetBytes(16);
        // The IV comes first, then the CBC cipher text with PKCS7 padding, the EncryptCbc default.
        var body = iv.Concat(aes.EncryptCbc(gzip.ToArray(), iv)).ToArray();

        Assert.Equal("[{\"_id\":\"c1\"}]", encDec.decryptDecompressStr(body));
        // Unlike decryptStr, the bytes API throws on bad input. Random bytes fail at the padding
        // or at gzip.
        Assert.ThrowsAny<Exception>(() => encDec.decryptDecompress(RandomNumberGenerator.GetBytes(48)));
        Assert.ThrowsAny<Exception>(() => encDec.decryptDecompress(null));
    }

    /// <summary>
    /// Sign bytes that start every packet. Only the first LANRENOR.Length bytes are compared when a
    /// packet is parsed.
    /// </summary>
    static readonly byte[] sign = Encoding.ASCII.GetBytes("LANRENOR");

    [Fact]
    public void packet_readsBackWhatWasWrittenAndRefusesBadData()
    {
        using var written = new wPacket2(sign, 1, 42);
        written.write(true);
        written.write(0xA1B2C3D4u);
        written.writeBytes([9, 8, 7]);
        var bytes = written.getSpan().ToArray();
        // Expected bytes: 8 sign bytes, version 1, id 42, the bool as 1, the uint little-endian,
        // the length 3 as four bytes, then the three bytes.
        Assert.Equal([.. sign, 1, 42, 1, 0xD4, 0xC3, 0xB2, 0xA1, 3, 0, 0, 0, 9, 8, 7], bytes);

        Assert.True(wPacket2.createFromBytes(out var packet, sign, bytes, 0, bytes.Length));
        Assert.Equal(42, packet!.id);
        Assert.True(packet.read(out bool flag) && flag);
        Assert.True(packet.read(out uint number));
        Assert.Equal(0xA1B2C3D4u, number);
        Assert.True(packet.readBytes(out var array));
        Assert.Equal([9, 8, 7], array);
        // Every byte is used, so one more read fails.
        Assert.False(packet.read(out byte _));

        // A sign differing in its last byte is refused.
        Assert.False(wPacket2.createFromBytes(out _, Encoding.ASCII.GetBytes("LANRENOX"), bytes, 0, bytes.Length));
        // sign.Length + 1 bytes is one short of the header, which needs the sign, the version and
        // the id.
        Assert.False(wPacket2.createFromBytes(out _, sign, bytes, 0, sign.Length + 1));

        // The array says 3 bytes: cut before its end it fails, and so does a limit below 3.
        Assert.True(wPacket2.createFromBytes(out var cut, sign, bytes, 0, bytes.Length - 1));
        // After the bool and the uint, the 4-byte length says 3 bytes, but only 2 remain.
        // readBytes refuses before allocating.
        Assert.True(cut!.read(out bool _) && cut.read(out uint _));
        Assert.False(cut.readBytes(out _));
        Assert.True(wPacket2.createFromBytes(out var limited, sign, bytes, 0, bytes.Length));
        // Two ushorts use the same four bytes as the uint, so the position lands on the length
        // again.
        Assert.True(limited!.read(out bool _) && limited.read(out ushort _) && limited.read(out ushort _));
        // The length 3 exceeds the maxLength of 2.
        Assert.False(limited.readBytes(out _, 2));
    }

    [Fact]
    public void memoryStream_readsTheStatusPayloadLayout()
    {
        // Layout: int length 2 then "hi", length -1 (all 0xFF bytes) for a null string, int 5,
        // byte 7, then length 9 with nothing after it.
        byte[] bytes = [2, 0, 0, 0, (byte)'h', (byte)'i', 0xFF, 0xFF, 0xFF, 0xFF, 5, 0, 0, 0, 7, 9, 0, 0, 0];
        using var stream = new wMemoryStream(bytes);

        Assert.True(stream.readString(out var text));
        Assert.Equal("hi", text);
        // A length of -1 succeeds with a null string, unlike a length that runs past the data.
        Assert.True(stream.readString(out var none));
        Assert.Null(none);
        Assert.True(stream.read(out int number));
        Assert.Equal(5, number);
        Assert.True(stream.read(out byte b));
        Assert.Equal(7, b);
        // A string longer than what is left, then the end of the data.
        Assert.False(stream.readString(out _));
        // This last read also fails, so the failed string read did not leave its length bytes to
        // be read as data.
        Assert.False(stream.read(out byte _));
    }

    [Fact]
    public void json_roundTripsFilesAndFailsWithoutThrowing()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        var settingPath = Path.Combine(directory, "ZensaTor.json");
        Assert.True(wJson.serializeFile(new Setting { id = "idEnc", pw = "pwEnc", language = "en-us" }, true, settingPath));
        Assert.True(wJson.deserializeFile(out Setting? setting, settingPath));
        Assert.Equal(("idEnc", "pwEnc", "en-us"), (setting!.id, setting.pw, setting.language));

        // The update manifest is read through its fields, as the server names them.
        var manifestPath = Path.Combine(directory, "manifest.json");
        File.WriteAllText(manifestPath, "{\"files\":[{\"n\":\"Languages/en-us.json\",\"h\":\"AB\",\"s\":12}]}");
        // The manifest uses the server's short field names: n for the path, h for the hash, s for
        // the size.
        Assert.True(wJson.deserializeFile(out wHasher.Result? manifest, manifestPath));
        // Writing it back and reading it again shows the short names survive a round trip.
        Assert.True(wJson.serializeFile(manifest, false, manifestPath));
        Assert.True(wJson.deserializeFile(out manifest, manifestPath));
        Assert.Equal(("Languages/en-us.json", "AB", 12L), (manifest!.files![0].n, manifest.files[0].h, manifest.files[0].s));

        Assert.False(wJson.deserializeFile(out Setting? _, Path.Combine(directory, "missing.json")));
        // The JSON literal null parses without error but gives no object, which counts as failure.
        Assert.False(wJson.deserialize(out Setting? _, "null"));
        Assert.False(wJson.deserialize(out Setting? _, "{broken"));
        // A null string fails instead of throwing.
        Assert.False(wJson.deserialize(out Setting? _, (string?)null));
    }

    [Fact]
    public void logger_writesItsLinesToTheDaysFile()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        // Logs go to "<prefix> <local yyyy-MM-dd>.log" in the given directory, the name the test
        // builds below.
        wLogger.initialize("test", directory);
        wLogger.log("first line");
        wLogger.log(new InvalidOperationException("broken"), "[Test] Something failed.");
        // Deinitialize comes before the file is read.
        wLogger.deinitialize();

        var file = Path.Combine(directory, $"test {DateTime.Now:yyyy-MM-dd}.log");
        var text = File.ReadAllText(file);
        // The leading space shows a separator between the line's prefix and the message.
        Assert.Contains(" first line", text);
        Assert.Contains("[Test] Something failed.", text);
        // The exception is written with its type and message, after the given text.
        Assert.Contains("System.InvalidOperationException: broken", text);
    }

    [Fact]
    public void common_timesOutPerKeyAndFormatsSizes()
    {
        var key = Guid.NewGuid().ToString();
        // The first call for a key returns true and starts its period. A repeat within 200 ms
        // returns false, a new key returns true, and after 250 ms the first key returns true
        // again.
        Assert.True(wCommon.isTimedout(key, 200));
        Assert.False(wCommon.isTimedout(key, 200));
        Assert.True(wCommon.isTimedout(Guid.NewGuid().ToString(), 200));
        System.Threading.Thread.Sleep(250);
        Assert.True(wCommon.isTimedout(key, 200));

        // 512 stays in bytes, 1536 / 1024 = 1.5 KB, and 3 << 20 is 3.0 MB. 2048 << 30 stays as
        // 2048.0 GB, so GB is the largest unit.
        Assert.Equal(("512 B", "1.5 KB", "3.0 MB", "2048.0 GB"), (wCommon.byteSizeToString(512), wCommon.byteSizeToString(1536),
            wCommon.byteSizeToString(3L << 20), wCommon.byteSizeToString(2048L << 30)));
        // The most significant byte comes first: C0, A8, 00, 0A print as 192.168.0.10.
        Assert.Equal("192.168.0.10", wCommon.ipUIntToString(0xC0A8000A));
    }

    [Fact]
    public void similarity_matchesIgnoringCaseAndSpace()
    {
        // After trimming and lower-casing, the two texts are equal, so the result is exactly 1.
        Assert.Equal(1, wString.similarity("  not FOUND token\n", ["Not found token"]));
        // For example, "not found" against "not found token" needs 6 insertions over a longer
        // length of 15, which gives 1 - 6/15 = 0.6.
        Assert.InRange(wString.similarity("Not found", ["Not found token"]), 0.5, 0.99);
        Assert.Equal(0, wString.similarity(null, ["Not found token"]));
    }
}
