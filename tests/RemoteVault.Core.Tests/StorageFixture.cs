/*
 * Integration-test helpers for S3 and Azure Blob servers whose endpoints come from environment
 * variables. They create uniquely named versioned buckets and containers and build a settings
 * object for each provider. Those settings are saved through the same config store the app uses.
 * The helpers also fill local source folders and list the keys in a bucket. BackupAsync passes
 * only the config file path to the backup service, so settings must be saved with SaveAsync before
 * it runs.
 */
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Azure.Storage;
using Azure.Storage.Blobs;
using RemoteVault.Core.Services;

namespace RemoteVault.Core.Tests;

/// <summary>
/// The local storage servers that scripts/test.sh starts (moto for S3, Azurite for Azure Blob),
/// fresh buckets and containers on them, and settings saved as the Settings page saves them.
/// </summary>
internal static class StorageFixture
{
    public const string AzureAccount = "devstoreaccount1";
    public const string AzureKey = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";
    public const string DefaultExcludes = "*.tmp; *.log; cache/; node_modules/";

    /// <summary>
    /// The variable is read on every access, so a missing value throws at first use, not when the
    /// class loads.
    /// </summary>
    public static string S3Endpoint => Required("RV_TEST_S3_ENDPOINT");

    public static string AzureEndpoint => Required("RV_TEST_AZURE_ENDPOINT");

    public static AmazonS3Client S3Client() => new(
        new BasicAWSCredentials("test-access", "test-secret"),
        new AmazonS3Config { ServiceURL = "https://" + S3Endpoint, ForcePathStyle = true, AuthenticationRegion = "us-east-1" });

    public static async Task<string> CreateVersionedBucketAsync()
    {
        // The "N" format gives 32 lowercase hex digits without hyphens. Taking 12 yields a
        // 15-character name such as "rv-" plus 12 hex digits.
        var bucket = "rv-" + Guid.NewGuid().ToString("N")[..12];
        using var client = S3Client();
        await client.PutBucketAsync(bucket);
        // Versioning is switched on right after creation, so every later overwrite of an object
        // keeps its earlier versions.
        await client.PutBucketVersioningAsync(new PutBucketVersioningRequest
        {
            BucketName = bucket,
            VersioningConfig = new S3BucketVersioningConfig { Status = VersionStatus.Enabled }
        });
        return bucket;
    }

    /// <summary>
    /// The account name is used as a subdomain of the endpoint, and the same account name and key
    /// sign requests through a shared-key credential.
    /// </summary>
    public static BlobContainerClient AzureContainer(string name) =>
        new BlobServiceClient(new Uri($"https://{AzureAccount}.{AzureEndpoint}"), new StorageSharedKeyCredential(AzureAccount, AzureKey))
            .GetBlobContainerClient(name);

    public static async Task<string> CreateContainerAsync()
    {
        // This uses the same random naming as buckets, so tests never share a container.
        var name = "rv-" + Guid.NewGuid().ToString("N")[..12];
        await AzureContainer(name).CreateAsync();
        return name;
    }

    /// <summary>
    /// The keys match those in S3Client, so the app and the test's own client reach the bucket with
    /// the same credentials.
    /// </summary>
    public static StoredAppConfig S3Settings(string bucket, params StoredBackupFolder[] folders) => new()
    {
        Provider = "aws",
        RemoteName = "RemoteVault",
        BucketName = bucket,
        Endpoint = S3Endpoint,
        AccessKey = "test-access",
        SecretKey = "test-secret",
        BackupFolders = folders.ToList(),
        ExcludePatterns = ParseExcludePatterns(DefaultExcludes)
    };

    /// <summary>
    /// For Azure, AccessKey holds the account name, SecretKey the account key, and BucketName the
    /// container.
    /// </summary>
    public static StoredAppConfig AzureSettings(string container, params StoredBackupFolder[] folders) => new()
    {
        Provider = "azure",
        RemoteName = "RemoteVault",
        BucketName = container,
        Endpoint = AzureEndpoint,
        AccessKey = AzureAccount,
        SecretKey = AzureKey,
        BackupFolders = folders.ToList(),
        ExcludePatterns = ParseExcludePatterns(DefaultExcludes)
    };

    /// <summary>Saves the settings through LocalConfigService and loads them back, as the app does.</summary>
    public static async Task<StoredAppConfig> SaveAsync(StoredAppConfig config)
    {
        // Returning the loaded copy gives tests the settings exactly as the services will read
        // them back from ConfigPath.
        var store = TestEnvironment.ConfigStore();
        await store.SaveAsync(config);
        return await store.LoadAsync();
    }

    public static StoredBackupFolder Folder(string localPath, string remoteSubfolder) =>
        new() { LocalPath = localPath, RemoteSubfolder = remoteSubfolder };

    /// <summary>A local folder with the given files (relative path, content).</summary>
    public static string MakeSource(string name, params (string Path, string Content)[] files)
    {
        // NewFolder adds a random suffix, so calling this twice with the same name gives separate
        // folders.
        var root = TestEnvironment.NewFolder(name);
        foreach (var (path, content) in files)
        {
            Write(root, path, content);
        }

        return root;
    }

    public static void Write(string root, string relativePath, string content)
    {
        var full = Path.Combine(root, relativePath);
        // This creates any parent folders for nested paths such as "sub/a.txt" before the file is
        // written.
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, content);
    }

    public static async Task<List<string>> ListKeysAsync(string bucket)
    {
        using var client = S3Client();
        // A single ListObjectsV2 call returns only the first page of results. The ordinal sort
        // gives assertions a stable order.
        var response = await client.ListObjectsV2Async(new ListObjectsV2Request { BucketName = bucket });
        return response.S3Objects.Select(o => o.Key).OrderBy(k => k, StringComparer.Ordinal).ToList();
    }

    public static NativeBackupExecutionService BackupService() =>
        new(TestEnvironment.BackupStateStore(), TestEnvironment.OperationHistoryStore());

    public static NativeRestoreExecutionService RestoreService() =>
        new(new NativeVersionCatalogService(), TestEnvironment.OperationHistoryStore());

    /// <summary>
    /// The method group events.Add becomes the progress callback, so every event is appended to the
    /// list. A null list passes no callback. With no selected paths, an empty array is passed.
    /// </summary>
    public static async Task<BackupExecutionResult> BackupAsync(List<BackupProgressEvent>? events = null, params string[] selected) =>
        await BackupService().RunAsync(
            new BackupExecutionRequest { ConfigPath = TestEnvironment.ConfigStore().ConfigPath, SelectedLocalPaths = selected },
            events is null ? null : events.Add);

    // As SettingsPageViewModel.ParseExcludePatterns splits the exclude box.
    private static List<string> ParseExcludePatterns(string text) =>
        text.Replace(",", ";").Split(';', StringSplitOptions.RemoveEmptyEntries).Select(v => v.Trim()).Where(v => v.Length > 0).ToList();

    /// <summary>
    /// The length pattern rejects both an unset variable (null) and one set to an empty string.
    /// </summary>
    private static string Required(string name) =>
        Environment.GetEnvironmentVariable(name) is { Length: > 0 } value
            ? value
            : throw new InvalidOperationException(name + " is not set: run the tests through scripts/test.sh, which starts the storage stand-ins.");
}
