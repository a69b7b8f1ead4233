/*
 * Names the stages an update run reports, from connecting through ready or error.
 */
namespace NostalgieLauncher.Services;

internal enum UpdatePhase
{
    Connecting,
    Verifying,
    Downloading,
    Ready,
    Error
}
