/*
 * Builds a distributed application host that runs one feed project as two roles, "publisher" and
 * "worker", over two feed jobs. The jobs array drives every step: configuration loading, one
 * parameter per local key, per-job queue names, and each role's environment. Configuration is
 * loaded before the parameters are created, and all four storage resources and the parameters go
 * into one options object that both roles share.
 */
using Aspire.Hosting;
using Aspire.Hosting.Azure;
using Azure.Core;
using GrassFeeder.Aspire;
using GrassFeeder.Base.Entities;

var builder = DistributedApplication.CreateBuilder(args);

FeedJobDefinition[] jobs =
[
    new()
    {
        Name = "Ingest",
        DisplayName = "Ingest",
        ConfigurationSelectors = ["Feed:Ingest:*"],
        LocalConfigurationKeys = ["Feed:Ingest:Url"],
        OptionalLocalConfigurationKeys = ["Feed:Ingest:BatchSize"],
    },
    new()
    {
        Name = "Report",
        DisplayName = "Report",
        ConfigurationSelectors = ["Feed:Report:*"],
        LocalConfigurationKeys = ["Feed:Report:ApiKey", "Feed:Report:Limit"],
    },
];
// The same predicate goes to configuration loading and to parameter creation so both treat the
// same keys as secret: "Feed:Report:ApiKey" matches, "Feed:Report:Limit" does not.
Func<string, bool> isSecretKey = key => key.EndsWith("ApiKey");

builder.LoadFeedDevelopmentConfiguration(new()
{
    ProjectDirectory = Path.GetDirectoryName(new FeedProject().ProjectPath)!,
    Jobs = jobs,
    IsSecretKey = isSecretKey,
    // The sign-in stand-in: a local token in place of Microsoft Entra sign-in.
    Credential = DelegatedTokenCredential.Create((_, _) => new AccessToken("local", DateTimeOffset.MaxValue)),
});
// This call comes after loading because an optional key gets a parameter only when the host
// configuration holds a non-blank value for it, which the tests expect.
var parameters = builder.AddFeedJobParameters(jobs, isSecretKey);

var storage = builder.AddAzureStorage("storage");
var options = new FeedAspireRoleOptions
{
    OwnershipScope = "Development",
    ExecutionTableName = "feedexecutions",
    QueueName = job => $"feed-{job.Name.ToLowerInvariant()}",
    Storage = storage,
    Queues = storage.AddQueues("queues"),
    Tables = storage.AddTables("tables"),
    Blobs = storage.AddBlobs("blobs"),
    Parameters = parameters,
};
// Both roles start the same project with the same jobs and options, and differ only in resource
// name and role.
builder.AddFeedDevelopmentRole<FeedProject>("publisher", "Publisher", jobs, options);
builder.AddFeedDevelopmentRole<FeedProject>("worker", "Worker", jobs, options);

builder.Build().Run();

// Names the feed project stand-in that the roles start.
internal sealed class FeedProject : IProjectMetadata
{
    /// <summary>
    /// Resolved against the build output directory rather than the working directory, so the path
    /// holds wherever the host is launched from.
    /// </summary>
    public string ProjectPath =>
        Path.GetFullPath("../../../../stubs/FeedProject/FeedProject.csproj", AppContext.BaseDirectory);
}
