/*
 * Drives Wmsc end to end over loopback UDP. The test binds a socket, points Wmsc at it through an
 * environment variable, and checks each datagram Wmsc sends. It then feeds replies whose effects
 * show in CounterLive, ClientLive and the remoteSupportResponded event. Datagrams are built by
 * hand, so the expected bytes follow the wire layout on their own: two NUL-terminated ids, then
 * the sign, version 1, the packet id and the fields. Replies are handled off the test thread, so
 * the test polls or blocks with timeouts.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using norveRio;
using Xunit;

namespace ZensaTor.Tests;

/// <summary>
/// Wmsc starts once a process, so its whole path runs in one class: the test plays the relay and
/// the counter on a loopback UDP socket, and the stand-in library relays to it.
/// </summary>
public class WmscTests
{
    /// <summary>
    /// libc setenv changes the environment that native getenv reads. On Unix, the managed
    /// Environment API keeps its own copy.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    static extern int setenv(string name, string value, int overwrite);

    static readonly byte[] sign = Encoding.ASCII.GetBytes("LANRENOR");

    /// <summary>
    /// Each id is ASCII and ends with a 0 byte. An empty id is that single 0 byte.
    /// </summary>
    static byte[] datagram(string id0, string id1, byte[] packet) =>
        [.. Encoding.ASCII.GetBytes(id0), 0, .. Encoding.ASCII.GetBytes(id1), 0, .. packet];

    static byte[] packet(byte id, params byte[][] fields)
    {
        var stream = new MemoryStream();
        stream.Write(sign);
        stream.WriteByte(1);
        stream.WriteByte(id);
        foreach (var field in fields)
            stream.Write(field);
        return stream.ToArray();
    }

    /// <summary>
    /// Byte arrays carry a uint length. Strings inside the status payload carry an int length, the
    /// same four bytes at these sizes.
    /// </summary>
    static byte[] bytesField(byte[] bytes) => [.. BitConverter.GetBytes((uint)bytes.Length), .. bytes];

    static byte[] stringField(string text) => bytesFieldInt(Encoding.UTF8.GetBytes(text));

    static byte[] bytesFieldInt(byte[] bytes) => [.. BitConverter.GetBytes(bytes.Length), .. bytes];

    /// <summary>
    /// Waits up to 5 seconds. The sender's endpoint is kept so the replies go back to Wmsc's
    /// socket.
    /// </summary>
    static byte[] receive(UdpClient relay, ref IPEndPoint? from)
    {
        var task = relay.ReceiveAsync();
        Assert.True(task.Wait(5000), "Nothing reached the relay.");
        from = task.Result.RemoteEndPoint;
        return task.Result.Buffer;
    }

    /// <summary>
    /// Polls every 10 ms for about 5 seconds, then asserts once more, so a condition that never
    /// comes true fails the test.
    /// </summary>
    static void waitFor(Func<bool> condition)
    {
        for (var i = 0; i < 500 && !condition(); i++)
            Thread.Sleep(10);
        Assert.True(condition());
    }

    [Fact]
    public void wmsc_sendsRequestsAndFillsTheLiveStateFromReplies()
    {
        using var relay = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // Set before initialize, so the relay address is in place when Wmsc starts.
        Assert.Equal(0, setenv("LANRENOR_WMSC_RELAY", "127.0.0.1:" + ((IPEndPoint)relay.Client.LocalEndPoint!).Port, 1));
        var replies = new BlockingCollection<Wmsc.RemoteSupportReply>();
        // Subscribed before initialize, and the collection lets the test block until a reply is
        // raised.
        Wmsc.remoteSupportResponded += replies.Add;
        Wmsc.initialize();
        try
        {
            // A status request with the detail flag goes to each store.
            IPEndPoint? manager = null;
            Wmsc.sendStatusRequest(["store-a", "store-b"], true);
            // Packet 1 carries one byte, 1 for the detail flag. The counter id is empty, so the
            // request goes to the whole store.
            Assert.Equal(datagram("store-a", "", packet(1, [1])), receive(relay, ref manager));
            Assert.Equal(datagram("store-b", "", packet(1, [1])), receive(relay, ref manager));

            // A gzip-compressed status response with a trailing remote support state.
            var clients = "[{\"clientId\":\"pc-01\",\"version\":\"3.2\",\"osVersion\":\"Windows 11\",\"machineName\":\"PC01\",\"mac\":\"AABBCCDDEEFF\",\"elapsedSec\":3600,\"lastLiveElapsedMs\":500,\"state\":3}]";
            // Payload: the version string, the int client count 4, the clients JSON, then one byte
            // of remote support state.
            byte[] payload = [.. stringField("5.0.1"), .. BitConverter.GetBytes(4), .. stringField(clients), 3];
            var gzip = new MemoryStream();
            using (var stream = new GZipStream(gzip, CompressionMode.Compress, true))
                stream.Write(payload);
            var before = wCommon.getTimerMsLong();
            // The first field 1 marks the payload as gzip, unlike the plain response below, which
            // sends 0.
            relay.Send(datagram("store-a", "counter-a", packet(2, [1], bytesField(gzip.ToArray()))), manager);

            // The clients are filled last.
            var client = ClientLive.get("PC-01");
            // Clients are filled last, so once the state shows, the counter is complete. Lookups
            // in upper case find the ids sent in lower case.
            waitFor(() => client.state == 3);
            var counter = CounterLive.get("COUNTER-A");
            Assert.Equal(("5.0.1", 4, Lanrenor.RemoteSupportLiveState.On), (counter.version, counter.clientCount, counter.remoteSupportState));
            Assert.Equal(("STORE-A", "3.2", "Windows 11", "PC01", "AABBCCDDEEFF", 3600L, 3),
                (client._storeId, client.version, client.osVersion, client.machineName, client.mac, client.elapsedSec, client.state));
            // lastLiveTime is the receive time minus lastLiveElapsedMs, so it must lie 500 ms
            // before the interval around receipt.
            Assert.InRange(client.lastLiveTime, before - 500, wCommon.getTimerMsLong() - 500);

            // A plain response from an older counter ends before the state, which reads as Unknown.
            relay.Send(datagram("store-b", "counter-b", packet(2, [0], bytesField([.. stringField("4.9"), .. BitConverter.GetBytes(0), .. stringField("")]))), manager);
            // A lower-case lookup finds the same counter, so lookups ignore case.
            var old = CounterLive.get("counter-b");
            waitFor(() => old.version == "4.9");
            Assert.Equal(Lanrenor.RemoteSupportLiveState.Unknown, old.remoteSupportState);

            // A remote support request goes to the counter with its id, ticket and signature.
            Wmsc.sendRemoteSupportRequest("store-a", "counter-a", 77, [1, 2, 3], [4, 5]);
            // Packet 42: the uint request id, then the ticket and the signature as length-prefixed
            // byte fields.
            Assert.Equal(datagram("store-a", "counter-a", packet(42, BitConverter.GetBytes(77u), bytesField([1, 2, 3]), bytesField([4, 5]))), receive(relay, ref manager));

            // A reply with more than 4096 sealed bytes is dropped; the next one is raised.
            relay.Send(datagram("store-a", "counter-a", packet(43, BitConverter.GetBytes(76u), [6], BitConverter.GetBytes((ushort)0), [100], bytesField(new byte[4097]))), manager);
            // Exactly 4096 sealed bytes is accepted, so the limit includes 4096.
            relay.Send(datagram("store-a", "counter-a", packet(43, BitConverter.GetBytes(77u), [7], BitConverter.GetBytes((ushort)1), [50], bytesField(new byte[4096]))), manager);
            Assert.True(replies.TryTake(out var reply, 5000));
            Assert.Equal(("counter-a", 77u, Lanrenor.RemoteSupportState.Failed, Lanrenor.RemoteSupportError.Busy, 50, 4096),
                (reply.counterId, reply.requestId, reply.state, reply.error, reply.progress, reply.sealedBytes!.Length));
            // No other reply is raised within 200 ms, so the oversized reply was dropped.
            Assert.False(replies.TryTake(out _, 200));
        }
        finally
        {
            Wmsc.remoteSupportResponded -= replies.Add;
            // Unsubscribing and deinitializing in finally leave Wmsc stopped even when an
            // assertion fails.
            Wmsc.deinitialize();
        }
    }
}
