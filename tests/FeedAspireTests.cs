/*
 * Tests the development hosting helpers against their observable results. The configuration test
 * starts a local HTTPS key-value store inside the process, waits until its port answers, and
 * checks which layer supplies each key. The other tests check parameter names, secret flags and
 * name clashes, each role's environment variables and its wait on setup, and the argument checks.
 * Each test uses a fresh builder, and the Options helper creates storage and parameters from that
 * builder's configuration at the time it is called.
 */
using System.Net.Sockets;
using System.Reflection;
using Aspire.Hosting;
using Aspire.Hosting.ApplicationModel;
using Aspire.Hosting.Azure;
using Azure.Core;
using Azure.Core.Pipeline;
using GrassFeeder.Base.Entities;
using Xunit;

namespace GrassFeeder.Aspire.Tests;

// The roles start the feed project stand-in, whose project file Aspire reads.
public sealed class FeedProject : IProjectMetadata
{
    public string ProjectPath =>
        Path.GetFullPath("../../../../stubs/FeedProject/FeedProject.csproj", AppContext.BaseDirectory);
}

public sealed class FeedAspireTests
{
    /// <summary>
    /// Both jobs read the "Feed:*" selector, and only Sweep has an optional key, "Feed:Secret",
    /// which the tests expect to stay out of host configuration and role environments.
    /// </summary>
    private static readonly FeedJobDefinition[] Jobs =
    [
        new() { Name = "Ingest", DisplayName = "Ingest", ConfigurationSelectors = ["Feed:*"], LocalConfigurationKeys = ["Feed:Interval", "Feed:Name"] },
        new() { Name = "Sweep", DisplayName = "Sweep", ConfigurationSelectors = ["Feed:*"], LocalConfigurationKeys = ["Feed:Mode"], OptionalLocalConfigurationKeys = ["Feed:Secret"] },
    ];

    [Fact]
    public void LoadFeedDevelopmentConfiguration_LayersStoreHostAndLocalDefaults()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        var data = Path.Combine(directory, "store.json");
        var pem = Path.Combine(directory, "store.pem");
        // The store holds one key the job selector matches, one only the shared selector matches,
        // and one neither matches.
        File.WriteAllText(data, """{ "Feed:Interval": "7", "Shared:Region": "west", "Other:Key": "x" }""");
        File.WriteAllText(
            Path.Combine(directory, "appsettings.json"),
            """{ "Feed": { "Interval": "1", "Name": "local", "Mode": "json", "Secret": "s" } }""");
        string[] args = ["--Port", "5444", "--Data", data, "--Certificate", pem];
        // The store stand-in runs inside this process, so the test needs nothing started by hand.
        _ = Task.Run(() => Assembly.Load("AppConfigurationStore").EntryPoint!.Invoke(null, [args]));
        // Polls the port every 100 ms; once tries reaches 300 the filter fails, so the
        // SocketException escapes and fails the test after about 30 seconds.
        for (var tries = 0; ; tries++)
        {
            try
            {
                using var client = new TcpClient("localhost", 5444);
                break;
            }
            catch (SocketException) when (tries < 300)
            {
                Thread.Sleep(100);
            }
        }

        var builder = DistributedApplication.CreateBuilder();
        builder.Configuration["APP_CONFIG_URI"] = "https://localhost:5444";
        // Set before loading to check that a host value outranks the "json" in appsettings.json.
        builder.Configuration["Feed:Mode"] = "host";
        var defaults = builder.LoadFeedDevelopmentConfiguration(new()
        {
            ProjectDirectory = directory,
            Jobs = Jobs,
            IsSecretKey = key => key.EndsWith("Secret"),
            SharedSelectors = ["Shared:*"],
            Credential = DelegatedTokenCredential.Create((_, _) => new AccessToken("local", DateTimeOffset.MaxValue)),
            ConfigureStore = store => store.ConfigureClientOptions(client => client.Transport = new HttpClientTransport(
                new HttpClientHandler
                {
                    ServerCertificateCustomValidationCallback = (_, certificate, _, _) =>
                        certificate!.ExportCertificatePem() == File.ReadAllText(pem)
                })),
        });

