using System;
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;

namespace Lanrenor;



/// <summary>
/// Carried as ushort; None = 0 means success, and values must stay fixed for both ends to agree.
/// </summary>
public enum RemoteSupportError : ushort
{
    None = 0,
    Busy = 1,
    ServiceUnavailable = 2,
    ServiceOutdated = 3,
    Rejected = 4,
    TicketExpired = 5,
    WrongCounter = 6,
    DownloadFailed = 7,
    VerifyFailed = 8,
    InstallFailed = 9,
    ServiceFailed = 10,
    PasswordFailed = 11,
    ConfigFailed = 12,
    IdUnavailable = 13,
    UnsafeInstallPath = 14,
    Timeout = 15,
    Internal = 16,
}



public enum RemoteSupportLiveState : byte
{
    Unknown = 0,
    Off = 1,
    Preparing = 2,
    On = 3,
}



/// <summary>
/// Progress steps in order from Accepted to Ready; Failed ends the sequence.
/// </summary>
public enum RemoteSupportState : byte
{
    None = 0,
    Accepted = 1,
    Downloading = 2,
    Installing = 3,
    Starting = 4,
    Configuring = 5,
    Ready = 6,
    Failed = 7,
}



/// <summary>
/// What the counter hands back for a remote support session: the RustDesk id and password, and
/// whether the id is borrowed.
/// </summary>
public sealed record RemoteSupportSecret(string id, string password, bool borrowed);



/// <summary>
/// Opens the secret that the counter seals to the manager's P-256 public key carried by the
/// ticket. Sealed layout, little-endian: [ushort n][n bytes: the counter's ephemeral public key,
/// SubjectPublicKeyInfo][12-byte nonce][AES-256-GCM ciphertext][16-byte tag]. The AES key is
/// HKDF-SHA256 of the ECDH secret, salted with SHA-256 of the ticket bytes, which are also the
/// associated data. Plain text: [ushort n][n bytes UTF-8 id][ushort n][n bytes UTF-8 password]
/// [byte borrowed].
/// </summary>
public static class RemoteSupport
{
    const int nonceSize = 12;
    const int tagSize = 16;

    /// <summary>
    /// Null on any failure: missing or short bytes, another ticket or key, or a changed byte.
    /// </summary>
    public static RemoteSupportSecret? open(byte[] ticketBytes, ECDiffieHellman key, byte[]? sealedBytes)
    {
        try
        {
            if (sealedBytes == null || sealedBytes.Length < 2)
                return null;

            var span = sealedBytes.AsSpan();
            int keyLength = BinaryPrimitives.ReadUInt16LittleEndian(span);
            int cipherLength = span.Length - 2 - keyLength - nonceSize - tagSize;
            if (cipherLength < 0)
                return null;

            using var peer = ECDiffieHellman.Create();
            peer.ImportSubjectPublicKeyInfo(span.Slice(2, keyLength), out _);
            var secret = key.DeriveRawSecretAgreement(peer.PublicKey);
            var aesKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, SHA256.HashData(ticketBytes), []);

            var rest = span.Slice(2 + keyLength);
            var plain = new byte[cipherLength];
            using (var aes = new AesGcm(aesKey, tagSize))
                aes.Decrypt(rest.Slice(0, nonceSize), rest.Slice(nonceSize, cipherLength), rest.Slice(nonceSize + cipherLength), plain, ticketBytes);

            var reader = plain.AsSpan();
            if (!readString(ref reader, out var id) || !readString(ref reader, out var password) || reader.Length < 1)
                return null;
            return new RemoteSupportSecret(id, password, reader[0] != 0);
        }
        catch (Exception)
        {
            return null;
        }
    }

    static bool readString(ref Span<byte> reader, [NotNullWhen(true)] out string? value)
    {
        value = null;
        if (reader.Length < 2)
            return false;
        int length = BinaryPrimitives.ReadUInt16LittleEndian(reader);
        if (reader.Length < 2 + length)
            return false;
        value = System.Text.Encoding.UTF8.GetString(reader.Slice(2, length));
        reader = reader.Slice(2 + length);
        return true;
    }
}
