using System.Buffers;
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;

namespace Lanrenor;



public enum RemoteSupportVerify
{
    Ok = 0,
    BadSignature = 1, // 서명(또는 공개키) 불일치
    BadTicket = 2,     // 형식·지점 불일치
    Expired = 3,       // 만료 시각 경과
}



/// <summary>
/// The relay port 21117 sits next to the hbbs port 21116 on the same host, matching the open-port
/// note below.
/// </summary>
public static class RustDeskServer
{
    // hbbs 21116은 TCP·UDP, hbbr 21117은 TCP를 각각 열어야 한다.
    // 공개키는 공개키이므로 클라이언트에 실어도 비밀이 아니다.
    public const string host = "rustdesk.example:21116";
    public const string relay = "rustdesk.example:21117";
    public const string api = "";
    public const string key = "RUSTDESK_SERVER_KEY";
}
