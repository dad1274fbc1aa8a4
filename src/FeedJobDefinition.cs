namespace GrassFeeder.Base.Entities;

/// <summary>
/// One feed job: its key, its logger name, its App Configuration selectors and its local keys.
/// </summary>
public sealed class FeedJobDefinition
{
    public required string Name { get; init; }

    public required string DisplayName { get; init; }

    public IReadOnlyList<string> ConfigurationSelectors { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> LocalConfigurationKeys { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> OptionalLocalConfigurationKeys { get; init; } = Array.Empty<string>();

    // The keys that always get a parameter come first, then those that need a host value.
    public IEnumerable<string> AllLocalConfigurationKeys =>
        LocalConfigurationKeys.Concat(OptionalLocalConfigurationKeys);
}
