/*
 * Defines the one-byte packet ids of the client protocol, along with its signature text and
 * version constant.
 */
using System;
using System.Buffers;
using System.Threading.Channels;
using norveRio;

namespace Lanrenor;



/// <summary>
/// Before StoreIsChanged, request 1 pairs with response 2. From 4 onward, each request has an even
/// value and its response takes the next odd value, e.g. RemoteSupportRequest 42 and
/// RemoteSupportResponse 43. The byte base caps ids at 255.
/// </summary>
public enum WmscPacketId : byte
{
    StatusRequest = 1,
    StatusResponse = 2,
    StoreIsChanged = 3,
    ClientLiveRequest = 4,
    ClientLiveResponse = 5,
    ClientCheckIdRequest = 6,
    ClientCheckIdResponse = 7,
    ClientSignupRequest = 8,
    ClientSignupResponse = 9,
    ClientLoginRequest = 10,
    ClientLoginResponse = 11,
    ClientUnifiedAccountCheckIdRequest = 12,
    ClientUnifiedAccountCheckIdResponse = 13,
    ClientUnifiedAccountLinkRequest = 14,
    ClientUnifiedAccountLinkResponse = 15,
    ClientSessionEndRequest = 16,
    ClientSessionEndResponse = 17,
    ClientChargeRequest = 18,
    ClientChargeResponse = 19,
    ClientComboListRequest = 20,
    ClientComboListResponse = 21,
    ClientSeatMoveRequest = 22,
    ClientSeatMoveResponse = 23,
    ClientWallpaperRequest = 24,
    ClientWallpaperResponse = 25,
    ClientProductListRequest = 26,
    ClientProductListResponse = 27,
    ClientProductImageRequest = 28,
    ClientProductImageResponse = 29,
    ClientProductOrderRequest = 30,
    ClientProductOrderResponse = 31,
    ClientMessageRequest = 32,
    ClientMessageResponse = 33,
    ClientProfileRequest = 34,
    ClientProfileResponse = 35,
    ClientPasswordSetRequest = 36,
    ClientPasswordSetResponse = 37,
    ClientUnlockOpenRequest = 38,
    ClientUnlockOpenResponse = 39,
    ClientPauseRequest = 40,
    ClientPauseResponse = 41,
    RemoteSupportRequest = 42,
    RemoteSupportResponse = 43,
}



/// <summary>
/// Constants shared by both ends to recognise the protocol; Sign is eight characters long and
/// Version fits in a single byte.
/// </summary>
public static class WmscConst
{
    public const string Sign = "LANRENOR";
    public const byte Version = 1;
}
