/*
 * Immutable positional record holding Hash, Size and MtimeUtc, with value-based equality across
 * all three.
 */
namespace NostalgieLauncher.Services;

internal sealed record FileCacheEntry(
    string Hash,
    long Size,
    long MtimeUtc);
