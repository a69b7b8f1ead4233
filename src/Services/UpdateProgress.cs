using System;

namespace NostalgieLauncher.Services;

/// <summary>
/// One report from the updater to the window; Percent runs from 0 to 100.
/// </summary>
internal sealed class UpdateProgress
{
    public UpdatePhase Phase { get; init; }
    public string Status { get; init; } = "";
    public string Detail { get; init; } = "";
    public double Percent { get; init; }
    public long BytesDownloaded { get; init; }
    public long BytesTotal { get; init; }
    public TimeSpan? Eta { get; init; }
    public bool CanPlay { get; init; }
    public bool OfferClientPack { get; init; }
}
