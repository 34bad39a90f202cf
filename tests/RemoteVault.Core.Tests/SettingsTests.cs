/*
 * Checks that LocalConfigService round-trips settings through its config file, and what it reads
 * from that file. Access and secret keys must be stored with an "rv-dpapi:" prefix instead of as
 * plain text. Plain keys in an existing file must still load and be rewritten with the prefix. An
 * empty or "{}" file counts as no configuration. The file is usable only once a backup folder has
 * a remote subfolder.
 */
using RemoteVault.Core.Services;
using Xunit;

namespace RemoteVault.Core.Tests;

public sealed class SettingsTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test starts with no config file left by
    /// an earlier one.
    /// </summary>
    public SettingsTests() => TestEnvironment.ResetAppData();

    /// <summary>
    /// The keys are distinctive plain strings so the tests can search the raw file for them; the
    /// given folders become BackupFolders.
    /// </summary>
    private static StoredAppConfig SampleConfig(params StoredBackupFolder[] folders) => new()
    {
        Provider = "aws",
        BucketName = "vault",
        Endpoint = "s3.us-east-1.amazonaws.com",
        AccessKey = "AKIA-PLAIN-ACCESS",
        SecretKey = "plain-secret-value",
        BackupFolders = folders.ToList(),
        ExcludePatterns = ["*.tmp"]
    };

    [Fact]
    public async Task Save_keeps_keys_protected_on_disk_and_load_gives_them_back()
    {
        var store = TestEnvironment.ConfigStore();
        await store.SaveAsync(SampleConfig(new StoredBackupFolder { LocalPath = "/data/docs", RemoteSubfolder = "docs" }));

        // The raw file is read directly so the check sees what is on disk, not what LoadAsync
        // returns.
        var onDisk = await File.ReadAllTextAsync(store.ConfigPath);
        Assert.DoesNotContain("AKIA-PLAIN-ACCESS", onDisk);
        Assert.DoesNotContain("plain-secret-value", onDisk);
        // The space after the colon means the file must be written with that spacing for these
        // checks to match.
        Assert.Contains("\"AccessKey\": \"rv-dpapi:", onDisk);
        Assert.Contains("\"SecretKey\": \"rv-dpapi:", onDisk);

        var loaded = await store.LoadAsync();
        Assert.Equal("AKIA-PLAIN-ACCESS", loaded.AccessKey);
        Assert.Equal("plain-secret-value", loaded.SecretKey);
        Assert.Equal("docs", Assert.Single(loaded.BackupFolders).RemoteSubfolder);
    }

    [Fact]
    public async Task Plain_keys_in_an_old_file_load_and_are_rewritten_protected()
    {
        var store = TestEnvironment.ConfigStore();
        Directory.CreateDirectory(Path.GetDirectoryName(store.ConfigPath)!);
        // These keys lack the "rv-dpapi:" prefix, like a file written before keys were protected.
        await File.WriteAllTextAsync(store.ConfigPath,
            """{"Provider":"wasabi","BucketName":"b","Endpoint":"e","AccessKey":"old-access","SecretKey":"old-secret"}""");

        var loaded = await store.LoadAsync();

        Assert.Equal("old-access", loaded.AccessKey);
        Assert.Equal("old-secret", loaded.SecretKey);
        // Only LoadAsync ran before this read, so loading alone must have rewritten the file.
        var rewritten = await File.ReadAllTextAsync(store.ConfigPath);
        Assert.DoesNotContain("old-secret", rewritten);
        Assert.Contains("rv-dpapi:", rewritten);
    }

    /// <summary>
    /// Runs twice: once with a zero-length file and once with an empty JSON object.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("{}")]
    public async Task Empty_or_blank_settings_file_means_not_set_up(string content)
    {
        var store = TestEnvironment.ConfigStore();
        Directory.CreateDirectory(Path.GetDirectoryName(store.ConfigPath)!);
        await File.WriteAllTextAsync(store.ConfigPath, content);

        Assert.Null(await store.LoadAsync());
        Assert.False(store.HasUsableConfigurationFile());
    }

    [Fact]
    public async Task Configuration_is_usable_only_with_a_folder_that_has_a_remote_subfolder()
    {
        var store = TestEnvironment.ConfigStore();
        // A folder whose RemoteSubfolder is empty does not make the configuration usable.
        await store.SaveAsync(SampleConfig(new StoredBackupFolder { LocalPath = "/data/docs", RemoteSubfolder = "" }));
        Assert.False(store.HasUsableConfigurationFile());

        // Saving again overwrites the same ConfigPath, so only the folder list changes between the
        // two checks.
        await store.SaveAsync(SampleConfig(new StoredBackupFolder { LocalPath = "/data/docs", RemoteSubfolder = "docs" }));
        Assert.True(store.HasUsableConfigurationFile());
    }
}