        var host = builder.Configuration;
        // The store's "7" outranks the local "1".
        Assert.Equal("7", host["Feed:Interval"]);
        Assert.Equal("west", host["Shared:Region"]);
        // No store value exists, so the value falls back to appsettings.json.
        Assert.Equal("local", host["Feed:Name"]);
        Assert.Equal("host", host["Feed:Mode"]);
        // The secret key stays out of host configuration and is returned only in the local
        // defaults.
        Assert.Null(host["Feed:Secret"]);
        Assert.Equal("s", defaults["Feed:Secret"]);
        Assert.Null(host["Other:Key"]);
    }

    [Fact]
    public void LoadFeedDevelopmentConfiguration_BlankStoreUri_Throws()
    {
        var builder = DistributedApplication.CreateBuilder();
        // Whitespace counts as blank, so loading must throw rather than call the store.
        builder.Configuration["APP_CONFIG_URI"] = " ";
        Assert.Throws<InvalidOperationException>(() => builder.LoadFeedDevelopmentConfiguration(
            new() { ProjectDirectory = ".", Jobs = Jobs, IsSecretKey = _ => false }));
    }

    [Fact]
    public void AddFeedJobParameters_NamesKeptKeysFlagsSecretsAndRefusesClashes()
    {
        var builder = DistributedApplication.CreateBuilder();
        builder.Configuration["Db_Password"] = "p";
        builder.Configuration["Blank"] = " ";
        FeedJobDefinition job = new()
        {
            Name = "Poll",
            DisplayName = "Poll",
            LocalConfigurationKeys = ["Poll:IntervalSeconds"],
            OptionalLocalConfigurationKeys = ["Db_Password", "Blank", "Missing"],
        };

        var parameters = builder.AddFeedJobParameters([job], key => key == "Db_Password");

        // The required key comes first and Db_Password follows; "Blank" holds only whitespace and
        // "Missing" has no value, so neither gets a parameter.
        Assert.Equal(["Poll:IntervalSeconds", "Db_Password"], parameters.Keys);
        // Colons and underscores become hyphens, word boundaries are split and everything is
        // lowercased under "config-": "Poll:IntervalSeconds" becomes
        // "config-poll-interval-seconds".
        Assert.Equal("config-poll-interval-seconds", parameters["Poll:IntervalSeconds"].Resource.Name);
        Assert.Equal("config-db-password", parameters["Db_Password"].Resource.Name);
        Assert.False(parameters["Poll:IntervalSeconds"].Resource.Secret);
        Assert.True(parameters["Db_Password"].Resource.Secret);
        // "A_B" and "A:B" both map to "config-a-b", so the clash must throw.
        job = new() { Name = "A", DisplayName = "A", LocalConfigurationKeys = ["A_B", "A:B"] };
        Assert.Throws<InvalidOperationException>(() => builder.AddFeedJobParameters([job], _ => false));
    }

    /// <summary>
    /// Each row gives the role, the expected publishing flag and the expected per-job worker flag;
    /// the two flags are always opposite.
    /// </summary>
    [Theory]
    [InlineData("Worker", "false", "true")]
    [InlineData("Publisher", "true", "false")]
    public async Task AddFeedDevelopmentRole_SetsTheRolesEnvironmentAndWaitsForSetup(string role, string publishing, string working)
    {
        var builder = DistributedApplication.CreateBuilder();
        // These host values exist before Options runs so that the required keys get parameters.
        builder.Configuration["Feed:Interval"] = "5";
        builder.Configuration["Feed:Name"] = "feed";
        builder.Configuration["Feed:Mode"] = "fast";
        var setup = builder.AddResource(new LocalFeedStorageResource("setup"));

        var project = builder.AddFeedDevelopmentRole<FeedProject>("feed", role, Jobs, Options(builder, setup));
        var environment = await project.Resource.GetEnvironmentVariableValuesAsync();

        Assert.Equal(role, environment["RUNTIME_ROLE"]);
        // The first job, Ingest, supplies the execution queue name, and the poison queue adds
        // "-poison" to it.
        Assert.Equal("Ingest-queue", environment["FEED_EXECUTION_QUEUE_NAME"]);
        Assert.Equal("Ingest-queue-poison", environment["FEED_EXECUTION_POISON_QUEUE_NAME"]);
        Assert.Equal("Queue", environment["JobOwners__Dev__Sweep"]);
        Assert.Equal(publishing, environment["FeedPublishing__Enabled"]);
        Assert.Equal(working, environment["FeedWorker__Jobs__Ingest__Enabled"]);
        Assert.Equal(working, environment["FeedWorker__Jobs__Sweep__Enabled"]);
        // Configuration keys reach the environment with colons turned into double underscores.
        Assert.Equal("fast", environment["Feed__Mode"]);
        Assert.False(environment.ContainsKey("Feed__Secret"));
        // These values come from the storage resource named "storage": port 10001 for queues and
        // 10000 for blobs.
        Assert.Equal("http://localhost:10001/storage", environment["QUEUE_STORAGE_URI"]);
        Assert.Equal("http://localhost:10000/storage", environment["BLOB_STORAGE_CONNECTION_STRING"]);
        Assert.Contains(
            project.Resource.Annotations.OfType<WaitAnnotation>(),
            wait => wait.Resource == setup.Resource && wait.WaitType == WaitType.WaitForCompletion);
    }

    [Fact]
    public void AddFeedDevelopmentRole_UnknownRoleOrNoJobs_Throw()
    {
        var builder = DistributedApplication.CreateBuilder();
        var options = Options(builder, null);
        // An unknown role and an empty job list must each be refused.
        Assert.Throws<ArgumentException>(() => builder.AddFeedDevelopmentRole<FeedProject>("a", "Admin", Jobs, options));
        Assert.Throws<ArgumentException>(() => builder.AddFeedDevelopmentRole<FeedProject>("b", "Worker", [], options));
    }

    /// <summary>
    /// Each call adds a storage resource named "storage" and builds parameters from the builder's
    /// current configuration, so a builder must get its values before this call and use it only
    /// once.
    /// </summary>
    private static FeedAspireRoleOptions Options(
        IDistributedApplicationBuilder builder,
        IResourceBuilder<LocalFeedStorageResource>? setup)
    {
        var storage = builder.AddAzureStorage("storage");
        return new()
        {
            OwnershipScope = "Dev",
            ExecutionTableName = "executions",
            QueueName = job => $"{job.Name}-queue",
            Storage = storage,
            Queues = storage.AddQueues("queues"),
            Tables = storage.AddTables("tables"),
            Blobs = storage.AddBlobs("blobs"),
            Parameters = builder.AddFeedJobParameters(Jobs, key => key.EndsWith("Secret")),
            StorageSetup = setup,
        };
    }
}
