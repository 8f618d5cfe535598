/*
 * Connects to the native LanrenorWmscLib messaging library as a manager node, sends store-status
 * and remote-support request packets, and parses the replies into the shared CounterLive and
 * ClientLive registries or the remoteSupportResponded event. initialize must run before sends
 * reach the network, and it registers the receive callback. The native library calls
 * onReceivedData with raw bytes, which onReceived routes by packet id. Outgoing packets all go
 * through send, which pins the managed buffer for the native call. A _started flag makes
 * initialize and deinitialize idempotent.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Lanrenor;
using norveRio;

namespace ZensaTor;

public static class Wmsc
{
    /// <summary>
    /// Held in a static readonly field so the delegate whose function pointer is handed to native
    /// code stays reachable and is not garbage-collected while the library can still call it.
    /// </summary>
    static readonly OnReceivedData _onReceivedData = new(onReceivedData);
    static bool _started = false;
    static readonly byte[] sign = Encoding.ASCII.GetBytes(WmscConst.Sign);
    /// <summary>
    /// The manager's own id is the hex string of the ASCII bytes of a fixed text, passed as id0 to
    /// start.
    /// </summary>
    static readonly string managerId0 = wCommon.bytesToHexString(Encoding.ASCII.GetBytes("KAFEMGR"));

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate void OnReceivedData([MarshalAs(UnmanagedType.LPStr)] string id0, [MarshalAs(UnmanagedType.LPStr)] string id1,
        nint buffer, int bufferSize);

    [DllImport("LanrenorWmscLib.dll")]
    static extern void start([MarshalAs(UnmanagedType.LPStr)] string id0, [MarshalAs(UnmanagedType.LPStr)] string id1,
        [MarshalAs(UnmanagedType.LPStr)] string domains, ushort port,
        bool isRouter, bool connectToMain, [MarshalAs(UnmanagedType.LPStr)] string bindIps);

    [DllImport("LanrenorWmscLib.dll")]
    static extern void stop();

    [DllImport("LanrenorWmscLib.dll")]
    static extern void sendData([MarshalAs(UnmanagedType.LPStr)] string id0, [MarshalAs(UnmanagedType.LPStr)] string id1,
        nint buffer, int bufferSize, bool direct, bool forEach);

    [DllImport("LanrenorWmscLib.dll")]
    static extern void setOnReceivedData(OnReceivedData onReceivedData);

    public static void initialize()
    {
        if (_started)
            return;

        // Empty strings are passed for id1 and bindIps; isRouter is false and connectToMain is
        // true.
        start(managerId0, "", App.wmscDomains, App.wmscPort, false, true, "");
        setOnReceivedData(_onReceivedData);
        _started = true;
    }

    public static void deinitialize()
    {
        if (!_started)
            return;

        _started = false;
        stop();
    }

    /// <summary>
    /// One packet is built and its span reused for every store; each send completes inside the
    /// loop, before the using declaration disposes the packet. An empty storeIds sequence sends
    /// nothing.
    /// </summary>
    public static void sendStatusRequest(IEnumerable<string> storeIds, bool detail)
    {
        using var sendPacket = new wPacket2(sign, WmscConst.Version, (byte)WmscPacketId.StatusRequest);
        sendPacket.write(detail);
        var bytes = sendPacket.getSpan();

        foreach (var storeId in storeIds)
            send(storeId, "", bytes);
    }

    static void onReceivedData(string id0, string id1, nint buffer, int bufferSize)
    {
        try
        {
            // The native buffer is copied into a managed array before parsing; the try/catch logs
            // any parse or handler exception so none propagates back into the native caller.
            var bytes = new byte[bufferSize];
            Marshal.Copy(buffer, bytes, 0, bufferSize);
            onReceived(id0, id1, bytes);
        }
        catch (Exception ex)
        {
            wLogger.log(ex, "[Wmsc] Failed to handle received data.");
        }
    }

    static void onReceived(string id0, string id1, byte[] bytes)
    {
        // A buffer that fails to parse with the "LANRENOR" sign is dropped silently, as are unknown
        // packet ids in the switch below.
        if (!wPacket2.createFromBytes(out var packet, sign, bytes, 0, bytes.Length))
            return;
        if (packet == null)
            return;

        switch ((WmscPacketId)packet.id)
        {
            case WmscPacketId.StatusResponse:
                onReceivedStatusResponse(id0, id1, packet);
                break;
            case WmscPacketId.RemoteSupportResponse:
                onReceivedRemoteSupportResponse(id0, id1, packet);
                break;
        }
    }

    /// <summary>
    /// Payload is a bool gzip flag and a byte blob; the blob (decompressed if flagged) holds
    /// version, client count, client JSON and an optional remote-support state byte. Parsing stops
    /// at the first failed read, except that a missing state byte becomes 0.
    /// </summary>
    static void onReceivedStatusResponse(string id0, string id1, wPacket2 recvPacket)
    {
        if (!recvPacket.read(out bool compressGzip))
            return;
        if (!recvPacket.readBytes(out var data))
            return;
        if (data == null)
            return;

        if (compressGzip)
            data = wCommon.decompressGZip(data);

        using var stream = new wMemoryStream(data);

        if (!stream.readString(out var version))
            return;
        if (!stream.read(out int clientCount))
            return;
        if (!stream.readString(out var clientJson))
            return;
        if (!stream.read(out byte remoteSupportState))
            remoteSupportState = 0;

        var now = wCommon.getTimerMsLong();
        // Counter state is keyed by id1 and updated before the JSON is checked, so a response with
        // no client list still refreshes the counter's lastLiveTime.
        var counter = CounterLive.get(id1);
        counter.version = version ?? "";
        counter.clientCount = clientCount;
        counter.remoteSupportState = (RemoteSupportLiveState)remoteSupportState;
        counter.lastLiveTime = now;

        if (string.IsNullOrEmpty(clientJson))
            return;
        if (!wJson.deserialize(out List<ClientLiveInfo> clients, clientJson))
            return;

        // Every client in this response is tagged with the sender's id0, upper-cased.
        var storeId = id0.ToUpperInvariant();
        foreach (var info in clients)
        {
            if (string.IsNullOrEmpty(info.clientId))
                continue;

            var client = ClientLive.get(info.clientId);
            client._storeId = storeId;
            client.version = info.version ?? "";
            client.osVersion = info.osVersion ?? "";
            client.machineName = info.machineName ?? "";
            client.mac = info.mac ?? "";
            client.elapsedSec = info.elapsedSec;
            // lastLiveElapsedMs is an age relative to now: with now = 100000 and 2500 elapsed,
            // lastLiveTime becomes 97500; a negative age stores 0.
            client.lastLiveTime = info.lastLiveElapsedMs < 0 ? 0 : now - info.lastLiveElapsedMs;
            client.state = info.state;
            client.lastStateTime = now;
        }
    }

    public sealed record RemoteSupportReply(string counterId, uint requestId, RemoteSupportState state,
        RemoteSupportError error, int progress, byte[]? sealedBytes);

    public static event Action<RemoteSupportReply>? remoteSupportResponded;

    public static void sendRemoteSupportRequest(string storeId, string counterId, uint requestId,
        byte[] ticketBytes, byte[] signature)
    {
        using var sendPacket = new wPacket2(sign, WmscConst.Version, (byte)WmscPacketId.RemoteSupportRequest);
        sendPacket.write(requestId);
        sendPacket.writeBytes(ticketBytes);
        sendPacket.writeBytes(signature);
        send(storeId, counterId, sendPacket.getSpan());
    }

    static void onReceivedRemoteSupportResponse(string id0, string id1, wPacket2 recvPacket)
    {
        if (!recvPacket.read(out uint requestId)) return;
        if (!recvPacket.read(out byte state)) return;
        if (!recvPacket.read(out ushort error)) return;
        if (!recvPacket.read(out byte progress)) return;
        // Reading stops silently if any field is missing; 4096u is passed as the size argument for
        // the sealed byte blob.
        if (!recvPacket.readBytes(out var sealedBytes, 4096u))
            return;

        // The reply's counterId comes from the sender's id1; nothing is raised when no handler is
        // subscribed.
        remoteSupportResponded?.Invoke(new RemoteSupportReply(
            id1, requestId, (RemoteSupportState)state, (RemoteSupportError)error, progress, sealedBytes));
    }

    /// <summary>
    /// Empty or array-less segments are not sent. The array is pinned so the native call can read
    /// it, the segment offset is added to the pinned base address (offset 16 gives base + 16), and
    /// the handle is freed in finally whether or not sendData throws.
    /// </summary>
    static void send(string id0, string id1, ArraySegment<byte> bytes)
    {
        if (bytes.Array == null || bytes.Count == 0)
            return;

        var handle = GCHandle.Alloc(bytes.Array, GCHandleType.Pinned);
        try
        {
            var address = handle.AddrOfPinnedObject() + bytes.Offset;
            sendData(id0, id1, address, bytes.Count, false, false);
        }
        catch { }
        finally
        {
            handle.Free();
        }
    }
}
