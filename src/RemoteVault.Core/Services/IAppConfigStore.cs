/*
 * Contract for loading and saving a StoredAppConfig asynchronously. It also exposes the file path
 * and a check that the file is usable.
 */
namespace RemoteVault.Core.Services;

public interface IAppConfigStore
{
    string ConfigPath { get; }

    bool HasUsableConfigurationFile();

    Task<StoredAppConfig> LoadAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(StoredAppConfig config, CancellationToken cancellationToken = default);
}
