/*
 * Bundles chunk size, compression settings, worker and in-flight limits into one immutable value.
 */
namespace ZalviLin.Core
{
    internal readonly record struct CompressionProfile(
        int ChunkSize,
        int Quality,
        int Window,
        int WorkerCount,
        int MaximumInFlight,
        bool AdaptiveSkip);
}
