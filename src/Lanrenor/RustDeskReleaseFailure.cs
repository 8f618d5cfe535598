/*
 * Lists the reasons that fetching a RustDesk release can fail, numbered from one.
 */
using norveRio;

namespace Lanrenor;



public enum RustDeskReleaseFailure
{
    Network = 1,
    NoStableAsset,
    InvalidDownload,
}
