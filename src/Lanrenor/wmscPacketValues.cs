/*
 * Defines the result, mode, state and kind codes carried in client protocol packets, plus limit
 * constants for messages, product lists and orders. Every result enum here is byte-based, with Ok
 * = 0 for success and error codes counting up from 1. Mode enums select what one request type
 * does, such as Ensure, Cancel or List. ClientState is the only int-based enum and starts at 1, so
 * its default value 0 names no state.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using norveRio;

namespace Lanrenor;



/// <summary>
/// Starts at 1, so a zero byte matches no kind.
/// </summary>
public enum ChargeRequestKind : byte
{
    Charge = 1,
    Combo = 2,
}



public enum ChargeRequestMode : byte
{
    Ensure = 0,
    Cancel = 1,
    List = 2,
}



/// <summary>
/// Values 0 through 8 match ProductOrderResult name for name; from 9 the two differ, with
/// Insufficient here and EmptyOrder there.
/// </summary>
public enum ChargeRequestResult : byte
{
    Ok = 0,
    Forbidden = 1,
    InvalidRequest = 2,
    SeatNotFound = 3,
    TooMany = 4,
    NotCancelable = 5,
    Throttled = 6,
    DbError = 7,
    NotSellable = 8,
    Insufficient = 9,
    NoRoomWhileInUse = 10,
    AlreadyDone = 11,
    NotActivated = 12,
    AlreadyOwned = 13,
}



/// <summary>
/// States start at 1, so a zeroed byte matches no state.
/// </summary>
public enum ChargeRequestState : byte
{
    Pending = 1,
    Approving = 2,
    Approved = 3,
    Rejected = 4,
    Expired = 5,
    Canceled = 6,
}



/// <summary>
/// NotFoundOrBadPassword uses one code for both cases, so a reply does not tell which of them
/// happened.
/// </summary>
public enum ClientAccountResult : byte
{
    Ok = 0,
    Duplicate = 1,
    NotFoundOrBadPassword = 2,
    InvalidInput = 3,
    DbError = 4,
    CentralUnreachable = 5,
    AlreadyLinked = 6,
    PasswordNotSet = 7,
}



public enum ClientComboListResult : byte
{
    Ok = 0,
    Forbidden = 1,
    SeatNotFound = 2,
    DbError = 3,
}



public enum ClientPasswordSetResult : byte
{
    Ok = 0,
    NotFound = 1,
    AlreadySet = 2,
    InvalidInput = 3,
    Throttled = 4,
    DbError = 5,
}



public enum ClientPauseResult : byte
{
    Ok = 0,
    Forbidden = 1,
    NotFound = 2,
    NotAllowed = 3,
    NotPausable = 4,
    DbError = 5,
}



public enum ClientProductImageResult : byte
{
    Ok = 0,
    None = 1,
    Busy = 2,
    SeatNotFound = 3,
    Forbidden = 4,
    NotFound = 5,
    DbError = 6,
}



public enum ClientProductListResult : byte
{
    Ok = 0,
    Forbidden = 1,
    SeatNotFound = 2,
    DbError = 3,
}



public enum ClientProfileMode : byte
{
    Get = 0,
    Update = 1,
}



public enum ClientProfileResult : byte
{
    Ok = 0,
    Forbidden = 1,
    NotAllowed = 2,
    NotFound = 3,
    BadPassword = 4,
    InvalidInput = 5,
    Throttled = 6,
    UnifiedBadPassword = 7,
    UnifiedUnreachable = 8,
    DbError = 9,
}



/// <summary>
/// Idle is 1 and the rest count up in order, so Offline is 2, Paused is 10 and ChargeWait is 11.
/// </summary>
public enum ClientState
{
    Idle = 1,
    Offline,
    InUse,
    Pending,
    StaffInUse,
    StaffPending,
    SeatMovePending,
    Reserved,
    Maintenance,
    Paused,
    ChargeWait,
}



public enum ClientUnifiedAccountLinkMode : byte
{
    Create = 0,
    Link = 1,
}



public enum ClientUnlockOpenResult : byte
{
    Ok = 0,
    SeatNotFound = 1,
    AlreadyInUse = 2,
    Throttled = 3,
    DbError = 4,
}



public enum ClientWallpaperResult : byte
{
    Ok = 0,
    None = 1,
    Busy = 2,
    NotFound = 3,
    DbError = 4,
}



/// <summary>
/// sendCooldownMs is in milliseconds, so 1000 is one second.
/// </summary>
public static class MessageLimit
{
    public const int maxTextLength = 500;
    public const int pageSize = 50;
    public const int maxSearchHits = 500;
    public const int sendCooldownMs = 1000;
}



public enum MessageMode : byte
{
    Send = 0,
    MarkRead = 1,
    List = 2,
}



public enum MessageResult : byte
{
    Ok = 0,
    Forbidden = 1,
    InvalidRequest = 2,
    EmptyText = 3,
    TooLong = 4,
    Throttled = 5,
    DbError = 6,
}



public enum MessageSender : byte
{
    Member = 1,
    Counter = 2,
}



/// <summary>
/// maxResponseBytes works out to 2 * 1024 * 1024 = 2,097,152 bytes.
/// </summary>
public static class ProductListLimit
{
    public const int maxProductCount = 2000;
    public const int maxResponseBytes = 2 * 1024 * 1024;
}



/// <summary>
/// Other is 9, leaving a gap after ComboCanceled = 4, so values 5 to 8 match no reason.
/// </summary>
public enum ProductOrderCancelReason : byte
{
    OrderMistake = 1,
    LateCancel = 2,
    SaleMistake = 3,
    ComboCanceled = 4,
    Other = 9,
}



public enum ProductOrderCanceledBy : byte
{
    Customer = 1,
    Counter = 2,
}



public enum ProductOrderKind : byte
{
    SeatOrder = 1,
    CounterSale = 2,
    CounterGift = 3,
    ComboGift = 4,
}



/// <summary>
/// With 20 lines of at most 99 each, a single order holds at most 1,980 items.
/// </summary>
public static class ProductOrderLimit
{
    public const int maxLines = 20;
    public const int maxQuantityPerLine = 99;
    public const int maxOpenPerAccount = 5;
    public const int listLimit = 10;
}



/// <summary>
/// Uses the same values as ChargeRequestMode: Ensure 0, Cancel 1, List 2.
/// </summary>
public enum ProductOrderMode : byte
{
    Ensure = 0,
    Cancel = 1,
    List = 2,
}



public enum ProductOrderResult : byte
{
    Ok = 0,
    Forbidden = 1,
    InvalidRequest = 2,
    SeatNotFound = 3,
    TooMany = 4,
    NotCancelable = 5,
    Throttled = 6,
    DbError = 7,
    NotSellable = 8,
    EmptyOrder = 9,
}



public enum ProductOrderState : byte
{
    Pending = 1,
    Claiming = 2,
    Preparing = 3,
    Delivered = 4,
    Canceled = 5,
}



/// <summary>
/// None is 0, so a zeroed byte means the seat is not blocked.
/// </summary>
public enum SeatBlock : byte
{
    None = 0,
    Reserved = 1,
    Maintenance = 2,
}



public enum SeatMoveMode : byte
{
    Begin = 0,
    Cancel = 1,
}



public enum SeatMoveResult : byte
{
    Ok = 0,
    Forbidden = 1,
    NotFound = 2,
    NotAllowed = 3,
    NotMovable = 4,
    DbError = 5,
}



/// <summary>
/// None is 0, so a zeroed byte carries no power command.
/// </summary>
public enum SeatPowerCommand : byte
{
    None = 0,
    Restart = 1,
    Shutdown = 2,
}



public enum SessionEndResult : byte
{
    Ok = 0,
    NotFound = 1,
    Forbidden = 2,
    DbError = 3,
}



public enum SessionStartResult : byte
{
    Ok = 0,
    InsufficientBalance = 1,
    SeatNotFound = 2,
    AlreadyInUse = 3,
    FeeNotConfigured = 4,
    DbError = 5,
    TooManySeatMoves = 6,
    SeatBlocked = 7,
    SeatPaused = 8,
    PausedWithCombo = 9,
}
