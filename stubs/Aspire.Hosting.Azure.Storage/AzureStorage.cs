// A stand-in for the Aspire.Hosting.Azure.Storage package, which no NuGet source here serves. It
// holds only the resources and calls that the library and its AppHosts use. Each service's
// connection string is its endpoint on this machine, at the local storage emulator's port for it,
// under the account that the storage resource names.
using Aspire.Hosting.ApplicationModel;

namespace Aspire.Hosting.Azure;

public sealed class AzureStorageResource(string name) : Resource(name);

public abstract class AzureStorageServiceResource(string name, AzureStorageResource storage, string port)
    : Resource(name), IResourceWithConnectionString
{
    public ReferenceExpression ConnectionStringExpression =>
        ReferenceExpression.Create($"http://localhost:{port}/{storage.Name}");
}

public sealed class AzureBlobStorageResource(string name, AzureStorageResource storage)
    : AzureStorageServiceResource(name, storage, "10000");

public sealed class AzureQueueStorageResource(string name, AzureStorageResource storage)
    : AzureStorageServiceResource(name, storage, "10001");

public sealed class AzureTableStorageResource(string name, AzureStorageResource storage)
    : AzureStorageServiceResource(name, storage, "10002");

public static class AzureStorageExtensions
{
    public static IResourceBuilder<AzureStorageResource> AddAzureStorage(
        this IDistributedApplicationBuilder builder, string name) =>
        builder.AddResource(new AzureStorageResource(name));

    public static IResourceBuilder<AzureBlobStorageResource> AddBlobs(
        this IResourceBuilder<AzureStorageResource> storage, string name) =>
        storage.ApplicationBuilder.AddResource(new AzureBlobStorageResource(name, storage.Resource));

    public static IResourceBuilder<AzureQueueStorageResource> AddQueues(
        this IResourceBuilder<AzureStorageResource> storage, string name) =>
        storage.ApplicationBuilder.AddResource(new AzureQueueStorageResource(name, storage.Resource));

    public static IResourceBuilder<AzureTableStorageResource> AddTables(
        this IResourceBuilder<AzureStorageResource> storage, string name) =>
        storage.ApplicationBuilder.AddResource(new AzureTableStorageResource(name, storage.Resource));
}
