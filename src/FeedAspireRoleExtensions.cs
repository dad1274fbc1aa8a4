/*
 * Registers a feed project as an Aspire development resource in one of three roles and wires it to
 * local Azure Storage. AddFeedDevelopmentRole sets fixed environment variables for queues, tables,
 * blobs, the role's feature switches and logging. It adds per-job ownership and enable flags, then
 * passes through the job parameters built beforehand by AddFeedJobParameters. The project starts
 * only on request, and only after storage, and any optional setup resource, are ready.
 */
using Aspire.Hosting;
using Aspire.Hosting.ApplicationModel;
using Aspire.Hosting.Azure;
using GrassFeeder.Base.Entities;
using Azure.Storage.Blobs.Models;

namespace GrassFeeder.Aspire;

public sealed class FeedAspireRoleOptions
{
    public required string OwnershipScope { get; init; }

    public required string ExecutionTableName { get; init; }

    /// <summary>
    /// Only the first job's queue name is used; it names the execution queue shared by all jobs of
    /// the role.
    /// </summary>
    public required Func<FeedJobDefinition, string> QueueName { get; init; }

    public required IResourceBuilder<AzureStorageResource> Storage { get; init; }

    public required IResourceBuilder<AzureQueueStorageResource> Queues { get; init; }

    public required IResourceBuilder<AzureTableStorageResource> Tables { get; init; }

    public required IResourceBuilder<AzureBlobStorageResource> Blobs { get; init; }

    public required IReadOnlyDictionary<string, IResourceBuilder<ParameterResource>> Parameters { get; init; }

    /// <summary>
    /// When set, the project waits until this resource has finished, not just until it has started.
    /// </summary>
    public IResourceBuilder<LocalFeedStorageResource>? StorageSetup { get; init; }
}

/// <summary>
/// A plain resource with no extra behaviour, used as the StorageSetup dependency.
/// </summary>
public sealed class LocalFeedStorageResource(string name) : Resource(name);

public sealed record FeedBlobContainer(
    string Name,
    PublicAccessType Access);

public static class FeedAspireRoleExtensions
{
    public static IResourceBuilder<ProjectResource> AddFeedDevelopmentRole<TProject>(
        this IDistributedApplicationBuilder builder,
        string name,
        string role,
        IReadOnlyList<FeedJobDefinition> jobs,
        FeedAspireRoleOptions options)
        where TProject : IProjectMetadata, new()
    {
        ArgumentNullException.ThrowIfNull(builder);
        ArgumentNullException.ThrowIfNull(jobs);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentException.ThrowIfNullOrWhiteSpace(options.OwnershipScope);
        ArgumentException.ThrowIfNullOrWhiteSpace(options.ExecutionTableName);

        if (jobs.Count == 0)
        {
            throw new ArgumentException(
                "A development role requires at least one job.",
                nameof(jobs));
        }

        // Only these exact, case-sensitive strings pass.
        if (role is not ("Publisher" or "Worker" or "Review"))
        {
            throw new ArgumentException("Expected Publisher, Worker or Review.", nameof(role));
        }

        var queueName = options.QueueName(jobs[0]);
        // Each per-job worker flag reuses this value, so jobs run only in the Worker role. A
        // Review role has both publishing and the worker switched off.
        var workerEnabled = role == "Worker" ? "true" : "false";
        // The app configuration endpoint and Application Insights connection string are set to
        // empty. Both the blob URI and blob connection string get the same blob connection
        // expression. The poison queue name is the main queue name plus "-poison".
        var project = builder.AddProject<TProject>(name)
            .WithExplicitStart()
            .WithEnvironment("RUNTIME_ROLE", role)
            .WithEnvironment("DOTNET_ENVIRONMENT", "Development")
            .WithEnvironment("APP_CONFIG_URI", "")
            .WithEnvironment("APPLICATIONINSIGHTS_CONNECTION_STRING", "")
            .WithEnvironment("QUEUE_STORAGE_URI", options.Queues.Resource.ConnectionStringExpression)
            .WithEnvironment("TABLE_STORAGE_URI", options.Tables.Resource.ConnectionStringExpression)
            .WithEnvironment("BLOB_STORAGE_URI", options.Blobs.Resource.ConnectionStringExpression)
            .WithEnvironment("BLOB_STORAGE_CONNECTION_STRING", options.Blobs.Resource.ConnectionStringExpression)
            .WithEnvironment("FeedStorage__BlobsEnabled", "true")
            .WithEnvironment("FEED_EXECUTION_QUEUE_NAME", queueName)
            .WithEnvironment("FEED_EXECUTION_POISON_QUEUE_NAME", $"{queueName}-poison")
            .WithEnvironment("FEED_EXECUTION_TABLE_NAME", options.ExecutionTableName)
            .WithEnvironment(
                "FeedPublishing__Enabled",
                role == "Publisher" ? "true" : "false")
            .WithEnvironment("FeedWorker__Enabled", workerEnabled)
            .WithEnvironment(
                "Logging__LogLevel__GrassFeeder.Base.Services",
                "Information")
            .WaitFor(options.Storage);

        if (options.StorageSetup is not null)
        {
            project.WaitForCompletion(options.StorageSetup);
        }

        // Job names are embedded in environment variable names. Each job is marked as owned by
        // "Queue" under OwnershipScope, and gets its worker flag and an Information log level for
        // "<DisplayName>Job".
        foreach (var job in jobs)
        {
            project.WithEnvironment(
                $"JobOwners__{options.OwnershipScope}__{job.Name}",
                "Queue");
            project.WithEnvironment(
                $"FeedWorker__Jobs__{job.Name}__Enabled",
                workerEnabled);
            project.WithEnvironment(
                $"Logging__LogLevel__{job.DisplayName}Job",
                "Information");
        }

        // Only keys that have a parameter are passed on. ':' becomes "__" so the project's
        // environment configuration maps the variable back to the original key, for example
        // "FeedWorker:MaxBatchSize" to "FeedWorker__MaxBatchSize".
        foreach (var key in jobs.SelectMany(job => job.AllLocalConfigurationKeys).Distinct(StringComparer.Ordinal).Where(options.Parameters.ContainsKey))
        {
            project.WithEnvironment(
                key.Replace(":", "__"),
                options.Parameters[key]);
        }

        return project;
    }
}
