using System.Diagnostics.CodeAnalysis;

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
