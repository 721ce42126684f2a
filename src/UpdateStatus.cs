namespace CyriRa.Desktop;

/// <summary>
/// Only Error may be omitted, and it defaults to null.
/// </summary>
internal sealed record UpdateStatus(
    string CurrentVersion,
    string? LatestVersion,
    bool Available,
    bool Deferred,
    bool Mandatory,
    string ReleaseNotes,
    string? DownloadPageUrl,
    string? DownloadUrl,
    string? Sha256,
    string? Error = null);

/// <summary>
/// Unlike UpdateStatus, Error must always be supplied, as null when nothing failed.
/// </summary>
internal sealed record InstallUpdateResult(
    bool Started,
    string Mode,
    string? Error);
