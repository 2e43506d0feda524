namespace TorneLin.Tests;

/// <summary>
/// Tests that change environment variables or the current directory run in this one collection,
/// never in parallel.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class SharedEnvironment
{
    public const string Name = "Environnement partagé";
}
