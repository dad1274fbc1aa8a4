/*
 * Builds the development configuration for an Aspire app host and turns feed job settings into
 * Aspire parameters. LoadFeedDevelopmentConfiguration connects the builder's configuration to the
 * Azure App Configuration store named by APP_CONFIG_URI. It then fills in defaults from the
 * project's appsettings files for job keys still missing, and returns those file defaults.
 * AddFeedJobParameters later reads the same builder configuration, so it should run after loading
 * if those values are to count. It maps each selected job key to a parameter named after the key.
 */
using Azure.Identity;
using Aspire.Hosting;
using Aspire.Hosting.ApplicationModel;
using GrassFeeder.Base.Entities;
using Microsoft.Extensions.Configuration;

namespace GrassFeeder.Aspire;

public sealed class FeedAspireConfigurationOptions
{
    public required string ProjectDirectory { get; init; }

    public required IReadOnlyList<FeedJobDefinition> Jobs { get; init; }

    /// <summary>
    /// Keys this predicate accepts are never copied from the appsettings defaults, and their
    /// parameters are created as secret.
    /// </summary>
    public required Func<string, bool> IsSecretKey { get; init; }

    /// <summary>
    /// Store selectors applied in addition to each job's ConfigurationSelectors; the combined list
    /// is deduplicated before use.
    /// </summary>
    public IReadOnlyList<string> SharedSelectors { get; init; } = Array.Empty<string>();

    /// <summary>
    /// When null, a DefaultAzureCredential is used for both the store and Key Vault references.
    /// </summary>
    public Azure.Core.TokenCredential? Credential { get; init; }

    /// <summary>
    /// Runs last inside the store setup, so it can add to or override the selectors and Key Vault
    /// settings applied before it.
    /// </summary>
    public Action<Microsoft.Extensions.Configuration.AzureAppConfiguration.AzureAppConfigurationOptions>? ConfigureStore { get; init; }
}

public static class FeedAspireConfigurationExtensions
{
    public static IConfigurationRoot LoadFeedDevelopmentConfiguration(
        this IDistributedApplicationBuilder builder,
        FeedAspireConfigurationOptions options)
    {
        ArgumentNullException.ThrowIfNull(builder);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentException.ThrowIfNullOrWhiteSpace(options.ProjectDirectory);

        var endpoint = builder.Configuration["APP_CONFIG_URI"];
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            throw new InvalidOperationException(
                "APP_CONFIG_URI must be configured in AppHost.");
        }

        var credential = options.Credential ?? new DefaultAzureCredential();
        // Duplicates are removed with ordinal, case-sensitive comparison, so "Feed:*" and "feed:*"
        // both stay as separate selectors.
        var selectors = options.SharedSelectors
            .Concat(options.Jobs.SelectMany(job => job.ConfigurationSelectors))
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        // Passing optional: false makes a store that cannot be reached or loaded fail startup
        // instead of being skipped.
        builder.Configuration.AddAzureAppConfiguration(store =>
        {
            store.Connect(new Uri(endpoint, UriKind.Absolute), credential);
            foreach (var selector in selectors)
            {
                store.Select(selector);
            }

            store.ConfigureKeyVault(vault => vault.SetCredential(credential));
            options.ConfigureStore?.Invoke(store);
        }, optional: false);

        // appsettings.json must exist in ProjectDirectory, while the Development file may be
        // absent; a key in the Development file overrides the base file.
        var defaults = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(options.ProjectDirectory, "appsettings.json"))
            .AddJsonFile(
                Path.Combine(options.ProjectDirectory, "appsettings.Development.json"),
                optional: true)
            .Build();

        // A key is copied only if it is not secret, has no value yet in the builder configuration,
        // and has a default. A value the App Configuration store or another source already
        // provided therefore wins over the file default.
        var keys = options.Jobs
            .SelectMany(job => job.AllLocalConfigurationKeys)
            .Distinct(StringComparer.Ordinal)
            .Where(key =>
                !options.IsSecretKey(key) &&
                builder.Configuration[key] is null &&
                defaults[key] is not null);

        builder.Configuration.AddInMemoryCollection(
            keys.Select(key => new KeyValuePair<string, string?>(key, defaults[key])));

        // Returns the file-only configuration, not the merged builder configuration.
        return defaults;
    }

    public static IReadOnlyDictionary<string, IResourceBuilder<ParameterResource>> AddFeedJobParameters(
        this IDistributedApplicationBuilder builder,
        IReadOnlyList<FeedJobDefinition> jobs,
        Func<string, bool> isSecretKey)
    {
        ArgumentNullException.ThrowIfNull(builder);
        ArgumentNullException.ThrowIfNull(jobs);
        ArgumentNullException.ThrowIfNull(isSecretKey);

        // Keys in LocalConfigurationKeys always become parameters. Other keys from
        // AllLocalConfigurationKeys become parameters only when the configuration holds a
        // non-blank value for them.
        var requiredKeys = jobs
            .SelectMany(job => job.LocalConfigurationKeys)
            .ToHashSet(StringComparer.Ordinal);

        var settings = jobs
            .SelectMany(job => job.AllLocalConfigurationKeys)
            .Distinct(StringComparer.Ordinal)
            .Where(key => requiredKeys.Contains(key) ||
                          !string.IsNullOrWhiteSpace(builder.Configuration[key]))
            .Select(key => new
            {
                Key = key,
                Name = "config-" +
                    System.Text.RegularExpressions.Regex.Replace(
                            key,
                            "([a-z0-9])([A-Z])",
                            "$1-$2")
                        .Replace(':', '-')
                        .Replace('_', '-')
                        .ToLowerInvariant()
            })
            .ToArray();

        // Different keys can collapse to one name, such as "Foo:Bar" and "Foo_Bar" both giving
        // "config-foo-bar". Such a clash is rejected before any parameter is added.
        var duplicate = settings.GroupBy(
                setting => setting.Name,
                StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 1);
        if (duplicate is not null)
        {
            throw new InvalidOperationException(
                $"Configuration keys map to the same Aspire parameter name '{duplicate.Key}'.");
        }

        // The result is keyed by the original configuration key, which AddFeedDevelopmentRole
        // looks up when passing values to a project.
        return settings.ToDictionary(
            setting => setting.Key,
            setting =>
                builder.AddParameterFromConfiguration(
                    setting.Name,
                    setting.Key,
                    isSecretKey(setting.Key)),
            StringComparer.Ordinal);
    }
}
